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
        public Guid ParrentId { get; set; }
        [Reactive]
        public Boolean Selected { get; set; }
        [Reactive]
        public ObservableCollection<ProductGroupCheckboxModel> Children { get; set; }

        public ProductGroupCheckboxModel() { }

        public ProductGroupCheckboxModel(Resto.Front.Api.Data.Assortment.IProductGroup firstGroup, List<Guid> selectedIds, IOperationService operationService)
        {
            Name = firstGroup.Name;
            Id = firstGroup.Id;
            Selected = selectedIds?.Contains(firstGroup.Id) ?? false;
            Children = new ObservableCollection<ProductGroupCheckboxModel>(
                        operationService.TryGetChildGroupsByProductGroup(firstGroup)
                            .ToList()
                            .Select(x => new ProductGroupCheckboxModel(x, selectedIds, operationService))
                        );
        }

        public ProductGroupCheckboxModel(ProductGroupCheckboxModel original)
        {
            Id = original.Id;
            Name = original.Name;
            Selected = original.Selected;
            ParrentId = original.ParrentId;
            Children = new ObservableCollection<ProductGroupCheckboxModel>(original.Children?.Select(child => new ProductGroupCheckboxModel(child)) ?? Enumerable.Empty<ProductGroupCheckboxModel>());
        }

    }
}
