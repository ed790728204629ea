// Example host, a stand-in for the point-of-sale host program (not available): sets up the host
// API stand-in with its balancer and fiscal plug-ins, loads LightningKVSPlugin, feeds it the
// kitchen orders of a JSON file, and disposes the plug-in when it ends.
//
//   ExampleHost <orders.json> [seconds]     (without seconds it runs until Enter or Ctrl+C, and a
//                                            line "<terminal> off" or "<terminal> on" turns that
//                                            terminal's line at the balancer)
//
// An order entry may give terminals their balancer mode: "TerminalModes": { "KVS121": "DTEXPO" }.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Hosting;
using Brarovo.Front.Api.LightningKVS;
using Newtonsoft.Json;

namespace ExampleHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ExampleHost <orders.json> [seconds]");
                return 2;
            }
            var orders = JsonConvert.DeserializeObject<List<OrderEntry>>(File.ReadAllText(args[0]));
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            var host = Start(out var balancer);
            using (var plugin = new LightningKVSPlugin())
            {
                foreach (var entry in orders)
                {
                    Feed(host, balancer, entry);
                }
                Console.WriteLine($"Plug-in loaded, {orders.Count} orders fed.");

                if (args.Length > 1)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(int.Parse(args[1])));
                }
                else
                {
                    var stop = new ManualResetEventSlim();
                    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                    new Thread(() =>
                    {
                        // "<terminal> off" or "<terminal> on" turns that terminal's line at the
                        // balancer; an empty line ends.
                        string line;
                        while (!string.IsNullOrWhiteSpace(line = Console.ReadLine()))
                        {
                            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            TurnLine(host, parts[0], parts.Length > 1 && parts[1] == "on");
                        }
                        stop.Set();
                    }) { IsBackground = true }.Start();
                    stop.Wait();
                }
            }
            return 0;
        }

        /// <summary>
        /// The host API stand-in, with the balancer and fiscal plug-ins the plug-in calls.
        /// </summary>
        public static InMemoryHost Start(out BalancerPlugin balancer)
        {
            var host = new InMemoryHost();
            host.Install();
            balancer = new BalancerPlugin(host);
            new FiscalPlugin(host);
            return host;
        }

        /// <summary>
        /// Turns a terminal's line on or off at the balancer, from outside that terminal's screen.
        /// </summary>
        public static void TurnLine(InMemoryHost host, string terminalCode, bool active) =>
            host.CallExternalOperation<string, string>(0, BalancerPlugin.ServiceName, "ChangeTerminalStatus",
                JsonConvert.SerializeObject(new { name = terminalCode, active }), null, null, null);

        /// <summary>
        /// Gives the balancer the entry's terminal modes, gives the host the order and has the
        /// balancer route it to its terminals.
        /// </summary>
        public static KitchenOrder Feed(InMemoryHost host, BalancerPlugin balancer, OrderEntry entry)
        {
            foreach (var mode in entry.TerminalModes)
            {
                balancer.SetMode(mode.Key, mode.Value);
            }
            var order = new KitchenOrder
            {
                Number = entry.Number,
                Items = entry.Items.Select(item => new KitchenOrderProductItem
                {
                    Product = new Product { Name = item.Name, Number = item.Name },
                    Amount = item.Amount,
                    Modifiers = item.Modifiers.Select(name => new KitchenOrderModifierItem { Product = new Product { Name = name, Number = name } }).ToList()
                }).ToList()
            };
            host.AddOrUpdateOrder(order);
            balancer.Route(order, entry.Terminals, entry.Paid);
            return order;
        }
    }

    public class OrderEntry
    {
        public int Number { get; set; }
        public bool Paid { get; set; }
        public List<ItemEntry> Items { get; set; } = new List<ItemEntry>();
        public List<string> Terminals { get; set; } = new List<string>();
        public Dictionary<string, string> TerminalModes { get; set; } = new Dictionary<string, string>();
    }

    public class ItemEntry
    {
        public string Name { get; set; }
        public decimal Amount { get; set; } = 1;
        public List<string> Modifiers { get; set; } = new List<string>();
    }
}
