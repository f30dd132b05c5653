/*
 * Reads a point's status through the control client and turns the HTTP response into a (status,
 * minutes, ratio) tuple. It also passes boost, unboost, pause and resume commands straight to the
 * client. GetStatus does not throw: a non-OK response or an exception both give Unconfigured with
 * zeros.
 */
using System;
using System.Net;
using Clients.EvoKitchen.Interfaces;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using RestSharp;
using Serilog;

namespace Plugin.App.Services;

public sealed class ControlService : IControlService
{
    private readonly IControlClient _controlClient;
    private readonly ILogger _logger;

    public ControlService(IControlClient controlClient, ILogger logger)
    {
        _controlClient = controlClient;
        _logger = logger;
    }

    public (PointStatus status, int minutes, float ratio) GetStatus()
    {
        try
        {
            var statusResponse = _controlClient.GetStatus();

            // Any non-OK code, such as 404 or 500, is reported as Unconfigured rather than as an
            // error.
            if (statusResponse.StatusCode != HttpStatusCode.OK)
                return (PointStatus.Unconfigured, 0, 0f);

            // Pause is checked before boost, so data with PausedFor 5 and BoostedFor 10 reports
            // Stopped for 5 minutes and ratio 0.
            if (statusResponse.Data?.PausedFor > 0)
            {
                _logger.Information("Point status: stop for {minutes} min.", statusResponse.Data.PausedFor);
                return (PointStatus.Stopped, statusResponse.Data.PausedFor, 0f);
            }

            if (statusResponse.Data?.BoostedFor > 0)
            {
                _logger.Information("Point status: boost for {minutes} min.", statusResponse.Data.BoostedFor);
                return (PointStatus.Boosted, statusResponse.Data.BoostedFor, statusResponse.Data.BoostRatio);
            }

            _logger.Information("Point status: normal", statusResponse.Data.BoostedFor);
            return (PointStatus.Normal, 0, 0f);
        }
        catch (Exception e)
        {
            // The failure is logged at Information level and mapped to the same result as a non-OK
            // response.
            _logger.Information(e, "Failed to get point status: {ErrorMessage}", e.Message);
            return (PointStatus.Unconfigured, 0, 0f);
        }
    }

    /// <summary>
    /// Unlike GetStatus, the command methods have no try/catch, so client failures reach the
    /// caller.
    /// </summary>
    public void SetBoost(int minutes, float ratio)
    {
        _controlClient.Boost(minutes, ratio);
    }

    public void SetUnBoost()
    {
        _controlClient.UnBoost();
    }

    public void SetPause(int minutes)
    {
        _controlClient.Pause(minutes);
    }

    public void SetResume()
    {
        _controlClient.Resume();
    }
}
