/*
 * Runs the order board view model headlessly against the test's end of the pipe. StartBoard
 * registers the services, loads ORB1's settings, builds the board's loading-status definitions and
 * starts the view model. It then checks the introduction and reports the services connection as
 * successful. Tests then send data packages and read back the board's commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Headless.XUnit;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Dto;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Dto.KitchenOrder;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Interfaces;
using FrontLightning.CommonMiniOrb.Configs;
using FrontMiniOrb.Models.LoadingStatus;
using FrontMiniOrb.ViewModels.Interfaces.MiniORB.Components;
using LightningFront.KVS;
using LoadingStatus.Checker;
using LoadingStatus.Helpers.Enums;
using Splat;
using Xunit;

namespace Lightning.Tests
{
    public class OrderBoardTests
    {
        /// <summary>
        /// The board as the program starts it for ORB1, connected and loaded.
        /// </summary>
        private static IMiniOrbViewModel StartBoard(PluginPipe plugin)
        {
            Bootstrapper.Register(Locator.CurrentMutable, Locator.Current);
            BootstrapperMiniOrb.Register(Locator.CurrentMutable, Locator.Current);
            var settings = Locator.Current.GetService<IMiniOrbFrontLightnSettings>();
            // Settings are read from ORB1's folder before the loading-status definitions are built
            // from them.
            settings.ChangeDirectoryForSettings("ORB1");
            Locator.Current.GetService<IComponentChecker<IComponentDefinitionState>>()
                .ORBBuildDefinitions("ORB1", settings, Locator.Current.GetService<ILog>().CurrentLogger);
            var viewModel = Locator.Current.GetService<IMiniOrbViewModel>();
            viewModel.LetsGo("ORB1");

            // The board's first message must be its introduction: ORB1, a space, then its settings
            // JSON.
            Assert.StartsWith("ORB1 {", plugin.Next(m => true));
            // Reports only the services connection, as a success.
            plugin.Send("PluginStatus " + SerializeHelper.Serialize(new PluginStatusDto
            {
                ComponentStatuses = new[] { new ComponentStatusDto { Id = ComponentDefinitionStateId.ServicesConnect, Status = Status.Success } }
            }));
            return viewModel;
        }

        /// <summary>
        /// Builds a data package whose total count can exceed the orders it carries; the orders are
        /// numbered from 1 up to shown.
        /// </summary>
        private static string Orders(int ordersCount, int shown) => "KitchenOrderChanged " + SerializeHelper.Serialize(new MiniOrbDataDto
        {
            Id = "ORB1",
            IsActive = true,
            OrdersCount = ordersCount,
            OrderList = Enumerable.Range(1, shown)
                .Select(n => new MiniOrbOrderDto { Id = Guid.NewGuid(), OrderNumber = n.ToString(), CreateDate = DateTime.Now, MiniOrbDateShown = DateTime.Now }).ToList()
        });

        [AvaloniaFact]
        public void MoreOrdersThanAPageShowThePageRowWhoseButtonsTurnThePage()
        {
            using var plugin = new PluginPipe();
            var viewModel = StartBoard(plugin);

            // Twelve orders in all with eight shown must turn paging on. The right button then
            // asks the plug-in to shift down, and the left one to shift up.
            plugin.Send(Orders(12, 8));
            PluginPipe.WaitFor(() => viewModel.MiniOrb.EnablePagination);
            viewModel.MiniOrb.RightClick();
            Assert.Equal("KMShift_Down", plugin.Next(m => m.StartsWith("KMShift")));
            viewModel.MiniOrb.LeftClick();
            Assert.Equal("KMShift_Up", plugin.Next(m => m.StartsWith("KMShift")));

            // With all eight shown, paging must turn off again.
            plugin.Send(Orders(8, 8));
            PluginPipe.WaitFor(() => !viewModel.MiniOrb.EnablePagination);
            viewModel.OnClosed();
        }

        [AvaloniaFact]
        public void KitchenOrderChangedShowsTheNumberAndATapBumpsIt()
        {
            using var plugin = new PluginPipe();
            var viewModel = StartBoard(plugin);
            var orderId = Guid.NewGuid();
            plugin.Send("KitchenOrderChanged " + SerializeHelper.Serialize(new MiniOrbDataDto
            {
                Id = "ORB1",
                Code = "ORB1",
                IsActive = true,
                OrdersCount = 1,
                OrderList = new List<MiniOrbOrderDto>
                {
                    new MiniOrbOrderDto { Id = orderId, OrderNumber = "1234", CreateDate = DateTime.Now, MiniOrbDateShown = DateTime.Now }
                }
            }));

            // The order must land in the board's first column, with its number as the position's
            // text.
            PluginPipe.WaitFor(() => viewModel.MiniOrb.ColumnOne.Any(p => p.OrderId == orderId));
            var position = viewModel.MiniOrb.ColumnOne.First(p => p.OrderId == orderId);
            Assert.Equal("1234", position.Text);

            // Tapping the position sends KMBump with the order id.
            position.Action();
            Assert.Equal($"KMBump {orderId}", plugin.Next(m => m.StartsWith("KMBump")));
            viewModel.OnClosed();
        }
    }
}
