/*
 * Renders one order tile and keeps it in step with its IOrderViewModel: activation subscribes to
 * the view model's IsVisible, Timer, Update and ModifiersBackground values, and every handler runs
 * on the UI thread. An Update runs UpdateState, which calls the Set* methods in a fixed order to
 * apply borders, colours, joined-tile margins, modifier items, texts, images and arrows. It then
 * posts Resize, which splits the available height into equal row blocks for the header, footer,
 * modifier rows and the end panel. Resize also runs after every render. Most setters compare
 * against the current control value or a cached old* field first, so repeated updates create no
 * new brushes and cause no extra layout passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using FrontLightning.Common.Cache;
using FrontLightning.Common.Helpers;
using FrontLightning.Common.ViewModels.Interfaces;
using KVS.ViewModels.Interfaces.Kvs;
using KVS.ViewModels.Interfaces.Kvs.Simple;
using KVS.ViewModels.Interfaces.Kvs.Simple.Order;
using ReactiveUI;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Splat;

namespace KVS.Views.Controls.KVS.Simple.Order
{
    public partial class OrderControl : ReactiveUserControl<IOrderViewModel>
    {
        /// <summary>
        /// Marks this tile as the first one on the last row of the grid; SetDelCell uses it to
        /// choose which cancel overlay to show, and Resize uses it for the overlay padding.
        /// </summary>
        public bool IsFirstBlockOnLastRow { get; set; }
        /// <summary>
        /// Resolved lazily from the Splat locator on first use and shared by all tiles; it may stay
        /// null, so callers use ?.
        /// </summary>
        protected static IImagesStorage ImagesStorage => imagesStorage ?? (imagesStorage = Locator.Current.GetService<IImagesStorage>());

        /// <summary>
        /// Body font size from SetFontSize; Resize passes it to every ModificatorControl.
        /// </summary>
        private double fontSize;
        /// <summary>
        /// Column count of the parent Grid, read once on the first IsVisible emission and then
        /// passed to PaddingHelper.
        /// </summary>
        private int columnsCount;
        /// <summary>
        /// The four margin strings are both applied to grMain and stored in oldMainMargin, so
        /// SetFusionCells can skip reapplying the same layout.
        /// </summary>
        private const string leftDefaultMargin = "6,0,0,0";
        private const string rightDefaultMargin = "0,0,6,0";
        private const string defaultMargin = "0,0,0,0";
        private const string leftRightDefaultMargin = "6,0,6,0";
        /// <summary>
        /// Height, in pixels, that Resize removes from the end panel for each visible header
        /// modifier.
        /// </summary>
        private int marginGroup = 2;
        /// <summary>
        /// Extra controls tied to this tile. They all get the tap handler once; in a cancelled
        /// multi-part order, at most one of them is shown and sized over the tile.
        /// </summary>
        public List<Control> ControlRefs = new List<Control>();

        /// <summary>
        /// The old* fields hold the last value applied to a control, so an unchanged view model
        /// value skips parsing and brush creation.
        /// </summary>
        private string oldMainMargin = string.Empty;

        private string oldImageType = string.Empty;

        private string oldFooterImageType = string.Empty;

        /// <summary>
        /// Null means "unknown"; SetColorHeaderAndFooter clears it after painting purple, which
        /// forces the gray brush to be reapplied later.
        /// </summary>
        private Color? oldHeaderColor = Colors.Gray;

        private Color? oldFooterColor = Colors.Gray;

        private string oldOrderTypeColor = BackgroundColors.WhiteColor;

        private string oldOrderTypeBackgroundColor = string.Empty;

        private string oldModifiersBackground = BackgroundColors.WhiteColor;

        private string oldFromBackground = string.Empty;

        private string oldFromTextColor = BackgroundColors.WhiteColor;

        /// <summary>
        /// Rows reserved besides the modifier rows: header, footer and the base row of the end
        /// panel.
        /// </summary>
        private int countBlock = 3;

        private static IImagesStorage imagesStorage;

        /// <summary>
        /// Guards SetTapped so that reactivation never subscribes the ControlRefs handlers twice.
        /// </summary>
        private bool isTapped;

        private static ILog logger;

        /// <summary>
        /// Number of modifier rows the tile is sized for, set through SetNumberOfModifiers.
        /// </summary>
        private int rowsCount;

        /// <summary>
        /// Resolved lazily like ImagesStorage; may be null, so every log call uses ?.
        /// </summary>
        protected static ILog Logger => logger ?? (logger = Locator.Current.GetService<ILog>());

        /// <summary>
        /// The tile's own Tapped handler is attached once here; the ControlRefs handlers are
        /// attached on first activation, so only controls already in the list at that point get it.
        /// </summary>
        public OrderControl()
        {
            DataContext = null;
            InitializeComponent(loadXaml: true);
            Tapped += OrderControl_Tapped;

            this.WhenActivated(disposable =>
            {
                SetTapped();

                // Hides or shows the whole tile. On hide, the ControlRefs overlays are also
                // hidden, since they are not children of grMain.
                this.WhenAnyValue(x => x.ViewModel.IsVisible)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(e =>
                    {
                        // The cast assumes the tile sits directly in a Grid and throws otherwise;
                        // the count is cached, so later column changes are not seen.
                        if (columnsCount == 0)
                        {
                            columnsCount = ((Grid)Parent).ColumnDefinitions.Count;
                        }

                        if (!e)
                        {
                            ShortClearDisplay();
                        }

                        if (grMain.IsVisible != e)
                        {
                            grMain.IsVisible = e;
                        }
                    })
                    .DisposeWith(disposable);

                // Each tick updates the elapsed time and recomputes the footer colour, so the
                // overdue thresholds take effect without a full Update.
                this.WhenAnyValue(x => x.ViewModel.Timer)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(e =>
                     {
                         tbTime.Text = Convert.ToString(e);
                         SetColorHeaderAndFooter();
                     })
                    .DisposeWith(disposable);

                // UpdateState changes content synchronously. Resize is posted so it runs after
                // layout has measured the new content and the bounds it reads are current.
                this.WhenAnyValue(x => x.ViewModel.Update)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ =>
                    {
                        UpdateState();

                        Dispatcher.UIThread.Post(() =>
                        {
                            Resize();
                        });
                    })
                    .DisposeWith(disposable);

                // A blank value resets both the modifier area and the white strip between joined
                // tiles to white. A value that cannot be parsed is cached but not applied, so the
                // previous background stays.
                this.WhenAnyValue(x => x.ViewModel.ModifiersBackground)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(e =>
                    {
                        if (string.IsNullOrWhiteSpace(e))
                        {
                            if (!string.Equals(oldModifiersBackground, BackgroundColors.WhiteColor,
                                StringComparison.CurrentCultureIgnoreCase))
                            {
                                oldModifiersBackground = BackgroundColors.WhiteColor;

                                if (!string.Equals(pnlModificators.Background?.ToString(), oldModifiersBackground,
                                    StringComparison.CurrentCultureIgnoreCase))
                                {
                                    pnlModificators.Background = new SolidColorBrush(Color.Parse(oldModifiersBackground), 1);
                                    pnlMultiOrdersWhitePlace.Background = new SolidColorBrush(Color.Parse(oldModifiersBackground), 1);
                                }
                            }
                        }

                        if (string.Equals(oldModifiersBackground, e, StringComparison.CurrentCultureIgnoreCase))
                        {
                            return;
                        }

                        oldModifiersBackground = e;

                        if (!Color.TryParse(oldModifiersBackground, out Color color))
                        {
                            return;
                        }

                        if (!string.Equals(pnlModificators.Background?.ToString(), oldModifiersBackground,
                            StringComparison.CurrentCultureIgnoreCase))
                        {
                            pnlModificators.Background = new SolidColorBrush(color, 1);
                            // The strip between joined tiles always follows the modifier
                            // background, so the join looks seamless.
                            pnlMultiOrdersWhitePlace.Background = new SolidColorBrush(Color.Parse(oldModifiersBackground), 1);
                        }
                    }).DisposeWith(disposable);
            });
        }

        /// <summary>
        /// Resize is posted rather than run inline so that sizes change after this render pass. Any
        /// size it changes triggers another render and another post; the != guards in Resize stop
        /// this loop once the values settle.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            base.Render(context);

            Dispatcher.UIThread.Post(() =>
            {
                Resize(true);
            });
        }

        /// <summary>
        /// Row height: for example, with rowsCount 7 there are 10 blocks; a 520 px panel minus 12
        /// px of spMain margin and 10 px of border leaves 498, so each block is floor(49.8) = 49
        /// px.
        /// </summary>
        private void Resize(bool isRender = false)
        {
            if (DataContext is not IOrderViewModel viewModel)
            {
                return;
            }

            int countGridsRow = countBlock + rowsCount;
            double height = pnlMain.Bounds.Height - spMain.Margin.Top - spMain.Margin.Bottom - brMain.BorderThickness.Top - brMain.BorderThickness.Bottom;
            double hBlock = Math.Floor(height / countGridsRow);

            // Before the first layout the height is zero or negative, and the row sizes cannot be
            // computed yet; only the line arrows are adjusted.
            if (height <= 0)
            {
                SetWidthLine();
                return;
            }

            // Sizes the cancel overlays. A single-part order covers the first row plus every
            // visible modifier, e.g. 4 modifiers at 49 px gives 245. A split order covers every
            // block except the header and footer.
            if (viewModel.IsDeleted)
            {
                double hModificatorControls = 0;

                if (viewModel.NumberOfParts == 1)
                {
                    hModificatorControls = hBlock + hBlock * viewModel.Modifiers.Where(e => e.IsVisible).Count();
                }
                else
                {
                    hModificatorControls = hBlock * (countGridsRow - 2);
                }

                if (imgDel.Height != hModificatorControls)
                {
                    imgDel.Height = hModificatorControls;
                }

                // The ControlRefs overlays always span the full body height and start one block
                // down, below the header.
                hModificatorControls = hBlock * (countGridsRow - 2);

                foreach (Control control in ControlRefs)
                {
                    if (control.Height != hModificatorControls)
                    {
                        control.Height = hModificatorControls;
                    }

                    double top = hBlock + brMain.BorderThickness.Top + Margin.Top;
                    int left = 12;
                    // PaddingHelper takes the tile's grid column, column count and part position.
                    // The left inset is 12 except for a later part that starts the last row.
                    int right = PaddingHelper.GetPaddingRight(GetValue(Grid.ColumnProperty), columnsCount, viewModel.NumberOfParts, viewModel.CurrentPart, IsFirstBlockOnLastRow);

                    if (viewModel.NumberOfParts > 1 && viewModel.CurrentPart > 1 && IsFirstBlockOnLastRow)
                    {
                        left = 0;
                    }

                    // Assigning an equal Margin would still trigger layout, so unchanged margins
                    // are skipped.
                    if (control.Margin.Top == top && control.Margin.Left == left && control.Margin.Right == right)
                    {
                        continue;
                    }

                    control.Margin = new Thickness(left, top, right, 0);
                }
            }

            if (grHead.Height != hBlock)
            {
                grHead.Height = hBlock;
            }

            if (grFooter.Height != hBlock)
            {
                grFooter.Height = hBlock;
            }

            // The item containers are ContentPresenters, so the ModificatorControl is reached
            // through Child. Empty entries and other children are skipped.
            foreach (ILogical item in lsbPositions.GetLogicalChildren())
            {
                if (item == default)
                {
                    continue;
                }

                ContentPresenter itemPresenter = item as ContentPresenter;

                if (itemPresenter?.Child is ModificatorControl modificator)
                {
                    modificator.SetFontSize(fontSize);
                    modificator.SetHeight(hBlock);
                }
            }

            pnlContinueToRight.MaxHeight = hBlock;

            // Normally the end panel is one block tall. A split or full tile pads it to fill the
            // unused modifier rows: with rowsCount 7 and 4 visible modifiers, it gets 3 blocks
            // plus 1, i.e. 196 px at 49 px.
            double hEnd = hBlock;

            if (viewModel.NumberOfParts > 1 || viewModel.IsFull)
            {
                int countModifiers = rowsCount - viewModel.Modifiers.Count(e => e.IsVisible);

                // Clamped to zero when more modifiers are visible than rowsCount, so the end panel
                // never drops below one block.
                if (countModifiers < 0)
                {
                    countModifiers = 0;
                }

                hEnd = countModifiers * hBlock + hBlock;
            }

            int marginPanel = marginGroup;

            hEnd -= marginPanel * viewModel.Modifiers?.Where(e => e.IsVisible).Count(e => e.IsHeader) ?? 0; //вычитает размер отступов у скрытых/открытых групп

            if (pnlEnd.Height != hEnd)
            {
                pnlEnd.Height = hEnd;
            }

            // The black loading cover is removed only after a render-driven Resize, so the tile is
            // not revealed before it has real bounds.
            if (pnlLoading.IsVisible && isRender)
            {
                pnlLoading.IsVisible = false;
            }

            SetWidthLine();
        }

        /// <summary>
        /// The tap only counts when the tile is shown and the main window's view model reports
        /// touch input enabled for ZoneC; then the order's Action is invoked. Any other window
        /// setup leaves touch disabled.
        /// </summary>
        private void OrderControl_Tapped(object sender, TappedEventArgs e)
        {
            Logger?.Info($"[{nameof(OrderControl_Tapped)}] Get tappend event grMain.IsVisible = {grMain.IsVisible}");

            if (!grMain.IsVisible)
            {
                return;
            }

            bool touchScreenEnabled = false;

            if (Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                && desktop.MainWindow != null
                && desktop.MainWindow.DataContext is IKvsViewModel viewModel)
                {
                    touchScreenEnabled = viewModel.ZoneC.TouchScreenEnabled;
                }

            Logger?.Info($"[{nameof(OrderControl_Tapped)}] touchScreenEnabled {touchScreenEnabled}");

            if (touchScreenEnabled && DataContext is IOrderViewModel viewModelOrder)
            {
                Logger?.Info($"[{nameof(OrderControl_Tapped)}] Tappend event for order {viewModelOrder.Id}");
                viewModelOrder.Action();
            }
        }

        /// <summary>
        /// Attaches the same handler to every control in ControlRefs, so a tap on a cancel overlay
        /// behaves like a tap on the tile.
        /// </summary>
        private void SetTapped()
        {
            if (isTapped)
            {
                return;
            }

            isTapped = true;
            //установим подписку на событие тапа для сведений о заказе на нужные дочерние контролы
            foreach (Control controlRef in ControlRefs)
            {
                controlRef.Tapped += OrderControl_Tapped;
            }
        }

        /// <summary>
        /// Order matters: colours and the joined-tile margins are applied before SetSelected reads
        /// the same part flags. SetModifiers swaps the items before Resize is posted. SetVisible
        /// runs after all content is set, so a tile appears with its final content.
        /// </summary>
        private void UpdateState()
        {
            SetDelCell();
            SetColorHeaderAndFooter();
            SetFusionCells();
            SetSelected();
            SetModifiers();
            SetTexts();
            SetImages();
            SetVisible();
            SetArrowsMFY();
        }

        private void SetVisible()
        {
            if (!(DataContext is IOrderViewModel viewModel))
            {
                return;
            }

            if (grMain.IsVisible != viewModel.IsVisible)
            {
                grMain.IsVisible = viewModel.IsVisible;
            }
        }

        /// <summary>
        /// In a cancelled order, only the first part, or the first block on the last row, carries
        /// an overlay. Elsewhere, and when there is no view model, all overlays are hidden.
        /// </summary>
        private void SetDelCell()
        {
            if (DataContext is IOrderViewModel viewModel)
            {
                if (viewModel.IsVisible && viewModel.IsDeleted && (IsFirstBlockOnLastRow || viewModel.CurrentPart == 1))
                {
                    // Holds how many parts follow this one; it is only set for a multi-part tile
                    // that is first on its row, e.g. part 2 of 3 gives 1.
                    int? countSearch = null;

                    if (IsFirstBlockOnLastRow && viewModel.NumberOfParts != 1)
                    {
                        countSearch = viewModel.NumberOfParts - viewModel.CurrentPart;
                    }

                    // && binds before ||, so the last test is "first part with no ControlRefs".
                    // The whole condition picks the tile's own cancel image for a single-part
                    // order, for the final part on the last row (countSearch 0), or when no
                    // overlays exist.
                    if (viewModel.NumberOfParts == 1 || countSearch is 0 || viewModel.CurrentPart == 1 && ControlRefs.Count() == 0)
                    {
                        if (!imgDel.IsVisible)
                        {
                            imgDel.IsVisible = true;
                        }

                        foreach (Control control in ControlRefs)
                        {
                            if (control.IsVisible)
                            {
                                control.IsVisible = false;
                            }
                        }

                        return;
                    }
                    else
                    {
                        if (imgDel.IsVisible)
                        {
                            imgDel.IsVisible = false;
                        }

                        // Exactly one overlay is shown: the (i-1)th. For example, part 2 of 3 on
                        // the last row gives i = 1 and shows ControlRefs[0]. Part 1 of 3 gives i =
                        // 2 and shows ControlRefs[1]. i is clamped to the list size.
                        int i = countSearch is not null ? ((int)countSearch) : viewModel.NumberOfParts - 1;

                        if (i > ControlRefs.Count)
                        {
                            i = ControlRefs.Count;
                        }

                        for (int j = 0; j < ControlRefs.Count; j++)
                        {
                            if (j == i - 1)
                            {
                                if (!ControlRefs[j].IsVisible)
                                {
                                    ControlRefs[j].IsVisible = true;
                                }
                            }
                            else if (ControlRefs[j].IsVisible)
                            {
                                ControlRefs[j].IsVisible = false;
                            }
                        }
                    }
                }
                else
                {
                    if (imgDel.IsVisible)
                    {
                        imgDel.IsVisible = false;
                    }

                    foreach (Control control in ControlRefs)
                    {
                        if (control.IsVisible)
                        {
                            control.IsVisible = false;
                        }
                    }
                }
            }
            else
            {
                if (imgDel.IsVisible)
                {
                    imgDel.IsVisible = false;
                }

                foreach (Control control in ControlRefs)
                {
                    if (control.IsVisible)
                    {
                        control.IsVisible = false;
                    }
                }
            }
        }

        /// <summary>
        /// The tile's texts are spread across the parts of a split order: the first block shows
        /// line and status, the centre block shows type and source, and the last block shows number
        /// and time. A single-part order is expected to be all three.
        /// </summary>
        private void SetTexts()
        {
            if (DataContext is not IOrderViewModel viewModel)
            {
                return;
            }

            if (tbType.Text != viewModel.OrderType)
            {
                tbType.Text = viewModel.OrderType;
            }

            if (tbFrom.Text != viewModel.From)
            {
                tbFrom.Text = viewModel.From;
            }

            // With a cash number, for example "2" and order "15", the header shows "2-15";
            // otherwise it shows the number alone.
            string number = string.IsNullOrEmpty(viewModel.CashNumber) ? viewModel.Number : string.Format("{0}-{1}", viewModel.CashNumber, viewModel.Number);

            if (tbNumber.Text != number)
            {
                tbNumber.Text = number;
            }

            if (tbStatus.Text != viewModel.Status)
            {
                tbStatus.Text = viewModel.Status;
            }

            if (tbLineValue.Text != viewModel.Line)
            {
                tbLineValue.Text = viewModel.Line;
            }

            if (viewModel.IsFirstBlockInOrder)
            {
                if (!tbLineValue.IsVisible)
                {
                    tbLineValue.IsVisible = true;
                }

                if (!tbStatus.IsVisible)
                {
                    tbStatus.IsVisible = true;
                }
            }
            else
            {
                if (tbLineValue.IsVisible)
                {
                    tbLineValue.IsVisible = false;
                }

                if (tbStatus.IsVisible)
                {
                    tbStatus.IsVisible = false;
                }
            }

            if (viewModel.IsCenterBlockInOrder)
            {
                if (!tbType.IsVisible)
                {
                    tbType.IsVisible = true;
                }

                // When ShowOnlyPictureFrom is set, the source text is hidden and only the footer
                // image stays.
                if (!tbFrom.IsVisible && !viewModel.ShowOnlyPictureFrom)
                {
                    tbFrom.IsVisible = true;
                }
                else if (tbFrom.IsVisible && viewModel.ShowOnlyPictureFrom)
                {
                    tbFrom.IsVisible = false;
                }
            }
            else
            {
                if (tbType.IsVisible)
                {
                    tbType.IsVisible = false;
                }

                if (tbFrom.IsVisible)
                {
                    tbFrom.IsVisible = false;
                }
            }

            // Both branches end with the time shown exactly when TimerShown is true; the number is
            // always shown on the last block.
            if (viewModel.IsLastBlockInOrder)
            {
                if (!tbTime.IsVisible)
                {
                    if (viewModel.TimerShown != tbTime.IsVisible)
                    {
                        tbTime.IsVisible = viewModel.TimerShown;
                    }
                }
                else if (viewModel.TimerShown != tbTime.IsVisible)
                {
                    tbTime.IsVisible = viewModel.TimerShown;
                }

                if (!tbNumber.IsVisible)
                {
                    tbNumber.IsVisible = true;
                }
            }
            else
            {
                if (tbTime.IsVisible)
                {
                    tbTime.IsVisible = false;
                }

                if (tbNumber.IsVisible)
                {
                    tbNumber.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Type images appear only on the centre block. The cached key avoids another storage
        /// lookup for an unchanged key. A blank key hides the image but keeps the cache, so the
        /// same key later reshows the old Source without a lookup.
        /// </summary>
        private void SetImages()
        {
            if (!(DataContext is IOrderViewModel viewModel))
            {
                return;
            }

            if (!string.IsNullOrEmpty(viewModel.ImageType) && viewModel.IsCenterBlockInOrder)
            {
                if (viewModel.ImageType != oldImageType)
                {
                    oldImageType = viewModel.ImageType;
                    imgType.Source = ImagesStorage?.Get(viewModel.ImageType);
                }

                if (!imgType.IsVisible)
                {
                    imgType.IsVisible = true;
                }
            }
            else
            {
                if (imgType.IsVisible)
                {
                    imgType.IsVisible = false;
                }
            }

            if (!string.IsNullOrEmpty(viewModel.FooterImageType) && viewModel.IsCenterBlockInOrder)
            {
                if (viewModel.FooterImageType != oldFooterImageType)
                {
                    oldFooterImageType = viewModel.FooterImageType;
                    imgFooterType.Source = ImagesStorage?.Get(viewModel.FooterImageType);
                }

                if (!imgFooterType.IsVisible)
                {
                    imgFooterType.IsVisible = true;
                }
            }
            else
            {
                if (imgFooterType.IsVisible)
                {
                    imgFooterType.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Margins for joined tiles: the first part keeps only its left gap, the last part only its
        /// right gap, middle parts none, and a single part both. This lets neighbouring parts touch
        /// and read as one tile.
        /// </summary>
        private void SetFusionCells()
        {
            if (DataContext is not IOrderViewModel viewModel)
            {
                return;
            }

            if (viewModel.NumberOfParts > 1)
            {
                if (viewModel.CurrentPart == 1)
                {
                    if (oldMainMargin != leftDefaultMargin)
                    {
                        oldMainMargin = leftDefaultMargin;
                        grMain.Margin = Thickness.Parse(leftDefaultMargin);
                        spMain.Margin = new Thickness(6, 6, 0, 6);
                    }
                }
                else if (viewModel.CurrentPart == viewModel.NumberOfParts)
                {
                    if (oldMainMargin != rightDefaultMargin)
                    {
                        oldMainMargin = rightDefaultMargin;
                        grMain.Margin = Thickness.Parse(rightDefaultMargin);
                        spMain.Margin = new Thickness(0, 6, 6, 6);
                    }
                }
                else
                {
                    if (oldMainMargin != defaultMargin)
                    {
                        oldMainMargin = defaultMargin;
                        grMain.Margin = Thickness.Parse(defaultMargin);
                        spMain.Margin = new Thickness(0, 6, 0, 6);
                    }
                }
            }
            else
            {
                if (oldMainMargin != leftRightDefaultMargin)
                {
                    oldMainMargin = leftRightDefaultMargin;
                    grMain.Margin = Thickness.Parse(leftRightDefaultMargin);
                    spMain.Margin = new Thickness(6, 6, 6, 6);
                }
            }

            // The white strip stretches 12 px into the gap on each side that joins another order,
            // covering the space between the two tiles.
            if (viewModel.MultiOrderToLeft || viewModel.MultiOrderToRight)
            {
                Thickness thickness = Thickness.Parse(defaultMargin);

                if (viewModel.MultiOrderToLeft)
                {
                    thickness = new Thickness(-12, 0, 0, 0);
                }

                if (viewModel.MultiOrderToRight)
                {
                    thickness = new Thickness(thickness.Left, 0, -12, 0);
                }

                if (pnlMultiOrdersWhitePlace.Margin.Left != thickness.Left || pnlMultiOrdersWhitePlace.Margin.Right != thickness.Right)
                {
                    pnlMultiOrdersWhitePlace.Margin = thickness;
                }

                if (!pnlMultiOrdersWhitePlace.IsVisible)
                {
                    pnlMultiOrdersWhitePlace.IsVisible = true;
                }
            }
            else
            {
                if (pnlMultiOrdersWhitePlace.IsVisible)
                {
                    pnlMultiOrdersWhitePlace.IsVisible = false;
                }
            }

            if (vbContinueToRight.IsVisible != viewModel.ContinueToRight)
            {
                vbContinueToRight.IsVisible = viewModel.ContinueToRight;
            }
        }

        /// <summary>
        /// A selected tile gets a 5 px dark orange frame. The side edges are removed where the tile
        /// joins its neighbour, e.g. part 1 of 3 loses its right edge and a middle part loses both.
        /// </summary>
        private void SetSelected()
        {
            if (DataContext is not IOrderViewModel viewModel)
            {
                return;
            }

            if (viewModel.Selected)
            {
                double thicknessLeft = 5;
                double thicknessRight = 5;

                if (brMain.BorderBrush != Brushes.DarkOrange)
                {
                    brMain.BorderBrush = Brushes.DarkOrange;
                }

                if (viewModel.NumberOfParts > 1)
                {
                    if (viewModel.CurrentPart == 1)
                    {
                        thicknessRight = 0;
                    }
                    else if (viewModel.CurrentPart < viewModel.NumberOfParts)
                    {
                        thicknessLeft = 0;
                        thicknessRight = 0;
                    }
                    else if (viewModel.CurrentPart == viewModel.NumberOfParts)
                    {
                        thicknessLeft = 0;
                    }
                }

                if (viewModel.MultiOrderToLeft)
                {
                    thicknessLeft = 0;
                }

                if (viewModel.MultiOrderToRight)
                {
                    thicknessRight = 0;
                }

                if (brMain.BorderThickness.Left != thicknessLeft || brMain.BorderThickness.Right != thicknessRight)
                {
                    brMain.BorderThickness = new Thickness(thicknessLeft, 5, thicknessRight, 5);
                }

                // The top and bottom orange lines of brMainMultiOrder extend 6 px into the gap
                // toward the joined order, so the selection frame runs across the join.
                if (viewModel.MultiOrderToLeft || viewModel.MultiOrderToRight)
                {
                    double leftThickness = 0;
                    double rightThickness = 0;

                    if (viewModel.MultiOrderToLeft)
                    {
                        leftThickness = -6;
                    }

                    if (viewModel.MultiOrderToRight)
                    {
                        rightThickness = -6;
                    }

                    Thickness tickness = new Thickness(leftThickness, 0, rightThickness, 0);

                    if (brMainMultiOrder.Margin.Left != tickness.Left || brMainMultiOrder.Margin.Right != tickness.Right)
                    {
                        brMainMultiOrder.Margin = tickness;
                    }

                    if (!brMainMultiOrder.IsVisible)
                    {
                        brMainMultiOrder.IsVisible = true;
                    }
                }
                else
                {
                    if (brMainMultiOrder.IsVisible)
                    {
                        brMainMultiOrder.IsVisible = false;
                    }
                }
            }
            else
            {
                if (brMain.BorderBrush != Brushes.Transparent)
                {
                    brMain.BorderBrush = Brushes.Transparent;
                }

                if (brMainMultiOrder.IsVisible)
                {
                    brMainMultiOrder.IsVisible = false;
                }
            }
        }

        private void SetModifiers()
        {
            if (!(DataContext is IOrderViewModel viewModel))
            {
                return;
            }

            // The items are rebound on every Update; Resize then sets the font and height of the
            // generated ModificatorControls.
            lsbPositions.ItemsSource = viewModel.Modifiers;
        }

        /// <summary>
        /// Done takes priority over overdue, and red is tested before orange. For example, Timer 12
        /// with thresholds 10 and 15 gives orange; 15 or more gives red.
        /// </summary>
        private void SetColorHeaderAndFooter()
        {
            Color colorHeader = Colors.Gray;

            ISolidColorBrush purpleSolidColorBrush = null;

            if (DataContext is IOrderViewModel viewModel)
            {
                if (viewModel.IsDone)
                {
                    // A done order paints header and footer with one shared purple brush and
                    // clears both cached colours, so the next not-done call always repaints them.
                    purpleSolidColorBrush = (ISolidColorBrush)new BrushConverter().ConvertFrom(BackgroundColors.PurpleColor);
                }
                else if (viewModel.Timer >= viewModel.RedOverdueTimer)
                {
                    colorHeader = Colors.Red;
                }
                else if (viewModel.Timer >= viewModel.YellowOverdueTimer)
                {
                    colorHeader = Colors.Orange;
                }

                // Without a source background the panel is cleared and the text turns white. With
                // one, it is painted, and the text turns black for contrast. Color.Parse throws on
                // a value it cannot read.
                if (string.IsNullOrWhiteSpace(viewModel.FromBackgroundColor))
                {
                    if (!string.Equals(oldFromBackground, viewModel.FromBackgroundColor, StringComparison.CurrentCultureIgnoreCase))
                    {
                        oldFromBackground = viewModel.FromBackgroundColor;

                        if (pnlFrom.Background != default)
                        {
                            pnlFrom.Background = default;
                        }
                    }

                    if (!string.Equals(oldFromTextColor, BackgroundColors.WhiteColor, StringComparison.CurrentCultureIgnoreCase))
                    {
                        oldFromTextColor = BackgroundColors.WhiteColor;

                        if (!string.Equals(tbFrom.Foreground?.ToString(), oldFromTextColor))
                        {
                            tbFrom.Foreground = new SolidColorBrush(Color.Parse(oldFromTextColor), 1);
                        }
                    }
                }
                else
                {
                    if (!string.Equals(oldFromBackground, viewModel.FromBackgroundColor, StringComparison.CurrentCultureIgnoreCase))
                    {
                        oldFromBackground = viewModel.FromBackgroundColor;

                        if (!string.Equals(pnlFrom.Background?.ToString(), oldFromBackground,
                            StringComparison.CurrentCultureIgnoreCase))
                        {
                            pnlFrom.Background = new SolidColorBrush(Color.Parse(oldFromBackground), 1);
                        }
                    }

                    if (!string.Equals(oldFromTextColor, BackgroundColors.BlackColor, StringComparison.CurrentCultureIgnoreCase))
                    {
                        oldFromTextColor = BackgroundColors.BlackColor;

                        if (!string.Equals(tbFrom.Foreground?.ToString(), oldFromTextColor))
                        {
                            tbFrom.Foreground = new SolidColorBrush(Color.Parse(oldFromTextColor), 1);
                        }
                    }
                }

                // A blank type colour falls back to white. An unreadable one is cached but not
                // applied, so the previous colour remains until the value changes.
                if (string.IsNullOrWhiteSpace(viewModel.OrderTypeColor))
                {
                    if (!string.Equals(oldOrderTypeColor, BackgroundColors.WhiteColor, StringComparison.CurrentCultureIgnoreCase))
                    {
                        oldOrderTypeColor = BackgroundColors.WhiteColor;

                        if (!string.Equals(tbType.Foreground?.ToString(), oldOrderTypeColor, StringComparison.CurrentCultureIgnoreCase))
                        {
                            tbType.Foreground = new SolidColorBrush(Color.Parse(oldOrderTypeColor), 1);
                        }
                    }
                }
                else
                {
                    if (!string.Equals(oldOrderTypeColor, viewModel.OrderTypeColor, StringComparison.CurrentCultureIgnoreCase))
                    {
                        oldOrderTypeColor = viewModel.OrderTypeColor;

                        if (Color.TryParse(oldOrderTypeColor, out Color colorOrderType))
                        {
                            if (!string.Equals(tbType.Foreground?.ToString(), oldOrderTypeColor, StringComparison.CurrentCultureIgnoreCase))
                            {
                                tbType.Foreground = new SolidColorBrush(colorOrderType, 1);
                            }
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(viewModel.OrderTypeBackgroundColor))
                {
                    // Clearing the cache here means a later colour equal to the previous one is
                    // still applied.
                    oldOrderTypeBackgroundColor = string.Empty;

                    if (tbType.Background != default)
                    {
                        tbType.Background = default;
                    }
                }
                else
                {
                    if (!string.Equals(oldOrderTypeBackgroundColor, viewModel.OrderTypeBackgroundColor, StringComparison.CurrentCultureIgnoreCase))
                    {
                        oldOrderTypeBackgroundColor = viewModel.OrderTypeBackgroundColor;

                        if (Color.TryParse(oldOrderTypeBackgroundColor, out Color colorOrderTypeBackground))
                        {
                            if (!string.Equals(tbType.Background?.ToString(), oldOrderTypeBackgroundColor,
                                StringComparison.CurrentCultureIgnoreCase))
                            {
                                tbType.Background = new SolidColorBrush(colorOrderTypeBackground, 1);
                            }
                        }
                    }
                }
            }

            if (purpleSolidColorBrush is not null)
            {
                grHead.Background = purpleSolidColorBrush;
                grFooter.Background = purpleSolidColorBrush;
                oldHeaderColor = default;
                oldFooterColor = default;
            }
            else
            {
                // In the not-done case the header is always brought back to gray; only the footer
                // gets the overdue colour computed above.
                if (!(oldHeaderColor is not null && oldHeaderColor == Colors.Gray))
                {
                    grHead.Background = new SolidColorBrush(Colors.Gray, 1);
                    oldHeaderColor = Colors.Gray;
                }

                if (!(oldFooterColor is not null && colorHeader == oldFooterColor))
                {
                    grFooter.Background = new SolidColorBrush(colorHeader, 1);
                    oldFooterColor = colorHeader;
                }
            }
        }

        /// <summary>
        /// Only the ControlRefs overlays are hidden; the rest of the tile is hidden through grMain
        /// by the caller.
        /// </summary>
        private void ShortClearDisplay()
        {
            foreach (Control control in ControlRefs)
            {
                if (control.IsVisible)
                {
                    control.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// The new count only takes effect on the next Resize.
        /// </summary>
        public void SetNumberOfModifiers(int count)
        {
            rowsCount = count;
        }

        /// <summary>
        /// A value of zero or less leaves that group unchanged. The body size is only stored here
        /// and is applied to the modifiers on the next Resize.
        /// </summary>
        public void SetFontSize(double fontSizeHeader, double fontSizeFooter, double fontSize)
        {
            if (fontSizeHeader > 0)
            {
                if (tbLineValue.FontSize != fontSizeHeader)
                {
                    tbLineValue.FontSize = fontSizeHeader;
                }

                if (tbType.FontSize != fontSizeHeader)
                {
                    tbType.FontSize = fontSizeHeader;
                }

                if (tbNumber.FontSize != fontSizeHeader)
                {
                    tbNumber.FontSize = fontSizeHeader;
                }
            }

            if (fontSizeFooter > 0)
            {
                if (tbStatus.FontSize != fontSizeFooter)
                {
                    tbStatus.FontSize = fontSizeFooter;
                }

                if (tbFrom.FontSize != fontSizeFooter)
                {
                    tbFrom.FontSize = fontSizeFooter;
                }

                if (tbTime.FontSize != fontSizeFooter)
                {
                    tbTime.FontSize = fontSizeFooter;
                }
            }

            if (fontSize > 0)
            {
                this.fontSize = fontSize;
            }
        }

        private void SetArrowsMFY()
        {
            if (DataContext is not IOrderViewModel viewModel)
            {
                return;
            }

            // Line arrows appear only on the first block. Both arrows at once, or a done order,
            // count as invalid: both are hidden and a warning is logged.
            if (viewModel.IsFirstBlockInOrder)
            {
                if (viewModel.IsLeftArrowMFY && viewModel.IsRightArrowMFY || viewModel.IsDone)
                {
                    Logger?.Warn($"Wrong params for arrow MFY for order {viewModel.Id}");
                    imgLeftLine.IsVisible = false;
                    imgRightLine.IsVisible = false;
                    return;
                }

                if (!viewModel.IsLeftArrowMFY)
                {
                    imgLeftLine.IsVisible = false;
                }
                else
                {
                    imgLeftLine.IsVisible = true;
                }

                if(!viewModel.IsRightArrowMFY)
                {
                    imgRightLine.IsVisible = false;
                }
                else
                {
                    imgRightLine.IsVisible = true;
                }
            }
            else
            {
                if (imgLeftLine.IsVisible)
                {
                    imgLeftLine.IsVisible = false;
                }

                if (imgRightLine.IsVisible)
                {
                    imgRightLine.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Sizes the arrow panels beside the line value on the first part only. The arrows are
        /// capped at the header height, so at most each one is square.
        /// </summary>
        private void SetWidthLine()
        {
            if (DataContext is not IOrderViewModel viewModel)
            {
                return;
            }

            if (viewModel.CurrentPart != 1)
            {
                return;
            }

            pnlLeftLine.MaxWidth = grHead.Bounds.Height;
            pnlRightLine.MaxWidth = grHead.Bounds.Height;
            wppnlLineContent.MaxHeight = grHead.Bounds.Height;

            if (pnlLine.Bounds.Width <= 0)
            {
                return;
            }

            if (pnlLineValue.Bounds.Width <= 0)
            {
                return;
            }

            double valueWithMargin = pnlLineValue.Bounds.Width + pnlLineValue.Margin.Left + pnlLineValue.Margin.Right;

            double widthLine = pnlLine.Bounds.Width + pnlLine.Margin.Left + pnlLine.Margin.Right;

            // For example, with a 30 px header, a 42 px value and a 124 px line cell, 60 + 42 <
            // 124, so both arrows get 30 px. With a 90 px cell, each gets (90 − 42) / 2 = 24 px
            // instead.
            if (grHead.Bounds.Height * 2 + valueWithMargin < widthLine)
            {
                pnlLeftLine.Width = grHead.Bounds.Height;
                pnlRightLine.Width = grHead.Bounds.Height;
                return;
            }

            double width = (pnlLine.Bounds.Width - valueWithMargin) / 2;

            if (width <= 0)
            {
                width = 0;
            }

            pnlLeftLine.Width = width;
            pnlRightLine.Width = width;
        }
    }
}
