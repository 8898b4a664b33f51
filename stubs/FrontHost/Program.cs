// Stand-in for iikoFront (a host program, not here): loads the restaurant, hands itself to the plugin through
// PluginContext, creates TariffingPlugin and takes a cashier's commands from standard input.
using System;
using System.IO;
using System.Linq;
using LormeDor.iiko.Front.Tariffing;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;

namespace FrontHost
{
    public static class Program
    {
        private const string Help = @"Commands:
  open <table> <product>[ + <modifier>][, <product>...]   open an order on a table for one guest
  add <order> <product>[ + <modifier>]                     add a product to an order
  print <order>                                            print (send) the order's new items
  orders                                                   show the orders with their items
  edit <order> | leave                                     open an order's edit screen | leave it
  bill <order>                                             precheck
  pay <order>                                              go to the payment screen, then close the order
  delete <order>                                           delete an order
  button <caption>                                         press a plugin button
  closesession                                             close the cafe session
  quit";

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: FrontHost <restaurant.json> <plugin data folder>");
                return 2;
            }
            // The plugin's settings are read from its own config file, as iikoFront does.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", typeof(TariffingPlugin).Assembly.Location + ".config");
            var host = new Host(JsonConvert.DeserializeObject<Restaurant>(File.ReadAllText(args[0])), Path.GetFullPath(args[1]));
            TariffingPlugin plugin;
            try
            {
                plugin = new TariffingPlugin();
            }
            catch (Exception e)
            {
                Console.WriteLine($"The plugin did not start: {e.GetType().Name}: {e.Message}");
                return 1;
            }

            Console.WriteLine("Type help for the commands.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    Run(host, words);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine(e.Message);
                }
            }
            plugin.Dispose();
            return 0;
        }

        private static void Run(Host host, string[] words)
        {
            switch (words.Length == 0 ? "" : words[0])
            {
                case "":
                    break;
                case "help":
                    Console.WriteLine(Help);
                    Console.WriteLine("Products: " + string.Join(", ", host.Restaurant.Products.Select(p => p.Name)));
                    Console.WriteLine("Tables: " + string.Join(", ", host.Restaurant.Sections.Select(s => $"{s.Name} {string.Join(" ", s.Tables.Select(t => t.Number))}")));
                    break;
                case "open":
                    Console.WriteLine($"Order #{host.OpenOrder(int.Parse(words[1]), words[2]).Number} opened");
                    break;
                case "add":
                    host.AddProducts(host.FindOrder(int.Parse(words[1])), words[2]);
                    break;
                case "print":
                    host.Print(host.FindOrder(int.Parse(words[1])));
                    break;
                case "orders":
                    foreach (var order in host.GetOrders(true, false))
                    {
                        Console.WriteLine($"#{order.Number} table {order.Tables.First().Number} {order.Status} {((Order)order).OriginName}");
                        foreach (var item in order.Items.OfType<IOrderCookingItem>())
                            Console.WriteLine($"  {(item is IOrderModifierItem ? "+ " : "")}{item.Product.Name} x{item.Amount} {item.Status}{(item.Deleted ? " deleted" : "")} ({item.Guest.Name})");
                    }
                    break;
                case "edit":
                    host.ShowScreen(new OrderScreen { Order = host.FindOrder(int.Parse(words[1])) });
                    break;
                case "leave":
                    host.ShowScreen(new ClosedOrdersScreen());
                    break;
                case "bill":
                    host.SetStatus(host.FindOrder(int.Parse(words[1])), OrderStatus.Bill);
                    break;
                case "pay":
                    host.Pay(host.FindOrder(int.Parse(words[1])));
                    break;
                case "delete":
                    host.SetStatus(host.FindOrder(int.Parse(words[1])), OrderStatus.Deleted);
                    break;
                case "button":
                    host.PressButton(string.Join(" ", words.Skip(1)));
                    break;
                case "closesession":
                    host.CloseCafeSession();
                    break;
                default:
                    Console.WriteLine("Unknown command; type help");
                    break;
            }
        }
    }
}
