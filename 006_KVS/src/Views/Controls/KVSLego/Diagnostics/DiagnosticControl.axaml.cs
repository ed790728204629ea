/*
 * Shows a diagnostic panel only when the configured settings turn on diagnostic mode. Its buttons
 * either write the bound view model as indented JSON into a label or send a bump for the zone's
 * orders. On load the control walks its parent's logical tree down to the order layouts. It stores
 * the first 2x2, 3x2 and 4x2 layout, and their OrderControl cells, in static fields and lists. The
 * nested converter reads those statics during Get Info, replacing order and zone view models with
 * auto-test copies filled from the visible layout, so a load must happen before Get Info is
 * pressed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using FrontLightning.Common.Configs;
using KVS.ViewModels.Interfaces.KvsLego;
using KVS.ViewModels.Interfaces.KvsLego.Simple.Order;
using KVS.ViewModels.Kvs.Simple.Order.ForTests;
using KVS.ViewModels.KvsLego.Zones.ForTests;
using KVS.Views.Controls.KVSLego.Simple.Order;
using KVS.Views.Controls.KVSLego.Simple.Orders;
using Splat;

namespace KVS.Views.Controls.KVSLego.Diagnostics;

public partial class DiagnosticControl : UserControl
{
    /// <summary>
    /// Static, so every instance and the nested converter share it. It is set only while still
    /// null, so the first layout of its kind that is found stays.
    /// </summary>
    private static Orders2x2Control orders2X2Control;
    private static Orders3x2Control orders3X2Control;
    private static Orders4x2Control orders4X2Control;
    /// <summary>
    /// OrderControl cells of each layout. OnLoaded appends to these lists and nothing shown clears
    /// them, so each later load adds the cells again. The converter's first-match lookup and
    /// distinct-Id count give the same results when entries repeat.
    /// </summary>
    private static readonly List<OrderControl> orders2X2List = new ();
    private static readonly List<OrderControl> orders3X2List = new ();
    private static readonly List<OrderControl> orders4X2List = new ();
    /// <summary>
    /// Settings come from the Splat locator and may be null, which is why each check uses ?. and
    /// compares with true.
    /// </summary>
    private readonly IFrontLightnSettings fs;

    public DiagnosticControl()
    {
        InitializeComponent();
        fs = Locator.Current.GetService<IFrontLightnSettings>();
        // When diagnostic mode is off, or no settings service is registered, the control stays
        // hidden and its buttons get no handlers.
        if (fs?.IsDiagnosticMode == true)
        {
            IsVisible = true;
            btnBumpAllOrders.Click += BtnBumpAllOrders_Click;
            btnGetInfo.Click += BtnGetInfo_Click;
        }
        else
        {
            IsVisible = false;
            btnBumpAllOrders.Click -= BtnBumpAllOrders_Click;
            btnGetInfo.Click -= BtnGetInfo_Click;
        }
    }

    /// <summary>
    /// Each step takes the first child of the expected kind and returns silently if none exists.
    /// The chain is: a parent whose DataContext is IKvsLegoViewModel, its Grid, the OrdersControl
    /// in that grid, that control's Panel, and then the layouts inside the panel.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        //проверка на нужный DataContext
        if (Parent is not { DataContext: IKvsLegoViewModel } parent) //окно кухни
        {
            return;
        }
        //получаем сетку окна кухни
        if (parent.GetLogicalChildren().FirstOrDefault(item => item is Grid) is not Grid grid)
        {
            return;
        }
        //получаем обертку зоны
        if (grid.GetLogicalChildren().FirstOrDefault(item => item is OrdersControl) is not OrdersControl logical2 ||
            logical2 is not OrdersControl ordersControl)
        {
            return;
        }
        //получаем сетку зоны
        if (ordersControl.GetLogicalChildren().FirstOrDefault(item => item is Panel) is not Panel panel)
        {
            return;
        }
        //получаем списки контролов
        foreach (var logical3 in panel.GetLogicalChildren())
        {
            // The null checks keep the first layout of each kind ever found, across all instances,
            // so later loads never replace it.
            if (logical3 is Orders2x2Control o2X2 && orders2X2Control == null)
            {
                orders2X2Control = o2X2;
            }

            if (logical3 is Orders3x2Control o3X2 && orders3X2Control == null)
            {
                orders3X2Control = o3X2;
            }

            if (logical3 is Orders4x2Control o4X2 && orders4X2Control == null)
            {
                orders4X2Control = o4X2;
            }
        }
        if (orders2X2Control != null)
        {
            // Only direct OrderControl children of the layout's first Grid are collected, and an
            // empty result adds nothing.
            if (orders2X2Control.GetLogicalChildren().FirstOrDefault(item => item is Grid) is Grid grid2X2 &&
                grid2X2.GetLogicalChildren().OfType<OrderControl>().ToList() is { } orderControls &&
                orderControls.Any())
            {
                orders2X2List.AddRange(orderControls);
            }
        }
        if (orders3X2Control != null)
        {
            if (orders3X2Control.GetLogicalChildren().FirstOrDefault(item => item is Grid) is Grid grid3X2 &&
                grid3X2.GetLogicalChildren().OfType<OrderControl>().ToList() is { } orderControls &&
                orderControls.Any())
            {
                orders3X2List.AddRange(orderControls);
            }
        }
        if (orders4X2Control != null)
        {
            if (orders4X2Control.GetLogicalChildren().FirstOrDefault(item => item is Grid) is Grid grid4X2 &&
                grid4X2.GetLogicalChildren().OfType<OrderControl>().ToList() is { } orderControls &&
                orderControls.Any())
            {
                orders4X2List.AddRange(orderControls);
            }
        }
    }

    private void BtnGetInfo_Click(object sender, RoutedEventArgs e)
    {
        if (fs?.IsDiagnosticMode == true)
        {
            if (DataContext != null)
            {
                // Each converter applies only where the declared type is exactly the interface, as
                // a member or element type, because the default CanConvert of JsonConverter<T>
                // tests for type equality. The root object itself is serialized by its runtime
                // type.
                var options = new JsonSerializerOptions
                {
                    Converters =
                    {
                        new TypeMappingConverter<IOrderViewModel, OrderViewModelAutoTests>(),
                        new TypeMappingConverter<IZoneCLegoViewModel, ZoneCLegoViewModelAutoTests>()
                    },
                    WriteIndented = true,
                };
                // The label shows a fixed prefix, the runtime type name of the DataContext and its
                // JSON. Without a DataContext it shows the bare prefix.
                lbInfo.Content = "lbDiagnosticInfo " + DataContext.GetType().Name + " " +
                                 JsonSerializer.Serialize(DataContext, options);
            }
            else
            {
                lbInfo.Content = "lbDiagnosticInfo";
            }
        }
    }

    private void BtnBumpAllOrders_Click(object sender, RoutedEventArgs e)
    {
        if (fs?.IsDiagnosticMode == true)
        {
            if (DataContext != null)
            {
                // The bump is sent only when ZoneOrders and its Orders are both non-null. Any
                // other kind of DataContext is ignored.
                if (DataContext is IKvsLegoViewModel { ZoneOrders: not null, ZoneOrders.Orders: not null } viewModel)
                {
                    viewModel.ZoneOrders.SendBumpAction(false);
                }
            }
        }
    }

    //Класс конвертации обьектов в json
    private class TypeMappingConverter<TType, TImplementation> : JsonConverter<TType> where TImplementation : TType
    {
        public override TType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Reads the JSON as the concrete auto-test type and returns it through the interface
            // type.
            return (TType)(object)JsonSerializer.Deserialize<TImplementation>(ref reader, options);
        }

        public override void Write(Utf8JsonWriter writer, TType value, JsonSerializerOptions options)
        {
            // Order and zone view models are written as auto-test copies enriched from the UI.
            // Serializing as TImplementation instead of TType means this converter is not picked
            // again for the same value, which would otherwise recurse.
            if (value is IOrderViewModel iOrderViewModel)
            {
                var iOrderViewModelAutoTests = OrderViewModelAutoTests.Clone(iOrderViewModel);
                var orderControl = (OrderControl)null;
                // OnLoaded must already have set the layout fields, because their IsVisible is
                // read with no null check. Layouts are tried in the order 2x2, 3x2, 4x2; the first
                // visible one decides which cell list is searched, and the cell whose DataContext
                // equals this view model is taken.
                if (orders2X2Control.IsVisible)
                {
                    orderControl = orders2X2List.FirstOrDefault(item => ((OrderControl)item).DataContext.Equals(value));
                }
                else if (orders3X2Control.IsVisible)
                {
                    orderControl = orders3X2List.FirstOrDefault(item => ((OrderControl)item).DataContext.Equals(value));
                }
                else if (orders4X2Control.IsVisible)
                {
                    orderControl = orders4X2List.FirstOrDefault(item => ((OrderControl)item).DataContext.Equals(value));
                }
                if (orderControl is not null)
                {
                    // The UI-derived fields are filled in and written only when a bound cell was
                    // found.
                    SetAutoTestParams((IOrderViewModelAutoTests)iOrderViewModelAutoTests, orderControl);
                    JsonSerializer.Serialize(writer, (TImplementation)iOrderViewModelAutoTests, options);
                }
            }
            else if (value is IZoneCLegoViewModel iZoneCLegoViewModel)
            {
                var iZoneCLegoViewModelAutoTests = ZoneCLegoViewModelAutoTests.Clone(iZoneCLegoViewModel);
                var ordersCount = 0;
                if (orders2X2Control.IsVisible)
                {
                    // Counts distinct Ids of visible orders bound to the visible layout's cells,
                    // so an order spread over several cells counts once. For example, visible Ids
                    // 5, 5 and 7 plus one hidden cell give 2. With no visible layout the count
                    // stays 0.
                    ordersCount = orders2X2List
                        .Select(item => item.DataContext as IOrderViewModel)
                        .Where(item => item is not null && item.IsVisible)
                        .Select(item => item.Id)
                        .Distinct()
                        .Count();
                }
                else if (orders3X2Control.IsVisible)
                {
                    ordersCount = orders3X2List
                        .Select(item => item.DataContext as IOrderViewModel)
                        .Where(item => item is not null && item.IsVisible)
                        .Select(item => item.Id)
                        .Distinct()
                        .Count();
                }
                else if (orders4X2Control.IsVisible)
                {
                    ordersCount = orders4X2List
                        .Select(item => item.DataContext as IOrderViewModel)
                        .Where(item => item is not null && item.IsVisible)
                        .Select(item => item.Id)
                        .Distinct()
                        .Count();
                }
                iZoneCLegoViewModelAutoTests.OrdersCount = ordersCount;
                JsonSerializer.Serialize(writer, (TImplementation)iZoneCLegoViewModelAutoTests, options);
            }
            else
            {
                // Any other TType value is written as the implementation type without changes.
                JsonSerializer.Serialize(writer, (TImplementation)value, options);
            }
        }

        //расчетные параметры для json
        private void SetAutoTestParams(IOrderViewModelAutoTests modelAutoTests, OrderControl orderControl)
        {
            //проверка отображения картинки отмены
            if (orderControl.imgDel.IsVisible)
            {
                // CanceledImageShown ends up equal to imgDel.IsVisible, and it is assigned only
                // when the value differs.
                if (!modelAutoTests.CanceledImageShown)
                {
                    modelAutoTests.CanceledImageShown = true;
                }
            }
            else
            {
                if (modelAutoTests.CanceledImageShown)
                {
                    modelAutoTests.CanceledImageShown = false;
                }
            }
            //проверка цвета фона футера
            var footerBackground = orderControl.grFooter.Background.ToString();
            // Colours are compared as the brushes' ToString text, ignoring case, so text that
            // differs only in letter case leaves the stored value unchanged.
            if (!string.Equals(modelAutoTests.FooterBackgroundColor, footerBackground,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                modelAutoTests.FooterBackgroundColor = footerBackground;
            }
            //проверка цвета фона хэдера
            var headerBackground = orderControl.grHead.Background.ToString();
            if (!string.Equals(modelAutoTests.HeaderBackgroundColor, headerBackground,
                    StringComparison.CurrentCultureIgnoreCase))
            {
                modelAutoTests.HeaderBackgroundColor = headerBackground;
            }
            //номер ордера на зоне
            if (modelAutoTests.CurrentPosition == 0)
            {
                // A position is computed only when the copy has none (0). Row and column are made
                // 1-based. Row 1 gives the column. On row 2 the row number is raised by 1 for a
                // visible 3x2 or by 2 for a visible 4x2 before the column is added. So 2x2 row 2
                // column 1 gives 2+1 = 3, 3x2 gives 2+1+1 = 4, and 4x2 row 2 column 4 gives 2+2+4
                // = 8. Any other row uses row plus column.
                var row = orderControl.GetValue(Grid.RowProperty) + 1;
                var column = orderControl.GetValue(Grid.ColumnProperty) + 1;
                if (row == 1)
                {
                    modelAutoTests.CurrentPosition = column;
                }
                else
                {
                    var position = row;
                    if (row == 2)
                    {
                        // The 3x2 check comes first, so if both layouts were visible the 3x2
                        // offset is used.
                        if (orders3X2Control.IsVisible)
                        {
                            position++;
                        }
                        else if (orders4X2Control.IsVisible)
                        {
                            position += 2;
                        }
                    }
                    modelAutoTests.CurrentPosition = position + column;
                }
            }
            //определяем отображаемые контролы
            if (orderControl.IsVisible)
            {
                //отображается поле зала/столика 
                if (orderControl.tbFrom.IsVisible && !modelAutoTests.IsFromShown)
                {
                    // Visibility flags are refreshed only for a visible cell. For a hidden cell
                    // they keep the values copied from the view model. Each pair of checks makes
                    // the flag equal to its element's IsVisible.
                    modelAutoTests.IsFromShown = true;
                }
                if (!orderControl.tbFrom.IsVisible && modelAutoTests.IsFromShown)
                {
                    modelAutoTests.IsFromShown = false;
                }
                //номер заказа
                if (orderControl.tbNumber.IsVisible)
                {
                    // When the number field is visible, non-blank text is copied unless it matches
                    // the stored value ignoring case, and blank text clears the stored value. When
                    // the field is hidden, the stored value is also cleared.
                    if (!string.IsNullOrWhiteSpace(orderControl.tbNumber.Text) && !string.Equals(orderControl.tbNumber.Text,
                            modelAutoTests.NumberOrderValue, StringComparison.CurrentCultureIgnoreCase))
                    {
                        modelAutoTests.NumberOrderValue = orderControl.tbNumber.Text;
                    }
                    else if (string.IsNullOrWhiteSpace(orderControl.tbNumber.Text) && !string.IsNullOrWhiteSpace(modelAutoTests.NumberOrderValue))
                    {
                        modelAutoTests.NumberOrderValue = string.Empty;
                    }
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(modelAutoTests.NumberOrderValue))
                    {
                        modelAutoTests.NumberOrderValue = string.Empty;
                    }
                }
                //отображается поле линии готовки
                if (orderControl.tbLineValue.IsVisible && !modelAutoTests.IsLineShown)
                {
                    modelAutoTests.IsLineShown = true;
                }
                if (!orderControl.tbLineValue.IsVisible && modelAutoTests.IsLineShown)
                {
                    modelAutoTests.IsLineShown = false;
                }
                //отображается поле статуса
                if (orderControl.tbStatus.IsVisible && !modelAutoTests.IsStatusShown)
                {
                    modelAutoTests.IsStatusShown = true;
                }
                if (!orderControl.tbStatus.IsVisible && modelAutoTests.IsStatusShown)
                {
                    modelAutoTests.IsStatusShown = false;
                }
                //отображается поле статуса
                if (orderControl.tbStatus.IsVisible && !modelAutoTests.IsStatusShown)
                {
                    modelAutoTests.IsStatusShown = true;
                }
                if (!orderControl.tbStatus.IsVisible && modelAutoTests.IsStatusShown)
                {
                    modelAutoTests.IsStatusShown = false;
                }
                //отображается таймер
                if (orderControl.tbTime.IsVisible && !modelAutoTests.IsTimerShown)
                {
                    // As with the fields above, the timer flag follows tbTime, the order type flag
                    // follows tbType and the picture flag follows imgFooterType.
                    modelAutoTests.IsTimerShown = true;
                }
                if (!orderControl.tbTime.IsVisible && modelAutoTests.IsTimerShown)
                {
                    modelAutoTests.IsTimerShown = false;
                }
                //Типы обработки ордера
                if (orderControl.tbType.IsVisible && !modelAutoTests.IsOrderTypeShown)
                {
                    modelAutoTests.IsOrderTypeShown = true;
                }
                if (!orderControl.tbType.IsVisible && modelAutoTests.IsOrderTypeShown)
                {
                    modelAutoTests.IsOrderTypeShown = false;
                }
                //Тип доставки
                if (orderControl.imgFooterType.IsVisible && !modelAutoTests.IsPictureFromShown)
                {
                    modelAutoTests.IsPictureFromShown = true;
                }
                if (!orderControl.imgFooterType.IsVisible && modelAutoTests.IsPictureFromShown)
                {
                    modelAutoTests.IsPictureFromShown = false;
                }
            }
        }
    }
}
