using System;
using System.Linq;
using Clients.EvoKitchen.Interfaces;
using Clients.EvoKitchen.Models.Nomenclature;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using RestSharp;
using Serilog;

namespace Plugin.App.Services;

/// <summary>
///     Сервис отправки меню (категорий и продуктов) на Kitchen Performance Table
/// </summary>
public sealed class NomenclatureService : INomenclatureService
{
    private readonly Func<INomenclatureClient> _nomenclatureClient;
    private readonly IOperationService _operationService;
    private readonly ILogger _logger;

    /// <param name="nomenclatureClient">Клиент создается на каждую отправку, с актуальными настройками</param>
    public NomenclatureService(Func<INomenclatureClient> nomenclatureClient, IOperationService operationService, ILogger logger)
    {
        _nomenclatureClient = nomenclatureClient;
        _operationService = operationService;
        _logger = logger;
    }

    public void TrySendCategories()
    {
        TrySend("categories", () =>
        {
            var categories = _operationService.GetProductCategories()
                                              .Select(category => new Category { Id = category.Id, Name = category.Name })
                                              .ToList();
            return (categories.Count, _nomenclatureClient().SendCategories(categories));
        });
    }

    public void TrySendItems()
    {
        TrySend("items", () =>
        {
            var items = _operationService.GetProducts()
                                         .Select(product => new Item
                                                            {
                                                                Id = product.Id,
                                                                Number = product.Number,
                                                                Name = product.Name,
                                                                CategoryId = product.Category?.Id
                                                            })
                                         .ToList();
            return (items.Count, _nomenclatureClient().SendItems(items));
        });
    }

    private void TrySend(string what, Func<(int count, RestResponse response)> send)
    {
        try
        {
            var (count, response) = send();
            if (response.IsSuccessful)
            {
                _logger.Information("Menu {What} sent: {Count}", what, count);
            }
            else
            {
                _logger.Error("Sending menu {What} has an unsuccessful response: {StatusCode} {ErrorMessage}",
                              what, response.StatusCode, response.ErrorMessage);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error while trying to send menu {What}: {ErrorMessage}", what, e.Message);
        }
    }
}
