/*
 * Drives the loaded plug-in end to end. PluginFixture starts the example host once for the class
 * and creates the plug-in after it. Each test connects Terminal instances over the plug-in's named
 * pipe, feeds a paid order through Program.Feed, and reads both the pipe messages and the
 * balancer's routing data on the order. Next consumes messages from one queue, so a message taken
 * while waiting for another is gone. Host, balancer and plug-in are shared, which is why each test
 * uses its own terminal names and order numbers.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Hosting;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Entities;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.LightningKVS;
using Brarovo.MessageChannel.Client.Client;
using ExampleHost;
using FrontLightning.Common.Configs;
using FrontLightning.CommonMiniOrb.Configs;
using Xunit;

namespace Lightning.Tests
{
    /// <summary>
    /// The plug-in, loaded as the example host loads it, with a terminal on the real pipe.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        public PluginFixture()
        {
            // Relative paths used while starting the host now resolve against the test output
            // folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Host = Program.Start(out var balancer);
            Balancer = balancer;
            // The plug-in is created only after the host and balancer are running.
            Plugin = new LightningKVSPlugin();
        }

        public InMemoryHost Host { get; }
        public BalancerPlugin Balancer { get; }
        public LightningKVSPlugin Plugin { get; }

        public void Dispose() => Plugin.Dispose();
    }

    public class EndToEndTests : IClassFixture<PluginFixture>
    {
        private readonly PluginFixture plugin;

        public EndToEndTests(PluginFixture plugin) => this.plugin = plugin;

        private sealed class Terminal : IDisposable
        {
            private readonly PipeClient client = new PipeClient(PipeConnection.KvsNamedPipeServer);
            /// <summary>
            /// Holds every message from the plug-in, in arrival order, until Next takes it.
            /// </summary>
            private readonly BlockingCollection<string> received = new BlockingCollection<string>();

            /// <summary>
            /// Connects and introduces itself as the screens do: its name and its settings.
            /// </summary>
            public Terminal(string name, string settingsJson)
            {
                // Subscribed before Start, so nothing sent right after connecting is missed.
                client.ServerMessageReceivedEvent += (s, e) => received.Add(e.Message);
                Assert.True(client.Start(5000));
                // The introduction is the terminal name, one space, then the settings JSON. The
                // following Next discards any order data that arrives before the Init answer.
                client.SendMessage(name + " " + settingsJson).Wait();
                Assert.Equal("Init OK", Next(m => m.StartsWith("Init")));
            }

            public void Send(string message) => client.SendMessage(message).Wait();

            /// <summary>
            /// Takes messages in order, drops each one the predicate rejects, and returns the first
            /// match. Each wait lasts at most 100 ms, so the 20-second deadline is checked often;
            /// once it passes, a TimeoutException fails the test.
            /// </summary>
            public string Next(Func<string, bool> match)
            {
                var until = DateTime.Now.AddSeconds(20);
                while (DateTime.Now < until)
                {
                    if (received.TryTake(out var message, 100) && match(message))
                    {
                        return message;
                    }
                }
                throw new TimeoutException("no such message from the plug-in");
            }

            public void Dispose() => client.Stop();
        }

        /// <summary>
        /// Loads kitchen screen settings from the given terminal's folder as the JSON a screen
        /// sends when it connects. Several tests send KVS111's settings under another name.
        /// </summary>
        private static string KitchenScreenSettings(string terminal = "KVS111")
        {
            var settings = new FrontLightnSettings();
            settings.ChangeDirectoryForSettings(terminal);
            return settings.GetJsonStringSettings();
        }

        /// <summary>
        /// Feeds a paid order with one item, routed to the given terminals, and returns the kitchen
        /// order the host made of it.
        /// </summary>
        private KitchenOrder Feed(int number, params string[] terminals) => Program.Feed(plugin.Host, plugin.Balancer,
            new OrderEntry { Number = number, Paid = true, Items = { new ItemEntry { Name = "Бургер" } }, Terminals = terminals.ToList() });

        /// <summary>
        /// The balancer's routing data for the order as text; tests look for quoted terminal codes
        /// in it.
        /// </summary>
        private string RoutingOf(KitchenOrder order) => plugin.Host.TryGetKitchenOrderExternalDataByKey(order, BalancerPlugin.DataKey);

        [Fact]
        public void AnOrderRoutedToAScreenReachesItAndServeCurrentBumpsItThroughTheBalancer()
        {
            using var screen = new Terminal("KVS111", KitchenScreenSettings());
            var order = Feed(701, "KVS111", "ORB1");
            // Order 701 goes to the screen and to ORB1. Serving it must remove only KVS111 from
            // the routing, and a later data message without 701 shows it has left the screen.
            Assert.Contains("\"OrderNumber\":\"701\"", screen.Next(m => m.StartsWith("KitchenOrderChanged") && m.Contains("701")));

            screen.Send($"ServeCurrent {order.Id}");
            Assert.Equal("ServeCurrent OK", screen.Next(m => m.StartsWith("ServeCurrent")));
            Assert.DoesNotContain("\"KVS111\"", RoutingOf(order));
            Assert.Contains("\"ORB1\"", RoutingOf(order));
            screen.Next(m => m.StartsWith("KitchenOrderChanged") && !m.Contains("701"));
        }

        [Fact]
        public void AParkedOrderIsServedAndComesBackInTheHistory()
        {
            using var screen = new Terminal("KVS113", KitchenScreenSettings());
            var order = Feed(703, "KVS113");
            screen.Next(m => m.StartsWith("KitchenOrderChanged") && m.Contains("703"));

            // The order is parked by its id. It leaves the screen's routing, yet the history
            // package (HistoryPackage true) must still hold 703.
            var parking = new OrdersForParkingInfo { OrderParkingInfo = { new OrderParkingInfo { Id = order.Id } } };
            screen.Send("ParkOrder " + SerializeHelper.Serialize(parking));
            Assert.Equal("ParkOrder OK", screen.Next(m => m.StartsWith("ParkOrder")));
            Assert.DoesNotContain("\"KVS113\"", RoutingOf(order));

            screen.Send("GetHistoryOrders");
            Assert.Contains("\"OrderNumber\":\"703\"", screen.Next(m => m.StartsWith("KitchenOrderChanged") && m.Contains("\"HistoryPackage\":true")));
        }

        [Fact]
        public void ChangeStatusAnswersChangeTerminalStatus()
        {
            using var screen = new Terminal("KVS112", KitchenScreenSettings());
            // The answer names a different command and echoes the value sent.
            screen.Send("ChangeStatus False");
            Assert.Equal("ChangeTerminalStatus False OK", screen.Next(m => m.StartsWith("ChangeTerminalStatus")));
            screen.Send("ChangeStatus True");
            Assert.Equal("ChangeTerminalStatus True OK", screen.Next(m => m.StartsWith("ChangeTerminalStatus")));
        }

        [Fact]
        public void KMBumpFromTheBoardBumpsItsOrder()
        {
            var settings = new MiniOrbFrontLightnSettings();
            settings.ChangeDirectoryForSettings("ORB1");
            using var board = new Terminal("ORB1", settings.GetJsonStringSettings());
            var order = Feed(702, "ORB1");
            board.Next(m => m.StartsWith("KitchenOrderChanged") && m.Contains("702"));

            // No answer to KMBump is awaited, so the routing is polled instead.
            board.Send($"KMBump {order.Id}");
            WaitUntilBumpedFrom(order, "ORB1");
        }

        private void WaitUntilBumpedFrom(KitchenOrder order, string terminal)
        {
            // Polls every 100 ms while the quoted terminal code is still routed; the assertion
            // fails only once 20 seconds have passed.
            var until = DateTime.Now.AddSeconds(20);
            while (RoutingOf(order).Contains($"\"{terminal}\""))
            {
                Assert.True(DateTime.Now < until, "the bump did not reach the balancer");
                System.Threading.Thread.Sleep(100);
            }
        }

        [Fact]
        public void CommandsRunWhenTheSettingsHaveNoExceptionSection()
        {
            // Assert.True fails the test if there was no ExceptionSettings section to remove, so
            // the case cannot pass vacuously.
            static string WithoutExceptionSettings(string json)
            {
                var settings = Newtonsoft.Json.Linq.JObject.Parse(json);
                Assert.True(settings.Remove("ExceptionSettings"));
                return settings.ToString(Newtonsoft.Json.Formatting.None);
            }

            var boardSettings = new MiniOrbFrontLightnSettings();
            boardSettings.ChangeDirectoryForSettings("ORB1");
            // ORB1's stripped settings are sent under the name ORB3, so this order's routing is
            // this test's alone.
            using var board = new Terminal("ORB3", WithoutExceptionSettings(boardSettings.GetJsonStringSettings()));
            var order = Feed(706, "ORB3");
            board.Next(m => m.StartsWith("KitchenOrderChanged") && m.Contains("706"));
            board.Send($"KMBump {order.Id}");
            WaitUntilBumpedFrom(order, "ORB3");

            using var screen = new Terminal("KVS115", WithoutExceptionSettings(KitchenScreenSettings()));
            screen.Send("ChangeStatus False");
            Assert.Equal("ChangeTerminalStatus False OK", screen.Next(m => m.StartsWith("ChangeTerminalStatus")));
        }

        [Fact]
        public void ABoardBumpGivesTheBoardItsBumpTimeAndTheSecondBumpTakesTheOrderOff()
        {
            var settings = new MiniOrbFrontLightnSettings();
            settings.ChangeDirectoryForSettings("ORB1");
            // The board stays 1 second after its bump instead of 10.
            var json = settings.GetJsonStringSettings().Replace("\"OrderDisplayDurationAfterResetInSeconds\":10", "\"OrderDisplayDurationAfterResetInSeconds\":1");
            using var board = new Terminal("ORB2", json);
            var order = Feed(704, "ORB2");
            // Parses the data after its command word and finds this order, or returns null once
            // the board no longer lists it.
            MiniOrbOrderDto OnBoard(string message) => SerializeHelper.Deserialize<MiniOrbDataDto>(message.Substring("KitchenOrderChanged ".Length))
                .OrderList.FirstOrDefault(o => o.Id == order.Id);
            board.Next(m => m.StartsWith("KitchenOrderChanged") && OnBoard(m) != null);

            board.Send($"KMBump {order.Id}");
            // The first bump keeps the order on the board with a bump time. After 1.5 s, past the
            // shortened 1 s, the second bump must remove it.
            board.Next(m => m.StartsWith("KitchenOrderChanged") && OnBoard(m)?.MiniOrbBumpTime != null);
            System.Threading.Thread.Sleep(1500);
            board.Send($"KMBump {order.Id}");
            board.Next(m => m.StartsWith("KitchenOrderChanged") && OnBoard(m) == null);
        }

        [Fact]
        public void ADriveThruTerminalThatGoesInactiveIsToldToSwitchToItsRunnerTerminal()
        {
            // The order is fed before the screen connects, with KVS121 in DTEXPO mode and KVS122
            // in DTRUNNER mode.
            Program.Feed(plugin.Host, plugin.Balancer, new OrderEntry
            {
                Number = 705, Paid = true, Items = { new ItemEntry { Name = "Бургер" } }, Terminals = { "KVS121" },
                TerminalModes = { ["KVS121"] = "DTEXPO", ["KVS122"] = "DTRUNNER" }
            });
            using var screen = new Terminal("KVS121", KitchenScreenSettings("KVS121"));
            screen.Next(m => m.StartsWith("KitchenOrderChanged") && m.Contains("\"OrderNumber\":\"705\""));

            // Turning KVS121's line off must tell that screen to change to the runner terminal,
            // KVS122.
            Program.TurnLine(plugin.Host, "KVS121", false);
            Assert.Equal("ChangeKvsTerminal KVS122", screen.Next(m => m.StartsWith("ChangeKvsTerminal")));
        }

        [Fact]
        public void ChangeZoomAnswersOkAndTheNextDataCarriesTheNextLayout()
        {
            using var screen = new Terminal("KVS114", KitchenScreenSettings());
            static (int Columns, int Rows)? Zoom(string message) => SerializeHelper.Deserialize<KvsDataDto>(message.Substring("KitchenOrderChanged ".Length))
                .Zoom is { } zoom ? (zoom.Columns, zoom.Rows) : null;
            screen.Send("ChangeZoom");
            // The plug-in sends the new layout first, then the answer; the settings' 4 by 2 is
            // followed by 2 by 2. Data sent at Init may come before or after "Init OK".
            (int Columns, int Rows)? after = null;
            Assert.Equal("ChangeZoom OK", screen.Next(m =>
            {
                // The matcher sees every message taken, so it keeps the last layout seen before
                // the answer.
                if (m.StartsWith("KitchenOrderChanged") && Zoom(m) is { } zoom)
                {
                    after = zoom;
                }

                return m.StartsWith("ChangeZoom");
            }));
            Assert.Equal((2, 2), after);
        }
    }
}
