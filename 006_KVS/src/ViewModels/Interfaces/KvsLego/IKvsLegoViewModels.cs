/*
 * Declares the KvsLego screen's view-model contracts in three namespaces. The screen contract
 * joins the agent-init, closeable and update contracts. It holds the plugin status, the order grid
 * in ZoneOrders, zones C and D, the style, and the error, retry and old-orders error state. Every
 * other interface here only extends the kitchen screen's contract of the same role and adds
 * nothing, except the zone C autotest contract, which adds OrdersCount.
 */
using System;
using Avalonia.Input;
using FrontLightning.Common.ViewModels.Interfaces;
using KVS.Models.Interfaces;
using KVS.ViewModels.Interfaces.Kvs;
using KVS.ViewModels.Interfaces.KvsLego.Simple.Orders;

namespace KVS.ViewModels.Interfaces.KvsLego
{
    // The KvsLego cut's view-model contracts. Its zone, style and status view models have the
    // members of the kitchen screen's, so their contracts extend those.

    public interface IKvsLegoViewModel : IInitAgentViewModel, ICloseableViewModel, IUpdateViewModel
    {
        bool IsPreLoading { get; set; }
        DateTime Updated { get; set; }
        IKvsLegoPluginStatusViewModel PluginStatus { get; set; }
        /// <summary>
        /// Resolves to the KvsLego grid contract through the using directive above. It extends the
        /// kitchen screen's IOrdersViewModel, so a Kvs grid view such as Orders4x2Control can take
        /// it as its view model.
        /// </summary>
        IOrdersViewModel ZoneOrders { get; set; }
        IZoneCLegoViewModel ZoneC { get; set; }
        IZoneDLegoViewModel ZoneD { get; set; }
        bool IsVisibleZoneD { get; set; }
        IKvsLegoStyleViewModel KvsLegoStyleViewModel { get; set; }
        string ProgramTitle { get; set; }
        string ExceptionMessage { get; set; }
        bool HasError { get; set; }
        IImageInfo ExceptionIcon { get; set; }
        string TryCountMessage { get; set; }
        int TryCount { get; set; }
        bool TryCountMessageVisible { get; set; }
        bool IsMiniOrbScreenVisible { get; set; }
        bool IsNeedPlaySound { get; set; }
        int ErrorSpan { get; set; }
        bool ShowingErrorWithTimer { get; set; }
        string ExceptionMessageWithTimer { get; set; }
        bool ShowingOldOrdersError { get; set; }
        /// <summary>
        /// Takes the whole KeyEventArgs, while the grid's KeyClickAction takes only the Key.
        /// </summary>
        void SendKeyAction(KeyEventArgs e);
        void CloseOldOrdersError();
    }

    public interface IKvsLegoStyleViewModel : IKvsStyleViewModel
    {
    }

    public interface IKvsLegoPluginStatusViewModel : IKvsPluginStatusViewModel
    {
    }

    public interface IZoneCLegoViewModel : IZoneCViewModel
    {
    }

    public interface IZoneDLegoViewModel : IZoneDViewModel
    {
    }

    public interface IZoneCLegoViewModelAutoTests : IZoneCLegoViewModel
    {
        int OrdersCount { get; set; }
    }
}

namespace KVS.ViewModels.Interfaces.KvsLego.Simple.Orders
{
    /// <summary>
    /// The KvsLego order grid's view model: the kitchen screen's OrdersViewModel.
    /// </summary>
    public interface IOrdersViewModel : Kvs.Simple.Orders.IOrdersViewModel
    {
    }
}

namespace KVS.ViewModels.Interfaces.KvsLego.Simple.Order
{
    // The KvsLego tile's view models: the kitchen screen's order and modificator view models.

    public interface IOrderViewModel : Kvs.Simple.Order.IOrderViewModel
    {
    }

    public interface IModificatorViewModel : Kvs.Simple.Order.IModificatorViewModel
    {
    }

    /// <summary>
    /// Inherits both the KvsLego tile contract and the kitchen autotest contract. Both extend the
    /// same Kvs IOrderViewModel, so an implementer supplies its members once.
    /// </summary>
    public interface IOrderViewModelAutoTests : IOrderViewModel, Kvs.Simple.Order.IOrderViewModelAutoTests
    {
    }
}
