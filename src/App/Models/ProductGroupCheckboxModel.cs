/*
 * Models product groups as a tree of checkable items whose properties carry ReactiveUI's Reactive
 * attribute for change notification. The group constructor builds a whole subtree by asking the
 * operation service for each group's child groups and recursing. It marks a node selected when its
 * Id is in the given list. The copy constructor clones an existing tree node by node.
 */
using Resto.Front.Api;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Plugin.App.Models
{
    public class ProductGroupCheckboxModel
    {
        [Reactive]
        public String Name { get; set; }
        [Reactive]
        public Guid Id { get; set; }
        [Reactive]
        public Guid ParentId { get; set; }
        [Reactive]
        public Boolean Selected { get; set; }
        [Reactive]
        public ObservableCollection<ProductGroupCheckboxModel> Children { get; set; }

        /// <summary>
        /// Leaves Children null; the copy constructor turns a null Children into an empty
        /// collection.
        /// </summary>
        public ProductGroupCheckboxModel() { }

        public ProductGroupCheckboxModel(Resto.Front.Api.Data.Assortment.IProductGroup productGroup, List<Guid> selectedIds, IOperationService operationService)
        {
            Name = productGroup.Name;
            Id = productGroup.Id;
            // A null selectedIds list leaves every node unselected.
            Selected = selectedIds?.Contains(productGroup.Id) ?? false;
            Children = new ObservableCollection<ProductGroupCheckboxModel>(
                        operationService.TryGetChildGroupsByProductGroup(productGroup)
                            .ToList()
                            .Select(x => new ProductGroupCheckboxModel(x, selectedIds, operationService))
                        );
        }

        public ProductGroupCheckboxModel(ProductGroupCheckboxModel original)
        {
            Id = original.Id;
            Name = original.Name;
            Selected = original.Selected;
            ParentId = original.ParentId;
            // Each child is copied recursively, so the new tree shares no nodes with the original.
            Children = new ObservableCollection<ProductGroupCheckboxModel>(original.Children?.Select(child => new ProductGroupCheckboxModel(child)) ?? Enumerable.Empty<ProductGroupCheckboxModel>());
        }

    }
}
