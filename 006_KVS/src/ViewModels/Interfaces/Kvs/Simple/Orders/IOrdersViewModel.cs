/*
 * Declares the order grid's view model. It holds the tiles in Orders, the grid's Rows and Columns,
 * the RowsCount each tile shows and three font sizes, and offers parking, bump and key actions.
 */
using System;
using Avalonia.Input;
using FrontLightning.Common.Enums;
using FrontLightning.Common.Models.Interfaces;
using KVS.ViewModels.Interfaces.Kvs.Simple.Order;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace KVS.ViewModels.Interfaces.Kvs.Simple.Orders
{
    public interface IOrdersViewModel
    {
        /// <summary>
        /// Orders4x2Control re-reads the grid's other properties only when this stamp changes, so
        /// set them before changing it.
        /// </summary>
        DateTime Update { get; set; }
        IOrderViewModel[] Orders { get; set; }
        int Rows { get; set; }
        int Columns { get; set; }
        int RowsCount { get; set; }
        double FontSize { get; set; }
        double FontSizeHeader { get; set; }
        double FontSizeFooter { get; set; }
        void ManualUpdate(IWindowInfoBase window);
        void SendParkingAction(IdOperations action, InputType type);
        void SendBumpAction(bool isBumpParking = false);
        void KeyClickAction(Key key);
    }
}
