/*
 * Shows a diagnostic panel only when the settings service registered with Splat reports diagnostic
 * mode; otherwise the control hides itself and has no active buttons. On load it walks the logical
 * tree from its parent, through the orders grid, the orders control and its panel, to find the
 * 2x2, 3x2 and 4x2 layout controls and the order tiles inside each, caching them in static fields.
 * Get Info serializes the data context to indented JSON through a nested converter that replaces
 * order and zone view models with test copies. The converter fills those copies from the tiles of
 * whichever layout is visible, reading the static caches. Bump All Orders asks the order zone to
 * bump every order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using FrontLightning.Common.Configs;
using KVS.ViewModels.Interfaces.Kvs;
using KVS.ViewModels.Interfaces.Kvs.Simple.Order;
using KVS.ViewModels.Kvs.Simple.Order.ForTests;
using KVS.ViewModels.Kvs.Zones.ForTests;
using KVS.Views.Controls.KVS.Simple.Order;
using KVS.Views.Controls.KVS.Simple.Orders;
using Splat;

namespace KVS.Views.Controls.KVS.Diagnostics
{
    public partial class DiagnosticControl : UserControl
    {
        public DiagnosticControl()
        {
            // Must run before the handlers are attached, because it assigns the button fields used
            // below.
            InitializeComponent();
            
            // Resolved once per instance; if no settings service is registered, fs stays null and
            // every later null-conditional check treats diagnostic mode as off.
            fs = Splat.Locator.Current.GetService<IFrontLightnSettings>();
            // The comparison with true is needed because fs?.IsDiagnosticMode is a nullable bool
            // when fs can be null.
            if (fs?.IsDiagnosticMode == true)
            {
                IsVisible = true;
                btnBumpAllOrders.Click += BtnBumpAllOrders_Click;
                btnGetInfo.Click += BtnGetInfo_Click;
            }
            else
            {
                IsVisible = false; 
                // Removing a delegate that was never added does nothing, so this branch only
                // leaves the control hidden with no active buttons.
                btnBumpAllOrders.Click -= BtnBumpAllOrders_Click;
                btnGetInfo.Click -= BtnGetInfo_Click;
            }
        }

        /// <summary>
        /// Runs once the control is in the tree, so Parent and the sibling controls already exist.
        /// Each lookup takes the first matching child and returns silently if the expected shape is
        /// not found, leaving the static caches as they were.
        /// </summary>
        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            
           var parent = this.Parent;
           // The panel only collects tiles when its parent is bound to a KVS view model; hosted
           // anywhere else, nothing is cached.
           if (parent == null || parent.DataContext is not IKvsViewModel)
           {
               return;
           }
           var grid = parent.GetLogicalChildren().FirstOrDefault(item => item is Grid);
           if (grid is not Grid parentOnrOrders)
           {
               return;
           }
           var orderControl = parentOnrOrders.GetLogicalChildren().FirstOrDefault(item => item is OrdersControl);
           if (orderControl is not OrdersControl ctrlOrders)
           {
               return;
           }
           var panel = ctrlOrders.GetLogicalChildren().FirstOrDefault(item => item is Panel);
           if (panel is not Panel pnlOrders)
           {
               return;
           }
           orders2X2Control = null;
           orders3X2Control = null;
           orders4X2Control = null;
           orders2X2List.Clear();
           orders3X2List.Clear();
           orders4X2List.Clear();
           foreach (var child in pnlOrders.GetLogicalChildren())
           {
               // A layout control is stored only while its static field is still null, so the
               // first instance found in this load wins.
               if (child is Orders2x2Control orders2X2 && orders2X2Control == null)
               {
                   orders2X2Control = orders2X2;
               }
               if (child is Orders3x2Control orders3X2 && orders3X2Control == null)
               {
                   orders3X2Control = orders3X2;
               }
               if (child is Orders4x2Control orders4X2 && orders4X2Control == null)
               {
                   orders4X2Control = orders4X2;
               }
           }
           
           if (orders2X2Control != null)
           {
               var grid2 = orders2X2Control.GetLogicalChildren().FirstOrDefault(item => item is Grid);
               if (grid2 is Grid parntGrid2)
               {
                   // Only direct logical children of the first Grid in each layout are taken as
                   // tiles; deeper tiles are not found.
                   var list = parntGrid2.GetLogicalChildren().OfType<Views.Controls.KVS.Simple.Order.OrderControl>().ToList();
                   if (list != null && list.Any())
                   {
                       // Appends to the static list shared with the converter, which later matches
                       // tiles by their DataContext.
                       orders2X2List.AddRange(list);
                   }
               }
           }
           if (orders3X2Control != null)
           {
               var grid3 = orders3X2Control.GetLogicalChildren().FirstOrDefault(item => item is Grid);
               if (grid3 is Grid parntGrid3)
               {
                   var list = parntGrid3.GetLogicalChildren().OfType<Views.Controls.KVS.Simple.Order.OrderControl>().ToList();    
                   if (list != null && list.Any())
                   {
                       orders3X2List.AddRange(list);
                   }
               }
           }
           if (orders4X2Control != null)
           {
               var grid4 = orders4X2Control.GetLogicalChildren().FirstOrDefault(item => item is Grid);
               if (grid4 is Grid parEntGrid4)
               {
                   var list = parEntGrid4.GetLogicalChildren().OfType<Views.Controls.KVS.Simple.Order.OrderControl>().ToList(); 
                   if (list != null && list.Any())
                   {
                       orders4X2List.AddRange(list);
                   }
               }
           }
        }

        /// <summary>
        /// Writes a fixed prefix; when there is a data context, it also writes the runtime type
        /// name and the JSON, for example "lbDiagnosticInfo MainVm {...}" for a context of type
        /// MainVm.
        /// </summary>
        private void BtnGetInfo_Click(object sender, RoutedEventArgs e)
        {
            if (fs?.IsDiagnosticMode == true)
            {
                if (this.DataContext is null)
                {
                    lbInfo.Text = "lbDiagnosticInfo";
                }
                else
                {
                    // Converters are chosen by declared type, so every property typed
                    // IOrderViewModel or IZoneCViewModel anywhere in the serialized graph passes
                    // through TypeMappingConverter.Write.
                    var options = new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        Converters = { 
                            new TypeMappingConverter<IOrderViewModel, OrderViewModelAutoTests>(), 
                            new TypeMappingConverter<IZoneCViewModel, ZoneCViewModelAutoTests>() 
                        }
                    };
                    lbInfo.Text = "lbDiagnosticInfo " + this.DataContext.GetType().Name + " " + JsonSerializer.Serialize(this.DataContext, options);    
                }
            }
        }

        /// <summary>
        /// Acts only in diagnostic mode, with an IKvsViewModel context whose ZoneOrders and its
        /// Orders are both non-null; any other state makes the click do nothing.
        /// </summary>
        private void BtnBumpAllOrders_Click(object sender, RoutedEventArgs e)
        {
            if (fs?.IsDiagnosticMode == true && this.DataContext is not null)
            {
                if (this.DataContext is IKvsViewModel vm)
                {
                    if (vm.ZoneOrders != null && vm.ZoneOrders.Orders != null)
                    {
                        vm.ZoneOrders.SendBumpAction(false);
                    }
                }
            }
        }
        
        /// <summary>
        /// These are static so the nested converter, which holds no reference to a control
        /// instance, can reach the tiles collected by OnLoaded; all instances of this control share
        /// them.
        /// </summary>
        private static readonly List<Views.Controls.KVS.Simple.Order.OrderControl> orders2X2List = new();
        private static readonly List<Views.Controls.KVS.Simple.Order.OrderControl> orders3X2List = new();
        private static readonly List<Views.Controls.KVS.Simple.Order.OrderControl> orders4X2List = new();
        /// <summary>
        /// The converter checks these in the order 2x2, 3x2, 4x2 and uses the first visible one, so
        /// a tile is only looked up in that layout's list.
        /// </summary>
        private static Orders2x2Control? orders2X2Control;
        private static Orders3x2Control? orders3X2Control;
        private static Orders4x2Control? orders4X2Control;
        /// <summary>
        /// Null when no settings service is registered, which every handler treats as diagnostic
        /// mode off.
        /// </summary>
        private readonly IFrontLightnSettings fs;
        
        /// <summary>
        /// Registered for an interface type TType; writes each value as the concrete
        /// TImplementation, after copying what the matching tile displays onto it.
        /// </summary>
        private class TypeMappingConverter<TType, TImplementation> : JsonConverter<TType> where TImplementation : TType
        {
            public override TType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // Deserializing as TImplementation rather than TType means this converter, which
                // only matches TType exactly, is not selected again for the same value.
                return JsonSerializer.Deserialize<TImplementation>(ref reader, options)!;
            }

            public override void Write(Utf8JsonWriter writer, TType value, JsonSerializerOptions options)
            {
                // For an order, a test copy is made and the matching tile is the one in the
                // visible layout whose DataContext equals this view model.
                if (value is IOrderViewModel mOrder)
                {
                    var modelOrderAutoTests = OrderViewModelAutoTests.Clone(mOrder);
                    
                    OrderControl? findControl = null;
                    if (orders2X2Control?.IsVisible == true)
                    {
                        findControl = orders2X2List.FirstOrDefault(item => item.DataContext.Equals(value));
                    }
                    else if (orders3X2Control?.IsVisible == true)
                    {
                        findControl = orders3X2List.FirstOrDefault(item => item.DataContext.Equals(value));
                    }
                    else if (orders4X2Control?.IsVisible == true)
                    {
                        findControl = orders4X2List.FirstOrDefault(item => item.DataContext.Equals(value));
                    }

                    // An order is written only when a tile bound to it was found, and only after
                    // its copy has been filled from that tile.
                    if (findControl != null)
                    {
                        SetAutoTestParams(modelOrderAutoTests, findControl);
                        // Serializing as the concrete TImplementation uses that type's own
                        // contract, so this converter is not re-entered for the top-level value.
                        JsonSerializer.Serialize<TImplementation>(writer, (TImplementation)modelOrderAutoTests, options);
                    }
                }
                else if (value is IZoneCViewModel)
                {
                    // For the zone, OrdersCount becomes the number of distinct Ids among visible
                    // order view models bound to tiles of the visible layout. For example, tiles
                    // bound to visible orders 7, 7 and 9 plus one hidden order give 2.
                    var modelOrdersAutoTests = ZoneCViewModelAutoTests.Clone(value as IZoneCViewModel);
                    
                    int ordersCount = 0;
                    // Here IsVisible on each item is the view model's own flag, not the tile
                    // control's visibility.
                    if (orders2X2Control?.IsVisible == true)
                    {
                        ordersCount = orders2X2List
                            .Select(item => item.DataContext as IOrderViewModel)
                            .Where(item => item != null && item.IsVisible)
                            .Select(item => item.Id).Distinct().Count();
                    }
                    else if (orders3X2Control?.IsVisible == true)
                    {
                        ordersCount = orders3X2List
                            .Select(item => item.DataContext as IOrderViewModel)
                            .Where(item => item != null && item.IsVisible)
                            .Select(item => item.Id).Distinct().Count();
                    }
                    else if (orders4X2Control?.IsVisible == true)
                    {
                        ordersCount = orders4X2List
                            .Select(item =>  item.DataContext as IOrderViewModel)
                            .Where(item => item != null && item.IsVisible)
                            .Select(item => item.Id).Distinct().Count();
                    }
                    
                    // When no layout is visible, the count stays 0.
                    modelOrdersAutoTests.OrdersCount = ordersCount;
                    
                    JsonSerializer.Serialize<TImplementation>(writer, (TImplementation)modelOrdersAutoTests, options);
                }
                else
                {
                    // Any other value is cast straight to TImplementation, so at runtime it must
                    // already be an instance of that type.
                    JsonSerializer.Serialize<TImplementation>(writer, (TImplementation)value, options);
                }
            }

            /// <summary>
            /// Copies what the tile actually shows onto the test copy. Each field is compared first
            /// and assigned only when it differs.
            /// </summary>
            private void SetAutoTestParams(IOrderViewModelAutoTests modelAutoTests, OrderControl orderControl)
            {
                // The cancel image flag follows the visibility of imgDel on the tile.
                if (orderControl.imgDel.IsVisible)
                {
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

                // Both header and footer grids must have a Background; the brush's text form is
                // stored, and the case-insensitive comparison keeps a casing difference from
                // counting as a change.
                string strColor = orderControl.grFooter.Background!.ToString();
                if (!string.Equals(modelAutoTests.FooterBackgroundColor, strColor, StringComparison.CurrentCultureIgnoreCase))
                {
                    modelAutoTests.FooterBackgroundColor = strColor;
                }

                strColor = orderControl.grHead.Background!.ToString();
                if (!string.Equals(modelAutoTests.HeaderBackgroundColor, strColor, StringComparison.CurrentCultureIgnoreCase))
                {
                    modelAutoTests.HeaderBackgroundColor = strColor;
                }

                // Position is computed only when the copy still has 0, so a position already set
                // by the clone is kept.
                if (modelAutoTests.CurrentPosition == 0)
                {
                    // Grid row and column are zero-based; both are made one-based before the
                    // position is derived.
                    int row = orderControl.GetValue(Grid.RowProperty);
                    row++;
                    int col = orderControl.GetValue(Grid.ColumnProperty);
                    col++;

                    // Tiles in the first row are numbered by column alone, from 1 upward.
                    if (row == 1)
                    {
                        modelAutoTests.CurrentPosition = col;
                    }
                    else
                    {
                        int calcRow = row;
                        // For the second row, calcRow becomes the first row's width: 2 in 2x2, 3
                        // in 3x2, 4 in 4x2. For example, 3x2 at Grid.Row 1, Grid.Column 2 gives
                        // row 2, col 3 and calcRow 3, so the position is 6.
                        if (row == 2)
                        {
                            if (orders3X2Control?.IsVisible == true)
                            {
                                calcRow++;
                            }
                            else if (orders4X2Control?.IsVisible == true)
                            {
                                calcRow = calcRow+2;
                            }
                        }
                        
                        // In 2x2, Grid.Row 1, Grid.Column 0 gives 2 + 1 = 3, which continues the
                        // numbering after the two first-row tiles.
                        modelAutoTests.CurrentPosition = (calcRow) + col ;
                    }
                }

                // The shown-field flags and the number are refreshed only for a visible tile; a
                // hidden tile leaves the cloned values unchanged.
                if (orderControl.IsVisible)
                {
                    // Each pair of checks makes the flag equal to the child's IsVisible while
                    // writing only on change.
                    if (orderControl.tbFrom.IsVisible && !modelAutoTests.IsFromShown)
                    {
                        modelAutoTests.IsFromShown = true;
                    }

                    if (!orderControl.tbFrom.IsVisible && modelAutoTests.IsFromShown)
                    {
                        modelAutoTests.IsFromShown = false;
                    }

                    // A visible, non-blank number text is copied unless it matches ignoring case.
                    // A blank or hidden number clears the stored value to empty.
                    if (orderControl.tbNumber.IsVisible)
                    {
                        if (!string.IsNullOrWhiteSpace(orderControl.tbNumber.Text) && !string.Equals(orderControl.tbNumber.Text, modelAutoTests.NumberOrderValue, StringComparison.CurrentCultureIgnoreCase))
                        {
                            modelAutoTests.NumberOrderValue = orderControl.tbNumber.Text;
                        }
                        else if (string.IsNullOrWhiteSpace(orderControl.tbNumber.Text) && !string.IsNullOrWhiteSpace(modelAutoTests.NumberOrderValue))
                        {
                            modelAutoTests.NumberOrderValue = string.Empty;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(modelAutoTests.NumberOrderValue))
                    {
                        modelAutoTests.NumberOrderValue = string.Empty;
                    }

                    if (orderControl.tbLineValue.IsVisible && !modelAutoTests.IsLineShown)
                    {
                        modelAutoTests.IsLineShown = true;
                    }

                    if (!orderControl.tbLineValue.IsVisible && modelAutoTests.IsLineShown)
                    {
                        modelAutoTests.IsLineShown = false;
                    }

                    if (orderControl.tbStatus.IsVisible && !modelAutoTests.IsStatusShown)
                    {
                        modelAutoTests.IsStatusShown = true;
                    }

                    if (!orderControl.tbStatus.IsVisible && modelAutoTests.IsStatusShown)
                    {
                        modelAutoTests.IsStatusShown = false;
                    }
                    
                    if (orderControl.tbStatus.IsVisible && !modelAutoTests.IsStatusShown)
                    {
                        modelAutoTests.IsStatusShown = true;
                    }

                    if (!orderControl.tbStatus.IsVisible && modelAutoTests.IsStatusShown)
                    {
                        modelAutoTests.IsStatusShown = false;
                    }
                    
                    if (orderControl.tbTime.IsVisible && !modelAutoTests.IsTimerShown)
                    {
                        modelAutoTests.IsTimerShown = true;
                    }

                    if (!orderControl.tbTime.IsVisible && modelAutoTests.IsTimerShown)
                    {
                        modelAutoTests.IsTimerShown = false;
                    }
                    
                    if (orderControl.tbType.IsVisible && !modelAutoTests.IsOrderTypeShown)
                    {
                        modelAutoTests.IsOrderTypeShown = true;
                    }

                    if (!orderControl.tbType.IsVisible && modelAutoTests.IsOrderTypeShown)
                    {
                        modelAutoTests.IsOrderTypeShown = false;
                    }
                    
                    // The footer type image drives IsPictureFromShown.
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
}
