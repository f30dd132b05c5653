/*
 * Builds the tree of product group checkboxes used to choose allowed groups. Top-level groups
 * become checkbox models marked from the config's allowed list. Each branch is then pruned to
 * groups whose products appear in the menu sections of the host terminal group, or that have such
 * descendants. The tree is cached under a key made from the allowed ids. Callers get new models
 * made from the cached ones through the copy constructor, not the cached instances. Build errors
 * are logged and give an empty list, which is cached like any other result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LazyCache;
using Plugin.App.Models;
using Clients.EvoKitchen.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization.Sections;
using Serilog;

namespace Plugin.App.Services;

/// <summary>
///     Сервис для работы с категориями продуктов
/// </summary>
public sealed class ProductGroupService : IProductGroupService
{
    private readonly ILogger _logger;
    private readonly RemoteConfigurationService<EvoKitchenConfig> _configurationService;
    private readonly IOperationService _operationService;
    private readonly IAppCache _cache;

    public ProductGroupService(RemoteConfigurationService<EvoKitchenConfig> configurationService,
                               IOperationService operationService,
                               IAppCache cache,
                               ILogger logger)   
    {
        _configurationService = configurationService;
        _operationService = operationService;
        _cache = cache;
        _logger = logger;
    }
    
    /// <summary>
    ///     Получить список категорий для чекбоксов
    /// </summary>
    public List<ProductGroupCheckboxModel> GetProductGroups(EvoKitchenConfig? config = null)
    {
        // A caller may pass a config other than the stored one. Allowed [g1, g2] gives the key
        // "Terminal Product Groups g1,g2", and [g2, g1] is a separate entry.
        config ??= _configurationService.Get();
        // the tree is cached per selection: its Selected flags come from the config
        var result = _cache.GetOrAdd($"Terminal Product Groups {string.Join(",", config.AllowedProductGroups ?? new List<Guid>())}", entry =>
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            try
            {
                // The sections are fetched once per build and reused for every group in the tree.
                var sections = _operationService.GetTerminalsGroupRestaurantSections(_operationService.GetHostTerminalsGroup());
                
                // Only root groups are taken here. The model constructor receives the operation
                // service and builds the children, which are pruned afterwards.
                return _operationService.GetProductGroups()
                                        .Where(x => x.TryGetParent() == null)
                                        .Select(x => new ProductGroupCheckboxModel(x, config.AllowedProductGroups, _operationService))
                                        .Where(x => FilterProductGroupsBySections(x, sections))
                                        .ToList();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Ошибка при выполнении метода GetProductGroups: {Error}", e.Message);
                return new List<ProductGroupCheckboxModel>();
            }
            finally
            {
                // The time is logged in finally, so both successful and failed builds are timed,
                // but only on a cache miss.
                stopwatch.Stop();
                _logger.Information("Метод GetProductGroups выполнялся {ElapsedMilliseconds} ms", stopwatch.ElapsedMilliseconds);
            }
        });
        
        // Полная копия
        return result!.Select(x => new ProductGroupCheckboxModel(x)).ToList();
    }
    
    /// <summary>
    ///     Отфильтровать категорию продукта с проверкой на принадлежность к разделам
    /// </summary>
    /// <param name="productGroup">Категория продукта</param>
    /// <param name="sections">Разделы терминалов</param>
    private bool FilterProductGroupsBySections(ProductGroupCheckboxModel productGroup,
                                               IReadOnlyList<IRestaurantSection> sections)
    {
        // A group qualifies on its own if any child product is included in a menu section shared
        // with the terminal group. A null from either lookup counts as no.
        var isProductsExists = _operationService.GetProductGroupById(productGroup.Id).TryGetChildProducts()?
                                                .Any(p => _operationService.GetIncludedInMenuSectionsByProduct(p)?.Intersect(sections).Any() == true) == true;

        // The recursion prunes each child's subtree before the parent decides. ToList materialises
        // the result, so the Clear below cannot empty the sequence being filtered.
        var filteredChildren = productGroup.Children
                                           .Where(x => FilterProductGroupsBySections(x,sections))
                                           .ToList();
        productGroup.Children.Clear();

        foreach (var filteredChild in filteredChildren)
        {
            productGroup.Children.Add(filteredChild);
        }

        // For example, a group with no menu products of its own but one qualifying child is kept
        // with only that child. A group with neither is dropped.
        return isProductsExists || filteredChildren.Any();
    }
}
