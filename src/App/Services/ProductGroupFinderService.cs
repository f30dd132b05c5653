/*
 * Decides whether an order may be printed by checking that every product in its items belongs to
 * one of the configured allowed product groups. The group list is read from remote configuration
 * at construction and kept current through a subscription to configuration changes. Each change to
 * the list rebuilds an immutable list of allowed product ids by expanding every group into its
 * child products. The check reads that list once per call, and a rebuild replaces the reference
 * instead of changing the list being read. Dispose ends the subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Serilog;
using Plugin.Sdk.Services;
using Clients.EvoKitchen.Models;
using Plugin.App.Interfaces;

namespace Plugin.App.Services;

/// <summary>
///     Сервис для проверки запрета печати продуктов из запрещенных категорий продуктов
/// </summary>
public sealed class ProductGroupFinderService : IDisposable, IProductGroupFinderService
{
    private readonly RemoteConfigurationService<EvoKitchenConfig> _configurationService;
    private readonly IOperationService _operationService;
    private readonly ILogger _logger;

    /// <summary>
    /// Rebuilt and replaced whole on every group change. It is empty when no groups are configured,
    /// so any order with a product item is then rejected.
    /// </summary>
    private ImmutableList<Guid> _allowedProducts;
    /// <summary>
    /// Holds the last group list seen, so configuration changes that leave the groups alone skip
    /// the rebuild.
    /// </summary>
    private List<Guid> _allowedGroups;
    
    private readonly IDisposable _categoriesUpdater;

    public ProductGroupFinderService(RemoteConfigurationService<EvoKitchenConfig> configurationService,
                                     IOperationService operationService,
                                     ILogger logger)
    {
        _configurationService = configurationService;
        _operationService = operationService;
        _logger = logger;
        // A missing AllowedProductGroups is treated as an empty list, here and in the change
        // handler.
        _allowedGroups = _configurationService.Get().AllowedProductGroups ?? new List<Guid>();
        _categoriesUpdater = _configurationService.Changed.Subscribe(x =>
        {
            var allowedGroups = x.AllowedProductGroups ?? new List<Guid>();
            // The comparison depends on order, so the same groups in a different order still
            // trigger a rebuild.
            if (!allowedGroups.SequenceEqual(_allowedGroups))
            {
                _allowedGroups = allowedGroups;
                GetAllowedProductsFromProductGroupList();
            }
        });
        // The first build runs here, which ensures _allowedProducts is set before any check.
        GetAllowedProductsFromProductGroupList();
    }

    /// <summary>
    ///     Проверить все ли продукты из категории продуктов разрешены к печати
    /// </summary>
    public bool IsOrderProductGroupsAllowed(IEnumerable<IOrderRootItem> items)
    {
        // Taking a local copy keeps the whole check on one snapshot even if the configuration
        // changes mid-call.
        var allowedProducts = _allowedProducts;
        var productsIds = GetProductsIdsFromItems(items);
        
        // For example, order products A and B with allowed [A] returns false at B. An order with
        // no product, compound or service items returns true.
        foreach (var productId in productsIds)
        {
            if (!allowedProducts.Contains(productId))
                return false;
        }
        
        return true;
    }
    
    /// <summary>
    ///     Получить все продукты из списка категорий продуктов
    /// </summary>
    private void GetAllowedProductsFromProductGroupList()
    {
        var products = new List<Guid>();

        foreach (var productGroupId in _allowedGroups)
        {
            var productGroup = _operationService.TryGetProductGroupById(productGroupId);

            // A missing group is logged and skipped, so its products stay disallowed.
            if (productGroup == null)
            {
                _logger.Error("Не удалось найти группу продуктов по ID: {Id}", productGroupId);
                continue;
            }

            // Overlapping groups can add the same id twice, which does not affect Contains.
            products.AddRange(productGroup.GetChildProducts().Select(x => x.Id));
        }

        _allowedProducts = products.ToImmutableList();
    }

    /// <summary>
    ///     Получить все id продуктов из заказа
    /// </summary>
    private List<Guid> GetProductsIdsFromItems(IEnumerable<IOrderRootItem> items)
    {
        var productIds = new List<Guid>();

        foreach (var item in items)
        {
            // Items of any other kind add no ids and so never block printing. Both halves of a
            // compound item are checked, and a missing component is skipped through the null
            // check.
            switch (item)
            {
                case IOrderProductItem productItem:
                    AddProductToList(productItem.Product, ref productIds);
                    break;
                case IOrderCompoundItem compoundItem:
                    AddProductToList(compoundItem.PrimaryComponent?.Product, ref productIds);
                    AddProductToList(compoundItem.SecondaryComponent?.Product, ref productIds);
                    break;
                case IOrderServiceItem service:
                    AddProductToList(service.Service, ref productIds);
                    break;
            }
        }

        return productIds;
    }

    /// <summary>
    ///     Добавить продукт в список
    /// </summary>
    private void AddProductToList(IProduct? product, ref List<Guid> productIds)
    {
        if (product != null)
        {
            productIds.Add(product.Id);
        }
    }

    /// <summary>
    ///     Добавить модификаторы в список
    /// </summary>
    private void AddModifiersToList(IReadOnlyList<IOrderModifierItem>? modifiers, ref List<Guid> productIds)
    {
        if (modifiers is not null)
        {
            foreach (var modifier in modifiers)
            {
                AddProductToList(modifier.Product, ref productIds);
            }
        }
    }

    /// <summary>
    /// Stops the configuration callback so later changes no longer rebuild the list.
    /// </summary>
    public void Dispose()
    {
        _categoriesUpdater.Dispose();
        GC.SuppressFinalize(this);
    }
}
