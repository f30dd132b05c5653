// Stand-in for iikoFront, the POS program that loads the plugin: it does iikoFront's part and no more. It
// hands the plugin its services (Resto.Front.Api.FrontServices), loads the plugin's assembly and creates the
// class that implements IFrontPlugin, then reads typed commands and acts as the cashier. iikoFront's own
// licence check of the plugin's module is not modelled: the stand-in starts behind it and grants nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace FrontHost
{
    public static class Program
    {
        private const string Help =
            "Команды:\n" +
            "  delivery <источник> <номера продуктов через запятую> <минут до доставки> [\"комментарий\"] [ключ=значение ...]\n" +
            "  hall <номера продуктов через запятую>\n" +
            "  list\n" +
            "  button [номер]   кнопки меню плагинов; с номером - нажать\n" +
            "  quit";

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("FrontHost.exe <путь к Plugin.dll> [папка настроек плагина]");
                return 1;
            }

            var pluginPath = Path.GetFullPath(args[0]);
            var front = new Front(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "front.json"), Console.In, Console.Out);
            HandServices(front, Directory.CreateDirectory(args.Length > 1 ? args[1] : "config").FullName);

            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            {
                var path = Path.Combine(Path.GetDirectoryName(pluginPath), new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
            using (var plugin = CreatePlugin(Assembly.LoadFrom(pluginPath)))
            {
                Console.WriteLine($"Плагин {plugin.GetType().FullName} загружен, настройки и лог: {FrontServices.ConfigDirectory}");
                Console.WriteLine(Help);
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    try
                    {
                        Execute(front, line);
                    }
                    catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
                    {
                        Console.WriteLine("Ошибка: " + e.Message);
                    }
                }
            }
            Console.WriteLine("Плагин выгружен.");
            return 0;
        }

        /// <summary>iikoFront's part before it creates the plugin: its services and the plugin's config folder.</summary>
        public static void HandServices(Front front, string configDirectory)
        {
            FrontServices.Operations = front;
            FrontServices.Notifications = front;
            FrontServices.Credentials = new Credentials();
            FrontServices.ConfigDirectory = configDirectory;
        }

        /// <summary>Creates the assembly's class that implements the host's plugin interface.</summary>
        public static IFrontPlugin CreatePlugin(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(type => type != null).ToArray();
            }

            var pluginType = types.Single(type => type.IsPublic && !type.IsAbstract && IsPlugin(type));
            return (IFrontPlugin)Activator.CreateInstance(pluginType);
        }

        private static bool IsPlugin(Type type)
        {
            try
            {
                return typeof(IFrontPlugin).IsAssignableFrom(type);
            }
            catch (TypeLoadException)
            {
                return false; // a type that needs what is absent here (WPF under Mono)
            }
        }

        private static void Execute(Front front, string line)
        {
            var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                             .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value)
                             .ToList();
            switch (words.FirstOrDefault())
            {
                case null:
                    return;
                case "delivery" when words.Count >= 4:
                    var data = words.Skip(4).Where(word => word.Contains("=")).Select(word => word.Split(new[] { '=' }, 2))
                                    .ToDictionary(pair => pair[0], pair => pair[1]);
                    var comment = string.Join(" ", words.Skip(4).Where(word => !word.Contains("=")));
                    var delivery = front.CreateDeliveryOrder(words[1], words[2].Split(','), int.Parse(words[3]), comment, data);
                    Console.WriteLine($"Создан заказ доставки №{delivery.Number}");
                    return;
                case "hall" when words.Count == 2:
                    Console.WriteLine($"Создан заказ в зале №{front.CreateHallOrder(words[1].Split(',')).Number}");
                    return;
                case "list":
                    foreach (var order in front.GetOrders())
                    {
                        Console.WriteLine(Describe(order));
                    }
                    return;
                case "button" when words.Count == 1:
                    for (var i = 0; i < front.Buttons.Count; i++)
                    {
                        Console.WriteLine($"  {i + 1}. {front.Buttons[i].Caption}");
                    }
                    return;
                case "button":
                    front.PressButton(int.Parse(words[1]) - 1);
                    return;
                default:
                    Console.WriteLine(Help);
                    return;
            }
        }

        private static string Describe(IOrder order)
        {
            var items = string.Join(", ", order.Items.OfType<IOrderProductItem>()
                                               .Select(item => $"{item.Product.Number} {item.Product.Name} [{item.Status}{(item.PrintTime.HasValue ? $" {item.PrintTime:HH:mm:ss}" : "")}]"));
            var text = $"№{order.Number} ревизия {order.Revision} {order.OrderType.OrderServiceType} {order.Status} сумма {order.ResultSum}: {items}";
            if (order is DeliveryOrder delivery)
            {
                var data = string.Join(" ", delivery.ExternalData.Select(pair => $"{pair.Key}={pair.Value}"));
                text += $"\n    {delivery.OriginName}, {delivery.DeliveryStatus}, подтвержден {delivery.ConfirmTime:HH:mm:ss}, " +
                        $"доставка к {delivery.ExpectedDeliverTime:HH:mm}, duration {delivery.Duration?.TotalMinutes.ToString() ?? "-"} мин, " +
                        $"комментарий \"{delivery.Comment}\" {data}";
            }
            return text;
        }

        private sealed class Credentials : ICredentials
        {
        }
    }
}
