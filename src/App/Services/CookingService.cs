using System.Linq;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Services;

/// <summary>
///     Сервис перевода заказа в готовку: отправляет на кухню ещё не напечатанные позиции
/// </summary>
public sealed class CookingService : ICookingService
{
    private readonly ICredentials _credentials;
    private readonly ILogger _logger;

    public CookingService(ICredentials credentials, ILogger logger)
    {
        _credentials = credentials;
        _logger = logger;
    }

    public void StartOrderCooking(IOrder order, IOperationService operationService)
    {
        var items = order.Items.Where(item => !item.PrintTime.HasValue).ToList();
        if (!items.Any())
        {
            return;
        }

        operationService.PrintOrderItems(_credentials, order, items);
        _logger.Information("Заказ {OrderNumber}:{OrderId} переведен в готовку, позиций: {Count}", order.Number, order.Id, items.Count);
    }
}
