// Stand-in for iikoFront's side of the Front API: an in-memory front fed by front.json (the terminal group
// and its sections, the menu's groups, products and categories, the users). It holds the orders typed in;
// every change of an order makes a new copy of it with a higher revision, as the front's orders are
// snapshots, and a change made from an older copy is refused (EntityModifiedException).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Text.Json.Serialization;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public sealed class Front : IOperationService, INotificationService, IViewManager, IReceiptPrinter
    {
        private readonly FrontData _data;
        private readonly TextReader _input;
        private readonly TextWriter _output;
        private readonly List<Order> _orders = new List<Order>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private int _revision;
        private int _number;

        public Front(string dataFile, TextReader input, TextWriter output)
        {
            _data = JsonSerializer.Deserialize<FrontData>(File.ReadAllText(dataFile), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            _input = input;
            _output = output;
            foreach (var group in _data.Groups)
            {
                group.Link(null, _data.Categories);
            }
        }

        /// <summary>The plugins-menu buttons that the plugin added.</summary>
        public List<(string Caption, Action<(IViewManager, IReceiptPrinter)> Callback)> Buttons { get; } =
            new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged.AsObservable();

        public ITerminalsGroup GetHostTerminalsGroup() => _data.TerminalGroup;

        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup) =>
            _data.Sections.Where(section => _data.TerminalGroup.Sections.Contains(section.Id)).ToList();

        public IUser TryGetUserByPin(string pin) => _data.Users.FirstOrDefault(user => user.Pin == pin);

        public IReadOnlyList<IProductGroup> GetProductGroups() => AllGroups().ToList();

        public IProductGroup GetProductGroupById(Guid id) =>
            TryGetProductGroupById(id) ?? throw new KeyNotFoundException($"Product group {id} not found.");

        public IProductGroup TryGetProductGroupById(Guid id) => AllGroups().FirstOrDefault(group => group.Id == id);

        public IReadOnlyList<IProductGroup> TryGetChildGroupsByProductGroup(IProductGroup productGroup) =>
            ((ProductGroup)productGroup).Groups;

        public IReadOnlyList<IRestaurantSection> GetIncludedInMenuSectionsByProduct(IProduct product) =>
            _data.Sections.Where(section => ((Product)product).Sections.Contains(section.Id)).ToList();

        public IReadOnlyList<IProductCategory> GetProductCategories() => _data.Categories;

        public IReadOnlyList<IProduct> GetProducts() => AllGroups().SelectMany(group => group.Products).ToList();

        public IReadOnlyList<IOrder> GetOrders()
        {
            lock (_orders)
            {
                return _orders.ToList();
            }
        }

        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders() => GetOrders().OfType<IDeliveryOrder>().ToList();

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            ((Order)order).ExternalData.TryGetValue(key, out var value) ? value : null;

        public void ChangeDeliveryDuration(TimeSpan duration, IDeliveryOrder order, ICredentials credentials) =>
            Change((Order)order, changed => ((DeliveryOrder)changed).Duration = duration);

        public void ChangeDeliveryComment(string comment, IDeliveryOrder order, ICredentials credentials) =>
            Change((Order)order, changed => ((DeliveryOrder)changed).Comment = comment);

        public void ChangeDeliveryConfirmTime(DateTime confirmTime, IDeliveryOrder order, ICredentials credentials) =>
            Change((Order)order, changed =>
            {
                var delivery = (DeliveryOrder)changed;
                delivery.ConfirmTime = confirmTime;
                if (delivery.DeliveryStatus == DeliveryStatus.Unconfirmed)
                {
                    delivery.DeliveryStatus = DeliveryStatus.New;
                }
            });

        public void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderRootItem> items)
        {
            var printed = items.Select(item => item.Id).ToList();
            var now = DateTime.Now;
            Change((Order)order, changed => changed.Items = changed.Items
                                                                   .Select(item => printed.Contains(item.Id) ? ((ProductItem)item).Print(now) : item)
                                                                   .ToList());
        }

        public void AddWarningMessage(string message, string title, TimeSpan duration) =>
            _output.WriteLine($"[{title}] Предупреждение: {message}");

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            Buttons.Add(button);
            return Disposable.Create(() => Buttons.Remove(button));
        }

        public void PressButton(int index) => Buttons[index].Callback((this, this));

        public string ShowKeypadDialog(string title)
        {
            _output.Write(title + ": ");
            return _input.ReadLine();
        }

        public IOrder CreateHallOrder(IEnumerable<string> productNumbers) =>
            Insert(new Order { OrderType = new OrderType(OrderServiceTypes.DiningTable) }, productNumbers);

        public IDeliveryOrder CreateDeliveryOrder(string source, IEnumerable<string> productNumbers, int minutes, string comment,
                                                  IDictionary<string, string> externalData)
        {
            var order = new DeliveryOrder
                        {
                            OrderType = new OrderType(OrderServiceTypes.Delivery),
                            DeliveryId = Guid.NewGuid(),
                            OriginName = source,
                            Comment = comment,
                            ExpectedDeliverTime = DateTime.Now.AddMinutes(minutes),
                            ExternalData = new Dictionary<string, string>(externalData)
                        };
            return (IDeliveryOrder)Insert(order, productNumbers);
        }

        private IOrder Insert(Order order, IEnumerable<string> productNumbers)
        {
            var products = GetProducts().Cast<Product>().ToList();
            order.Items = productNumbers.Select(number => products.FirstOrDefault(product => product.Number == number)
                                                          ?? throw new ArgumentException($"Нет продукта с номером {number}"))
                                        .Select(product => (IOrderRootItem)new ProductItem(product))
                                        .ToList();
            lock (_orders)
            {
                order.Id = Guid.NewGuid();
                order.Number = ++_number;
                order.Revision = ++_revision;
                order.OpenTime = DateTime.Now;
                _orders.Add(order);
            }
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order, EntityEventType.Insert));
            return order;
        }

        private void Change(Order order, Action<Order> change)
        {
            Order changed;
            lock (_orders)
            {
                var index = _orders.FindIndex(current => current.Id == order.Id);
                if (_orders[index].Revision != order.Revision)
                {
                    throw new EntityModifiedException($"Заказ {order.Number} изменен: ревизия {_orders[index].Revision}, а не {order.Revision}");
                }

                changed = order.Copy();
                change(changed);
                changed.Revision = ++_revision;
                _orders[index] = changed;
            }
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(changed, EntityEventType.Update));
        }

        private IEnumerable<ProductGroup> AllGroups() => _data.Groups.SelectMany(group => group.WithDescendants());
    }

    public sealed class FrontData
    {
        public TerminalsGroup TerminalGroup { get; set; }
        public List<Section> Sections { get; set; }
        public List<Category> Categories { get; set; }
        public List<ProductGroup> Groups { get; set; }
        public List<User> Users { get; set; }
    }

    public sealed class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<Guid> Sections { get; set; }
    }

    public sealed class Section : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class Category : IProductCategory
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public sealed class User : IUser
    {
        public string Name { get; set; }
        public string Pin { get; set; }
        public bool IsAdmin { get; set; }
    }

    public sealed class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        [JsonPropertyName("category")]
        public Guid CategoryId { get; set; }
        public List<Guid> Sections { get; set; } = new List<Guid>();
        [JsonIgnore]
        public IProductCategory Category { get; set; }
    }

    public sealed class ProductGroup : IProductGroup
    {
        private ProductGroup _parent;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<Product> Products { get; set; } = new List<Product>();
        public List<ProductGroup> Groups { get; set; } = new List<ProductGroup>();

        public IProductGroup TryGetParent() => _parent;
        public IReadOnlyList<IProduct> GetChildProducts() => Products;
        public IReadOnlyList<IProduct> TryGetChildProducts() => Products.Any() ? Products : null;

        public IEnumerable<ProductGroup> WithDescendants() => new[] { this }.Concat(Groups.SelectMany(group => group.WithDescendants()));

        public void Link(ProductGroup parent, List<Category> categories)
        {
            _parent = parent;
            Products.ForEach(product => product.Category = categories.FirstOrDefault(category => category.Id == product.CategoryId));
            Groups.ForEach(group => group.Link(this, categories));
        }
    }

    public sealed class OrderType : IOrderType
    {
        public OrderType(OrderServiceTypes orderServiceType) => OrderServiceType = orderServiceType;
        public OrderServiceTypes OrderServiceType { get; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public int Revision { get; set; }
        public IOrderType OrderType { get; set; }
        public OrderStatus Status { get; set; } = OrderStatus.New;
        public DateTime OpenTime { get; set; }
        public decimal ResultSum => Items.OfType<IOrderProductItem>().Sum(item => item.Amount * item.Price);
        public IReadOnlyList<IOrderRootItem> Items { get; set; }
        public Dictionary<string, string> ExternalData { get; set; } = new Dictionary<string, string>();

        public Order Copy() => (Order)MemberwiseClone();
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public Guid DeliveryId { get; set; }
        public string OriginName { get; set; }
        public string Comment { get; set; }
        public TimeSpan? Duration { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; } = DeliveryStatus.Unconfirmed;
        public DateTime CreateTime => OpenTime;
        public DateTime ExpectedDeliverTime { get; set; }
        public DateTime? ConfirmTime { get; set; }
        public IAddress Address => null;
    }

    public sealed class ProductItem : IOrderProductItem
    {
        public ProductItem(Product product)
        {
            Id = Guid.NewGuid();
            Product = product;
            Price = product.Price;
        }

        public Guid Id { get; }
        public IProduct Product { get; }
        public decimal Amount { get; } = 1;
        public decimal Price { get; }
        public OrderItemStatus Status { get; private set; } = OrderItemStatus.New;
        public DateTime? PrintTime { get; private set; }
        public DateTime? CookingStartTime { get; private set; }
        public DateTime? CookingFinishTime => null;
        public TimeSpan? CookingTime => null;

        public ProductItem Print(DateTime time)
        {
            var printed = (ProductItem)MemberwiseClone();
            printed.PrintTime = printed.CookingStartTime = time;
            printed.Status = OrderItemStatus.Printed;
            return printed;
        }
    }
}
