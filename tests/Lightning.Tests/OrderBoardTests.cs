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
        [AvaloniaFact]
        public void KitchenOrderChangedShowsTheNumberAndATapBumpsIt()
        {
            using var plugin = new PluginPipe();
            Bootstrapper.Register(Locator.CurrentMutable, Locator.Current);
            BootstrapperMiniOrb.Register(Locator.CurrentMutable, Locator.Current);
            var settings = Locator.Current.GetService<IMiniOrbFrontLightnSettings>();
            settings.ChangeDirectoryForSettings("ORB1");
            Locator.Current.GetService<IComponentChecker<IComponentDefinitionState>>()
                .ORBBuildDefinitions("ORB1", settings, Locator.Current.GetService<ILog>().CurrentLogger);
            var viewModel = Locator.Current.GetService<IMiniOrbViewModel>();
            viewModel.LetsGo("ORB1");

            Assert.StartsWith("ORB1 {", plugin.Next(m => true));
            plugin.Send("PluginStatus " + SerializeHelper.Serialize(new PluginStatusDto
            {
                ComponentStatuses = new[] { new ComponentStatusDto { Id = ComponentDefinitionStateId.ServicesConnect, Status = Status.Success } }
            }));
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

            PluginPipe.WaitFor(() => viewModel.MiniOrb.ColumnOne.Any(p => p.OrderId == orderId));
            var position = viewModel.MiniOrb.ColumnOne.First(p => p.OrderId == orderId);
            Assert.Equal("1234", position.Text);

            position.Action();
            Assert.Equal($"KMBump {orderId}", plugin.Next(m => m.StartsWith("KMBump")));
            viewModel.OnClosed();
        }
    }
}
