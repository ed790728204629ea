/*
 * Runs the kitchen screen view model headlessly under Avalonia, against the test's end of the
 * pipe. StartWithOneOrder registers the services into Splat's global Locator, loads KVS111's
 * settings, hands their exception section to the error parser, builds the loading-status
 * definitions and starts the view model. It then expects the screen's introduction, answers with a
 * plug-in status and one order, and waits until that order shows. Each test then presses keys or
 * touches orders, reads the commands the screen writes back, and ends by closing the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.Domain.Dto.KitchenOrderData;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder;
using Brarovo.Front.Api.Lightning.KVS.Domain.Window;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Interfaces;
using FrontLightning.Common.Configs;
using KVS.Models.LoadingStatus;
using KVS.ViewModels.Interfaces.Kvs;
using LightningFront.KVS;
using LoadingStatus.Checker;
using LoadingStatus.Helpers.Enums;
using Splat;
using Xunit;

namespace Lightning.Tests
{
    public class KitchenScreenTests
    {
        /// <summary>
        /// Set once and shared by every test here; the order under test always carries it.
        /// </summary>
        private static readonly Guid OrderId = Guid.NewGuid();

        /// <summary>
        /// Starts KVS111 as App does, against the test's end of the pipe, and gives it one order.
        /// </summary>
        private static IKvsViewModel StartWithOneOrder(PluginPipe plugin, bool askStatusFirst = false)
        {
            Bootstrapper.Register(Locator.CurrentMutable, Locator.Current);
            BootstrapperKVS.Register(Locator.CurrentMutable, Locator.Current);
            var settings = Locator.Current.GetService<IFrontLightnSettings>();
            settings.ChangeDirectoryForSettings("KVS111");
            // The error parser gets the exception section of the settings just loaded, before the
            // view model is resolved.
            Locator.Current.GetService<IErrorParser>().ChangeExceptionSettings(settings.ExceptionSettings);
            Locator.Current.GetService<IComponentChecker<IComponentDefinitionState>>()
                .KVSBuildDefinitions("KVS111", settings, Locator.Current.GetService<ILog>().CurrentLogger);
            var viewModel = Locator.Current.GetService<IKvsViewModel>();
            viewModel.LetsGo("KVS111");

            // The screen's first message must be its introduction: the terminal code, a space,
            // then its settings as JSON.
            Assert.StartsWith("KVS111 {", plugin.Next(m => true));
            if (askStatusFirst)
            {
                // The plug-in may ask for the loading status before it has sent its own.
                plugin.Send("RemoteOperation LoadingStatus");
                Assert.Contains("\"ComponentStatuses\"", plugin.Next(m => m.StartsWith("LoadingStatus ")));
            }

            // Only the Settings component is reported, as a success with no messages.
            var pluginStatus = new PluginStatusDto
            {
                ComponentStatuses = new[] { new ComponentStatusDto { Id = ComponentDefinitionStateId.Settings, Status = Status.Success, Messages = Array.Empty<string>() } }
            };
            plugin.Send("PluginStatus " + SerializeHelper.Serialize(pluginStatus));
            SendOrders(plugin, Order(OrderId, "1234"));
            // Returns only once the order with OrderId appears among the screen's orders.
            PluginPipe.WaitFor(() => viewModel.ZoneOrders.Orders?.Any(o => o.Id == OrderId) == true);
            return viewModel;
        }

        /// <summary>
        /// A paid order with one item, created and shown now; done marks it finished.
        /// </summary>
        private static KvsOrderDto Order(Guid id, string number, bool done = false) => new KvsOrderDto
        {
            Id = id,
            OrderNumber = number,
            IsDone = done,
            CreateDate = DateTime.Now,
            DateShown = DateTime.Now,
            RoutingData = new KitchenOrderDataDto { paid = true },
            Items = new List<KitchenItemProductDto>
            {
                new KitchenItemProductDto { Id = Guid.NewGuid(), Amount = 1, Product = new ProductDto { Name = "Бургер" } }
            }
        };

        private static void SendOrders(PluginPipe plugin, params KvsOrderDto[] orders)
        {
            // One data package for KVS111, with a default zoom and a count equal to the number of
            // orders passed.
            var data = new KvsDataDto
            {
                Id = "KVS111",
                Name = "KVS111",
                IsActive = true,
                OrdersCount = orders.Length,
                Zoom = new Zoom(),
                TerminalSettings = new TerminalSettings { Code = "KVS111" },
                OrderList = orders.ToList()
            };
            plugin.Send("KitchenOrderChanged " + SerializeHelper.Serialize(data));
        }

        [AvaloniaFact]
        public void KitchenOrderChangedReachesTheOrdersOfTheScreen()
        {
            using var plugin = new PluginPipe();
            var viewModel = StartWithOneOrder(plugin);

            // The item's product name must show up as a modifier title on the screen's order.
            var order = viewModel.ZoneOrders.Orders.First(o => o.Id == OrderId);
            Assert.Equal("1234", order.Number);
            Assert.Contains(order.Modifiers, m => m.Title == "Бургер");
            viewModel.OnClosed();
        }

        [AvaloniaFact]
        public void TheLoadingStatusIsAnsweredBeforeAndAfterThePluginStatus()
        {
            using var plugin = new PluginPipe();
            var viewModel = StartWithOneOrder(plugin, askStatusFirst: true);

            // Asked again after the plug-in status, the screen must still answer with component
            // statuses.
            plugin.Send("RemoteOperation LoadingStatus");
            Assert.Contains("\"ComponentStatuses\"", plugin.Next(m => m.StartsWith("LoadingStatus ")));
            viewModel.OnClosed();
        }

        [AvaloniaFact]
        public void EnterAndTouchBumpTheOrderAsTheCommandThePluginServes()
        {
            using var plugin = new PluginPipe();
            var viewModel = StartWithOneOrder(plugin);

            // Enter and a touch on the order both serve the only order on screen, so the same
            // ServeCurrent with its id is expected twice.
            viewModel.SendKeyAction(new KeyEventArgs { Key = Key.Enter });
            Assert.Equal($"ServeCurrent {OrderId}", plugin.Next(m => m.StartsWith("ServeCurrent")));

            viewModel.ZoneOrders.Orders.First(o => o.Id == OrderId).Action();
            Assert.Equal($"ServeCurrent {OrderId}", plugin.Next(m => m.StartsWith("ServeCurrent")));
            viewModel.OnClosed();
        }

        [AvaloniaFact]
        public void BumpBarKeysSendSkipForwardAndParkWithTheSelectedOrder()
        {
            using var plugin = new PluginPipe();
            var viewModel = StartWithOneOrder(plugin);

            // F8 sends SkipForwardOrders and F11 sends ParkOrder, each carrying the selected
            // order's id in its argument.
            viewModel.SendKeyAction(new KeyEventArgs { Key = Key.F8 });
            Assert.Contains(OrderId.ToString(), plugin.Next(m => m.StartsWith("SkipForwardOrders ")));

            viewModel.SendKeyAction(new KeyEventArgs { Key = Key.F11 });
            Assert.Contains(OrderId.ToString(), plugin.Next(m => m.StartsWith("ParkOrder ")));
            viewModel.OnClosed();
        }

        [AvaloniaFact]
        public void TheOrdersAfterADoneOrderStillGetTheirCells()
        {
            using var plugin = new PluginPipe();
            var viewModel = StartWithOneOrder(plugin);

            var next = Guid.NewGuid();
            // A done order comes first; the orders after it, up to 5678, must still reach the
            // screen's orders.
            SendOrders(plugin, Order(Guid.NewGuid(), "1", done: true), Order(OrderId, "1234"), Order(next, "5678"));
            PluginPipe.WaitFor(() => viewModel.ZoneOrders.Orders.Any(o => o.Id == next));
            viewModel.OnClosed();
        }
    }
}
