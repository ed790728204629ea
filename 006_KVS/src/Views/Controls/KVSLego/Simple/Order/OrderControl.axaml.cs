/*
 * Drives one order block on a kitchen display grid in Avalonia, where a long order can span
 * several blocks as parts 1..NumberOfParts. On activation it subscribes to the view model's
 * IsVisible, Timer, Update and ModifiersBackground on the main thread. Each Update change runs
 * UpdateState, which applies deletion cells, colours, part joins, selection, modifiers, texts,
 * images, visibility and arrows in a fixed order, then queues Resize. Resize divides the measured
 * height into equal rows and sizes the header, footer, modifier rows, tail panel and deletion
 * controls; every render also queues Resize(true). The old* fields cache the last applied values,
 * so control properties are written only when something actually changes.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using FrontLightning.Common;
using FrontLightning.Common.Cache;
using FrontLightning.Common.Helpers;
using FrontLightning.Common.ViewModels.Interfaces;
using KVS.ViewModels.Interfaces.KvsLego;
using KVS.ViewModels.Interfaces.KvsLego.Simple.Order;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using Avalonia.Media;
using System.Collections.Generic;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Splat;
using ModificatorControl = KVS.Views.Controls.KVS.Simple.Order.ModificatorControl;

namespace KVS.Views.Controls.KVSLego.Simple.Order
{
    public partial class OrderControl : ReactiveUserControl<IOrderViewModel>
    {
        /// <summary>
        /// Stored by SetFontSize only when positive. Resize passes it on to every
        /// ModificatorControl found in lsbPositions, so a new size reaches the modifiers at the
        /// next resize, not at once.
        /// </summary>
        private double fontSize;

        /// <summary>
        /// Set from outside this class. It changes which deletion cell SetDelCell shows and whether
        /// Resize gives later parts a left margin on the deletion controls.
        /// </summary>
        public bool IsFirstBlockOnLastRow { get; set; }

        /// <summary>
        /// Read lazily from the parent Grid's ColumnDefinitions the first time IsVisible fires; 0
        /// means not read yet. The Parent must be a Grid at that moment, or the explicit cast
        /// throws.
        /// </summary>
        private int columnsCount = 0;

        /// <summary>
        /// Resolved from the Splat locator on first use and held in a static field, so every
        /// OrderControl shares one instance. The lookup is repeated on each access while the field
        /// is still null.
        /// </summary>
        protected static IImagesStorage ImagesStorage
        {
            get
            {
                if (imagesStorage == null)
                {
                    imagesStorage = Locator.Current.GetService<IImagesStorage>();
                }
                return imagesStorage;
            }
        }

        /// <summary>
        /// Subtracted from pnlEnd's height in Resize once for each visible header modifier.
        /// </summary>
        private int marginGroup = 2;

        private static IImagesStorage imagesStorage;

        /// <summary>
        /// Deletion controls for multi-part orders. This class only reads the list: SetDelCell
        /// picks which one is visible, Resize sets their height and margins, and SetTapped wires
        /// their Tapped events.
        /// </summary>
        public List<Control> ControlRefs = new List<Control>();

        /// <summary>
        /// Holds a text key for the margin layout last applied by SetFusionCells. It starts empty,
        /// so the first call always writes the margins.
        /// </summary>
        private string oldMainMargin = string.Empty;
        private string oldImageType = string.Empty;
        private string oldFooterImageType = string.Empty;
        /// <summary>
        /// Null means the done colour was last applied to header and footer, which forces gray to
        /// be written again once the order is no longer done.
        /// </summary>
        private Avalonia.Media.Color? oldHeaderColor = Colors.Gray;
        private Avalonia.Media.Color? oldFooterColor = Colors.Gray;
        /// <summary>
        /// Start values match the defaults used when the view model sends blank colours, so a blank
        /// first value causes no write.
        /// </summary>
        private string oldOrderTypeColor = BackgroundColors.WhiteColor;
        private string oldOrderTypeBackgroundColor = string.Empty;
        private string oldModifiersBackground = BackgroundColors.WhiteColor;
        private string oldFromBackground = string.Empty;
        private string oldFromTextColor = BackgroundColors.WhiteColor;
        /// <summary>
        /// Guards SetTapped so ControlRefs handlers are attached once, even though WhenActivated
        /// can run on each activation. Controls added to ControlRefs after the first activation get
        /// no handler.
        /// </summary>
        private bool isTapped = false;
        private static ILog logger;
        /// <summary>
        /// Resolved lazily from Splat like ImagesStorage. Call sites use ?. so a missing logger
        /// just skips the message.
        /// </summary>
        protected static ILog Logger
        {
            get
            {
                if (logger == null)
                {
                    logger = Locator.Current.GetService<ILog>();
                }
                return logger;
            }
        }
        /// <summary>
        /// Added to rowsCount in Resize to get the number of equal-height rows that the block's
        /// height is split into.
        /// </summary>
        private int countBlock = 3;
        /// <summary>
        /// Set through SetNumberOfModifiers; used by Resize for the row count and the size of the
        /// tail panel.
        /// </summary>
        private int rowsCount = 0;

        public OrderControl()
        {
            DataContext = null;
            InitializeComponent();
            // Handles taps on the block itself; taps on the ControlRefs are wired later in
            // SetTapped.
            Tapped += OrderControl_Tapped;

            // Subscriptions made here are disposed on deactivation and made again on the next
            // activation.
            this.WhenActivated((disposable) =>
            {
                // Called on activation rather than in the constructor, after ControlRefs has had a
                // chance to be filled.
                SetTapped();
                this
                    .WhenAnyValue(x => x.ViewModel.IsVisible)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe((e) =>
                    {
                        // On the first IsVisible value the control already has a parent, so the
                        // column count can be read then and cached.
                        if (columnsCount == 0)
                        {
                            columnsCount = ((Grid)Parent).ColumnDefinitions.Count;
                        }
                        // Hiding only clears the ControlRefs; imgDel and the other parts keep
                        // their state until the next UpdateState.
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
                // Refreshes the time text and recolours the footer on each tick. For example, with
                // YellowOverdueTimer 5, RedOverdueTimer 10 and Timer 7, the footer turns orange.
                this
                    .WhenAnyValue(x => x.ViewModel.Timer)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe((e) =>
                    {
                        tbTime.Text = Convert.ToString(e);
                        SetColorHeaderAndFooter();
                    })
                    .DisposeWith(disposable);
                // The Update value only acts as a trigger. UpdateState runs inline, while Resize
                // is posted to the dispatcher so it runs after this handler returns and reads the
                // panel bounds then.
                this
                    .WhenAnyValue(x => x.ViewModel.Update)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe((_) =>
                    {
                        UpdateState();
                        Dispatcher.UIThread.Post(() =>
                        {
                            Resize();
                        });
                    })
                    .DisposeWith(disposable);
                // Applies one background to both the modifier list and the multi-order white
                // strip, parsing the colour only when the text changes.
                this
                    .WhenAnyValue(x => x.ViewModel.ModifiersBackground)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe((e) =>
                    {
                        // A blank value resets the panels to white, but only when the cache does
                        // not already hold white. Control then goes on to the comparison below,
                        // where the blank text becomes the cached value and fails to parse.
                        if (string.IsNullOrWhiteSpace(e))
                        {
                            if (!string.Equals(oldModifiersBackground, BackgroundColors.WhiteColor, StringComparison.CurrentCultureIgnoreCase))
                            {
                                oldModifiersBackground = BackgroundColors.WhiteColor;
                                // Compares the brush's text with the colour text and skips
                                // building a new brush when they already match.
                                if (!string.Equals(pnlModificators.Background?.ToString(), oldModifiersBackground, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    pnlModificators.Background = new SolidColorBrush(Avalonia.Media.Color.Parse(oldModifiersBackground));
                                    pnlMultiOrdersWhitePlace.Background = new SolidColorBrush(Avalonia.Media.Color.Parse(oldModifiersBackground));
                                }
                            }
                        }
                        if (string.Equals(oldModifiersBackground, e, StringComparison.CurrentCultureIgnoreCase))
                        {
                            return;
                        }
                        oldModifiersBackground = e;
                        // A value that does not parse is still cached, so sending the same text
                        // again returns at the equality check above without another parse.
                        if (!Avalonia.Media.Color.TryParse(oldModifiersBackground, out var parseModifierBackgroundColor))
                        {
                            return;
                        }
                        if (!string.Equals(pnlModificators.Background?.ToString(), oldModifiersBackground, StringComparison.CurrentCultureIgnoreCase))
                        {
                            pnlModificators.Background = new SolidColorBrush(parseModifierBackgroundColor);
                            pnlMultiOrdersWhitePlace.Background = new SolidColorBrush(Avalonia.Media.Color.Parse(oldModifiersBackground));
                        }
                    })
                    .DisposeWith(disposable);
            });
        }

        /// <summary>
        /// Every render queues Resize(true). Resize writes only values that differ, so the queued
        /// calls stop changing layout once the sizes settle; the true flag also lets it hide the
        /// loading panel.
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
        ///     Resize grids with modificators
        /// </summary>
        void Resize(bool isRender = false)
        {
            // Works only with an IOrderViewModel as DataContext; without one nothing is sized and
            // SetWidthLine is not reached.
            var vm = DataContext as IOrderViewModel;
            if (vm == null) { return; }
            #region Heights

            // Example: with rowsCount 5 the block is split into 3 + 5 = 8 rows.
            var countRows = countBlock + rowsCount;

            var height = pnlMain.Bounds.Height - spMain.Margin.Top - spMain.Margin.Bottom - brMain.BorderThickness.Top - brMain.BorderThickness.Bottom; // Высота основой секции за минусом маржинов и толщины рамок

            // Every row gets the same height, rounded down. For example, a height of 406 over 8
            // rows gives floor(50.75) = 50.
            var chetHeight = Math.Floor(height / countRows);
            // Height is zero or less before the first layout pass. In that case only SetWidthLine
            // runs and nothing else is sized.
            if (height > 0)
            {
                // ReSharper disable once JoinDeclarationAndInitializer
                double newHeightModificators;
                // ReSharper disable once JoinDeclarationAndInitializer
                int fixMargins;
                // Sizes the deletion visuals. For a single-part order imgDel covers one row plus
                // one row per visible modifier; for longer orders it covers all rows except two.
                if (vm.IsDeleted)
                {
                    double? heightApply = 0;

                    // Example: 3 visible modifiers with a row height of 50 give 50 + 50 * 3 = 200;
                    // a multi-part order with 8 rows gives 50 * (8 - 2) = 300.
                    if (vm.NumberOfParts == 1)
                    {
                        heightApply = chetHeight + chetHeight * vm.Modifiers.Where(e => e.IsVisible).Count();
                    }
                    else
                    {
                        heightApply = chetHeight * (countRows - 2);
                    }

                    if (imgDel.Height != heightApply)
                    {
                        imgDel.Height = (double)heightApply;
                    }
                    // Each ControlRefs element always gets countRows - 2 rows, whatever the part
                    // count.
                    heightApply = chetHeight * (countRows - 2);
                    foreach (var t in ControlRefs)
                    {
                        if (t.Height != heightApply) { t.Height = (double)heightApply; }

                        // Starts the control one row down, below the header, plus the top border
                        // and this control's own top margin.
                        var needMarginTop = chetHeight + brMain.BorderThickness.Top + Margin.Top;

                        var needMarginLeft = 12;

                        // The right margin comes from PaddingHelper, using this block's grid
                        // column, the cached column count, the part numbers and
                        // IsFirstBlockOnLastRow.
                        var needMarginRight = PaddingHelper.GetPaddingRight(GetValue(Grid.ColumnProperty),
                            columnsCount, vm.NumberOfParts, vm.CurrentPart, IsFirstBlockOnLastRow);
                        // A later part that is the first block on the last row gets no left
                        // margin.
                        if (vm.NumberOfParts > 1 && vm.CurrentPart > 1 && IsFirstBlockOnLastRow)
                        {
                            needMarginLeft = 0;
                        }

                        // Skips writing a margin that is unchanged, since each new Thickness would
                        // start another layout pass.
                        if (t.Margin.Top == needMarginTop
                            && t.Margin.Left == needMarginLeft
                            && t.Margin.Right == needMarginRight)
                        {
                            continue;
                        }

                        t.Margin = new Thickness(needMarginLeft, needMarginTop, needMarginRight, 0);
                    }
                }

                // Header and footer each take exactly one row.
                if (grHead.Height != chetHeight) { grHead.Height = chetHeight; }
                if (grFooter.Height != chetHeight) { grFooter.Height = chetHeight; }

                // Walks the generated item containers. Each ContentPresenter that holds a
                // ModificatorControl gets the current font size and one row of height, so modifier
                // rows line up with the header rows.
                foreach (var template in lsbPositions.GetLogicalChildren())
                {
                    if (template == null)
                    {
                        continue;
                    }
                    if (template is ContentPresenter modificatorContolPresenter)
                    {
                        if (modificatorContolPresenter.Child is ModificatorControl modificatorControl)
                        {
                            modificatorControl.SetFontSize(fontSize);
                            // Устанавливаем ему ту же высоту, что в строке выше
                            modificatorControl.SetHeight((double)chetHeight);
                        }
                    }
                }
                #endregion

                #region EndGridResize
                // This starting value is replaced by the conditional assignment just below.
                newHeightModificators = chetHeight;
                fixMargins = marginGroup;
                // pnlEnd fills the rows that visible modifiers leave free, plus one row, for
                // multi-part or full orders. Example: rowsCount 5, 3 visible modifiers and a row
                // of 50 give 2 * 50 + 50 = 150. Max clamps at zero when modifiers outnumber rows;
                // other orders get one row.
                newHeightModificators = vm.NumberOfParts > 1 || vm.IsFull//Длинный заказ                                
                                           ? Math.Max(rowsCount - vm.Modifiers.Count(e => e.IsVisible), 0) * chetHeight + chetHeight 
                                           : chetHeight;
                // Takes off marginGroup for each visible header modifier. For example, two headers
                // turn 150 into 150 - 2 * 2 = 146.
                newHeightModificators = newHeightModificators - fixMargins * (vm.Modifiers?.Where(e => e.IsVisible).Count(e => e.IsHeader) ?? 0);

                if (pnlEnd.Height != newHeightModificators) { pnlEnd.Height = newHeightModificators; }
                // The loading panel is hidden only by a render-triggered resize that had a
                // positive height, so it stays up until the block has real bounds.
                if (pnlLoading.IsVisible == true && isRender)
                {
                    pnlLoading.IsVisible = false;
                }
                
                #endregion
            }
            // Runs even when the height was not yet known, and makes its own check on the header
            // height.
            SetWidthLine();            
        }

        /// <summary>
        /// A tap acts only when the block is shown and the main window's view model reports ZoneC
        /// touch input as enabled. Otherwise, for example with a non-desktop lifetime or no main
        /// window, it does nothing beyond logging.
        /// </summary>
        private void OrderControl_Tapped(object sender, TappedEventArgs e)
        {
            Logger?.Info($"[{nameof(OrderControl_Tapped)}] Get tappend event grMain.IsVisible = {grMain.IsVisible}");
            if (!grMain.IsVisible)
            {
                return;
            }
            var touchScreenEnabled = false;

            if (Avalonia.Application.Current.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime
                && lifetime.MainWindow != null)
            {
                if (lifetime.MainWindow.DataContext is IKvsLegoViewModel KVSvm)
                {
                    touchScreenEnabled = KVSvm.ZoneC.TouchScreenEnabled;
                }
            }
            Logger?.Info($"[{nameof(OrderControl_Tapped)}] touchScreenEnabled {touchScreenEnabled}");
            if (touchScreenEnabled)
            {
                if (DataContext is IOrderViewModel kvsLegoOrderVM)
                {
                    Logger?.Info($"[{nameof(OrderControl_Tapped)}] Tappend event for order {kvsLegoOrderVM.Id}");
                    // Hands the tap to the order view model; what Action does is decided there.
                    kvsLegoOrderVM.Action();
                }
            }
        }

        /// <summary>
        /// Adds the shared tap handler to each ControlRefs element, so taps on the deletion
        /// controls act like taps on the block.
        /// </summary>
        private void SetTapped()
        {
            if (!isTapped)
            {
                isTapped = true;
                foreach (var el in ControlRefs)
                {
                    el.Tapped += OrderControl_Tapped;
                }
            }
        }

        /// <summary>
        /// Runs every visual step in a fixed order on each Update. The caller posts Resize after
        /// this, so sizing sees the visibility and modifier source set here.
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

        /// <summary>
        /// Keeps grMain in step with IsVisible during a full update, in the same way as the
        /// IsVisible subscription.
        /// </summary>
        private void SetVisible()
        {
            if (DataContext is IOrderViewModel orderVM)
            {
                if (grMain.IsVisible != orderVM.IsVisible)
                {
                    grMain.IsVisible = orderVM.IsVisible;
                }
            }
        }

        /// <summary>
        /// Chooses between imgDel and one of the ControlRefs for a deleted order. Only the first
        /// part, or the first block on the last row, shows anything; every other case hides imgDel
        /// and all ControlRefs.
        /// </summary>
        private void SetDelCell()
        {
            if (DataContext is IOrderViewModel orderVM)
            {
                if (orderVM.IsVisible)
                {
                    if (orderVM.IsDeleted)
                    {
                        if (IsFirstBlockOnLastRow || orderVM.CurrentPart == 1)
                        {
                            int? needIndex = null;
                            // On the last row of a multi-part order, needIndex counts the parts
                            // after this one. For example, NumberOfParts 3 and CurrentPart 2 give
                            // 1.
                            if (IsFirstBlockOnLastRow && orderVM.NumberOfParts != 1)
                            {
                                needIndex = orderVM.NumberOfParts - orderVM.CurrentPart;
                            }
                            // imgDel is used for a single-part order, for the final part on the
                            // last row (needIndex 0), or for part 1 when no ControlRefs exist.
                            if (orderVM.NumberOfParts == 1 || (needIndex.HasValue && needIndex.Value == 0)
                                || (orderVM.CurrentPart == 1 && ControlRefs.Count() == 0))
                            {
                                if (!imgDel.IsVisible)
                                {
                                    imgDel.IsVisible = true;
                                }
                                foreach (var t in ControlRefs)
                                {
                                    if (t.IsVisible)
                                    {
                                        t.IsVisible = false;
                                    }
                                }
                            }
                            else
                            {

                                if (imgDel.IsVisible)
                                {
                                    imgDel.IsVisible = false;
                                }
                                // Otherwise exactly one ControlRefs element is shown, at index
                                // visibleControl - 1. Example: part 1 of a 3-part order not on the
                                // last row gives 3 - 1 = 2, which shows ControlRefs[1]; needIndex
                                // 1 shows ControlRefs[0].
                                var visibleControl = needIndex ?? orderVM.NumberOfParts - 1;
                                // Clamped to the list size so the index stays in range. With an
                                // empty list the loop below does not run.
                                if (visibleControl > ControlRefs.Count)
                                {
                                    visibleControl = ControlRefs.Count;
                                }
                                for (var i = 0; i < ControlRefs.Count; i++)
                                {
                                    if (i == visibleControl - 1)
                                    {
                                        if (!ControlRefs[i].IsVisible)
                                        {
                                            ControlRefs[i].IsVisible = true;
                                        }
                                    }
                                    else
                                    {
                                        if (ControlRefs[i].IsVisible)
                                        {
                                            ControlRefs[i].IsVisible = false;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A deleted part that is neither part 1 nor first on the last row
                            // shows no deletion visual.
                            if (imgDel.IsVisible)
                            {
                                imgDel.IsVisible = false;
                            }
                            foreach (var t in ControlRefs)
                            {
                                if (t.IsVisible)
                                {
                                    t.IsVisible = false;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Orders that are not deleted, hidden orders and a missing view model all
                        // clear imgDel and every ControlRefs element.
                        if (imgDel.IsVisible)
                        {
                            imgDel.IsVisible = false;
                        }
                        foreach (var t in ControlRefs)
                        {
                            if (t.IsVisible)
                            {
                                t.IsVisible = false;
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
                    foreach (var t in ControlRefs)
                    {
                        if (t.IsVisible)
                        {
                            t.IsVisible = false;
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
                foreach (var t in ControlRefs)
                {
                    if (t.IsVisible)
                    {
                        t.IsVisible = false;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the texts and shows each one only in the block that carries it: line and status in
        /// the first block, type and source in the centre block, and number and time in the last
        /// block.
        /// </summary>
        private void SetTexts()
        {
            if (DataContext is IOrderViewModel orderVM)
            {
                if (tbType.Text != orderVM.OrderType)
                {
                    tbType.Text = orderVM.OrderType;
                }
                if (tbFrom.Text != orderVM.From)
                {
                    tbFrom.Text = orderVM.From;
                }
                // The number is prefixed with the cash number when there is one. For example,
                // CashNumber "2" and Number "15" give "2-15".
                var number = string.IsNullOrEmpty(orderVM.CashNumber) ? orderVM.Number : $"{orderVM.CashNumber}-{orderVM.Number}";
                if (tbNumber.Text != number)
                {
                    tbNumber.Text = number;
                }
                if (tbStatus.Text != orderVM.Status)
                {
                    tbStatus.Text = orderVM.Status;
                }
                if (tbLineValue.Text != orderVM.Line)
                {
                    tbLineValue.Text = orderVM.Line;
                }

                if (orderVM.IsFirstBlockInOrder)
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

                if (orderVM.IsCenterBlockInOrder)
                {
                    if (!tbType.IsVisible)
                    {
                        tbType.IsVisible = true;
                    }
                    // The source text shows only while ShowOnlyPictureFrom is false and hides once
                    // it becomes true.
                    if (!tbFrom.IsVisible && !orderVM.ShowOnlyPictureFrom)
                    {
                        tbFrom.IsVisible = true;
                    }
                    else if (tbFrom.IsVisible && orderVM.ShowOnlyPictureFrom)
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

                // In the last block tbTime follows TimerShown. Both branches below write it only
                // when the value differs.
                if (orderVM.IsLastBlockInOrder)
                {
                    if (!tbTime.IsVisible)
                    {
                        if (orderVM.TimerShown != tbTime.IsVisible)
                        {
                            tbTime.IsVisible = orderVM.TimerShown;
                        }
                    }
                    else if (orderVM.TimerShown != tbTime.IsVisible)
                    {
                            tbTime.IsVisible = orderVM.TimerShown;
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
        }

        /// <summary>
        /// Both header and footer images appear only in the centre block and only when the view
        /// model gives an image key.
        /// </summary>
        private void SetImages()
        {
            if (DataContext is IOrderViewModel orderVM)
            {
                if (!string.IsNullOrEmpty(orderVM.ImageType) && orderVM.IsCenterBlockInOrder)
                {
                    // The image is fetched from ImagesStorage only when the key changes, so hiding
                    // and showing the same key again reuses the loaded source. If the storage is
                    // null, Source becomes null.
                    if (orderVM.ImageType != oldImageType)
                    {
                        oldImageType = orderVM.ImageType;
                        imgType.Source = ImagesStorage?.Get(orderVM.ImageType);
                    }
                    if (!imgType.IsVisible)
                    {
                        imgType.IsVisible = true;
                    }
                }
                else if (imgType.IsVisible)
                    imgType.IsVisible = false;

                if (!string.IsNullOrEmpty(orderVM.FooterImageType) && orderVM.IsCenterBlockInOrder)
                {
                    if (orderVM.FooterImageType != oldFooterImageType)
                    {
                        oldFooterImageType = orderVM.FooterImageType;
                        imgFooterType.Source = ImagesStorage?.Get(orderVM.FooterImageType);
                    }
                    if (!imgFooterType.IsVisible)
                    {
                        imgFooterType.IsVisible = true;
                    }
                }
                else if (imgFooterType.IsVisible)
                    imgFooterType.IsVisible = false;
            }
        }

        /// <summary>
        /// Adjusts margins so parts of one order join up: the outer edges get 6 and the inner edges
        /// 0. A single-part order gets 6 on both sides.
        /// </summary>
        private void SetFusionCells()
        {
            if (DataContext is IOrderViewModel orderVM)
            {
                if (orderVM.NumberOfParts > 1)//Длинный заказ                                
                {
                    if (orderVM.CurrentPart == 1)
                    {
                        if (oldMainMargin != "6,0,0,0")
                        {
                            oldMainMargin = "6,0,0,0";
                            grMain.Margin = new Thickness(6, 0, 0, 0);
                            spMain.Margin = new Thickness(6, 6, 0, 6);
                        }
                    }
                    else if (orderVM.CurrentPart == orderVM.NumberOfParts)
                    {
                        if (oldMainMargin != "0,0,6,0")
                        {
                            oldMainMargin = "0,0,6,0";
                            grMain.Margin = new Thickness(0, 0, 6, 0);
                            spMain.Margin = new Thickness(0, 6, 6, 6);
                        }
                    }
                    else
                    {
                        if (oldMainMargin != "0,0,0,0")
                        {
                            oldMainMargin = "0,0,0,0";
                            grMain.Margin = new Thickness(0, 0, 0, 0);
                            spMain.Margin = new Thickness(0, 6, 0, 6);
                        }
                    }
                }
                else
                {
                    if (oldMainMargin != "6,0,6,0")
                    {
                        oldMainMargin = "6,0,6,0";
                        grMain.Margin = new Thickness(6, 0, 6, 0);
                        spMain.Margin = new Thickness(6, 6, 6, 6);
                    }
                }

                // The white strip reaches 12 into each side that has a linked order. With both
                // flags set the margin is (-12, 0, -12, 0).
                if (orderVM.MultiOrderToLeft || orderVM.MultiOrderToRight)
                {
                    var whiteMargin = new Thickness(0, 0, 0, 0);

                    if (orderVM.MultiOrderToLeft)
                    {
                        whiteMargin = new Thickness(-12, 0, 0, 0);
                    }

                    if (orderVM.MultiOrderToRight)
                    {
                        whiteMargin = new Thickness(whiteMargin.Left, 0, -12, 0);
                    }

                    // Only left and right are compared, because top and bottom are always 0 here.
                    if (pnlMultiOrdersWhitePlace.Margin.Left != whiteMargin.Left
                        || pnlMultiOrdersWhitePlace.Margin.Right != whiteMargin.Right)
                    {
                        pnlMultiOrdersWhitePlace.Margin = whiteMargin;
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

                // The continue-to-right marker follows ContinueToRight.
                if (tbContinueToRight.IsVisible != orderVM.ContinueToRight)
                {
                    tbContinueToRight.IsVisible = orderVM.ContinueToRight;
                }

            }
        }

        /// <summary>
        /// A selected order gets a 5-wide dark orange border, with no border on the sides that face
        /// another part or a linked order. Unselected orders get a transparent brush and keep their
        /// last border thickness.
        /// </summary>
        private void SetSelected()
        {
            if (DataContext is IOrderViewModel orderVM)
            {
                if (orderVM.Selected == true)
                {
                    double lBrMain = 5;
                    double rBrMain = 5;

                    if (brMain.BorderBrush != Brushes.DarkOrange)
                    {
                        brMain.BorderBrush = Brushes.DarkOrange;
                    }

                    // Example: the middle part of a 3-part order (CurrentPart 2) gets the
                    // thickness (0, 5, 0, 5).
                    if (orderVM.NumberOfParts > 1)
                    {
                        if (orderVM.CurrentPart == 1)
                        {
                            rBrMain = 0;
                        }
                        else if (orderVM.CurrentPart < orderVM.NumberOfParts)
                        {
                            lBrMain = 0;
                            rBrMain = 0;
                        }
                        else if (orderVM.CurrentPart == orderVM.NumberOfParts)
                        {
                            lBrMain = 0;
                        }
                    }

                    if (orderVM.MultiOrderToLeft)
                    {
                        lBrMain = 0;
                    }

                    if (orderVM.MultiOrderToRight)
                    {
                        rBrMain = 0;
                    }

                    if (brMain.BorderThickness.Left != lBrMain || brMain.BorderThickness.Right != rBrMain)
                    {
                        brMain.BorderThickness = new Thickness(lBrMain, 5, rBrMain, 5);
                    }

                    // The extra multi-order border reaches 6 toward each linked neighbour and is
                    // shown only while the order is selected.
                    if (orderVM.MultiOrderToLeft || orderVM.MultiOrderToRight)
                    {
                        var LeftMargin = orderVM.MultiOrderToLeft ? -6 : 0;

                        var RightMargin = orderVM.MultiOrderToRight ? -6 : 0;

                        Thickness whiteMargin = new Thickness(LeftMargin, 0, RightMargin, 0);

                        if (brMainMultiOrder.Margin.Left != whiteMargin.Left
                            || brMainMultiOrder.Margin.Right != whiteMargin.Right)
                        {
                            brMainMultiOrder.Margin = whiteMargin;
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
        }

        /// <summary>
        /// Reassigns ItemsSource on every update, even when it is the same collection. The next
        /// Resize then sizes the generated rows.
        /// </summary>
        private void SetModifiers()
        {
            if (!(DataContext is IOrderViewModel orderVM)) { return; }
            lsbPositions.ItemsSource = orderVM.Modifiers;
        }

        /// <summary>
        /// Colours for the header, footer, source panel and order type. A done order paints both
        /// header and footer in the done colour; otherwise the header is gray and the footer turns
        /// red at RedOverdueTimer, orange at YellowOverdueTimer, and stays gray below that.
        /// </summary>
        private void SetColorHeaderAndFooter()
        {
            Avalonia.Media.Color footerColor = Colors.Gray;
            IImmutableSolidColorBrush headerColor = null;

            if (DataContext is IOrderViewModel orderVM)
            {
                // The done state is checked first, so a done order never shows an overdue footer
                // colour.
                if (orderVM.IsDone)
                {
                    headerColor = (IImmutableSolidColorBrush)new BrushConverter().ConvertFrom("#ae6cf6");
                }
                else if (orderVM.Timer >= orderVM.RedOverdueTimer)
                {
                    footerColor = Colors.Red;
                }
                else if (orderVM.Timer >= orderVM.YellowOverdueTimer)
                {
                    footerColor = Colors.Orange;
                }

                // A blank source colour clears the panel background and uses white text. Any other
                // value sets that background with black text; it goes through Color.Parse, so it
                // must be a valid colour or Parse throws.
                if (string.IsNullOrWhiteSpace(orderVM.FromBackgroundColor))
                {
                    if (!string.Equals(oldFromBackground, orderVM.FromBackgroundColor, StringComparison.CurrentCultureIgnoreCase))
                    {
                        oldFromBackground = orderVM.FromBackgroundColor;
                        if (pnlFrom.Background != null)
                        {
                            pnlFrom.Background = null;
                        }
                    }
                    if (!string.Equals(oldFromTextColor, BackgroundColors.WhiteColor, StringComparison.CurrentCultureIgnoreCase))
                    {
                        oldFromTextColor = BackgroundColors.WhiteColor;
                        if (!string.Equals(tbFrom.Foreground?.ToString(), oldFromTextColor))
                        {
                            tbFrom.Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(oldFromTextColor));
                        }
                    }
                }
                else
                {
                    if (!string.Equals(oldFromBackground, orderVM.FromBackgroundColor, StringComparison.CurrentCultureIgnoreCase))
                    {
                        oldFromBackground = orderVM.FromBackgroundColor;
                        if (!string.Equals(pnlFrom.Background?.ToString(), oldFromBackground, StringComparison.CurrentCultureIgnoreCase))
                        {
                            pnlFrom.Background = new SolidColorBrush(Avalonia.Media.Color.Parse(oldFromBackground));
                        }
                    }

                    if (!string.Equals(oldFromTextColor, BackgroundColors.BlackColor, StringComparison.CurrentCultureIgnoreCase))
                    {
                        oldFromTextColor = BackgroundColors.BlackColor;

                        if (!string.Equals(tbFrom.Foreground?.ToString(), oldFromTextColor))
                        {
                            tbFrom.Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(oldFromTextColor));
                        }
                    }
                }

                // A blank order type colour means white text. Any other value is cached even if it
                // fails to parse, so the same invalid text is not parsed again.
                if (string.IsNullOrWhiteSpace(orderVM.OrderTypeColor))
                {
                    if (!string.Equals(oldOrderTypeColor, "White", StringComparison.CurrentCultureIgnoreCase))
                    {
                        oldOrderTypeColor = "White";
                        if (!string.Equals(tbType.Foreground?.ToString(), oldOrderTypeColor, StringComparison.CurrentCultureIgnoreCase))
                        {
                            tbType.Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(oldOrderTypeColor));
                        }
                    }
                }
                else if (!string.Equals(oldOrderTypeColor, orderVM.OrderTypeColor, StringComparison.CurrentCultureIgnoreCase))
                {
                    oldOrderTypeColor = orderVM.OrderTypeColor;
                    if (Avalonia.Media.Color.TryParse(oldOrderTypeColor, out var parseOrderTypeColor))
                    {
                        if (!string.Equals(tbType.Foreground?.ToString(), oldOrderTypeColor, StringComparison.CurrentCultureIgnoreCase))
                        {
                            tbType.Foreground = new SolidColorBrush(parseOrderTypeColor);
                        }
                    }
                }

                // A blank type background clears the background and resets the cache, so the next
                // non-blank value is always applied.
                if (string.IsNullOrWhiteSpace(orderVM.OrderTypeBackgroundColor))
                {
                    oldOrderTypeBackgroundColor = string.Empty;
                    if (tbType.Background != null)
                    {
                        tbType.Background = null;
                    }
                }
                else if (!string.Equals(oldOrderTypeBackgroundColor, orderVM.OrderTypeBackgroundColor, StringComparison.CurrentCultureIgnoreCase))
                {
                    oldOrderTypeBackgroundColor = orderVM.OrderTypeBackgroundColor;
                    if (Avalonia.Media.Color.TryParse(oldOrderTypeBackgroundColor, out var parseType))
                    {
                        if (!string.Equals(tbType.Background?.ToString(), oldOrderTypeBackgroundColor, StringComparison.CurrentCultureIgnoreCase))
                        {
                            tbType.Background = new SolidColorBrush(parseType);
                        }
                    }
                }
            }

            // The done brush is written on every call and both caches are set to null. This makes
            // the gray branch write again once the order stops being done.
            if (headerColor != null)
            {
                grHead.Background = headerColor;
                grFooter.Background = headerColor;
                oldHeaderColor = null;
                oldFooterColor = null;
            }
            else
            {
                if (oldHeaderColor != Colors.Gray)
                {
                    grHead.Background = new SolidColorBrush(Colors.Gray);
                    oldHeaderColor = Colors.Gray;
                }

                // The footer brush is rebuilt only when the computed colour differs from the
                // cached one.
                if (footerColor != oldFooterColor)
                {
                    grFooter.Background = new SolidColorBrush(footerColor);
                    oldFooterColor = footerColor;
                }
            }
        }

        /// <summary>
        /// Hides only the deletion controls, leaving imgDel and every other part as they are.
        /// </summary>
        private void ShortClearDisplay()
        {
            foreach (var t in ControlRefs)
            {
                if (t.IsVisible)
                {
                    t.IsVisible = false;
                }
            }
        }

        /// <summary>
        ///     Set number of modificators
        /// </summary>
        public void SetNumberOfModifiers(int count)
        {
            // Stored only; the new row count takes effect at the next Resize.
            rowsCount = count;
        }

        /// <summary>
        ///     set fonts size for control
        /// </summary>
        /// <param name="fontSize">font size</param>
        public void SetFontSize(double fontSizeHeader, double fontSizeFooter, double fontSize)
        {
            // A size of zero or less leaves that group untouched. The header size goes to the
            // line, type and number texts, and the footer size to the status, source and time
            // texts.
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

            // The body size is kept for modifier rows in Resize and also applied to the continue
            // marker.
            if (fontSize > 0)
            {
                this.fontSize = fontSize;
                if (tbContinueToRight.FontSize != fontSize)
                {
                    tbContinueToRight.FontSize = fontSize;
                }
            }            
        }

        /// <summary>
        /// Shows the left and right line images according to their flags. Having both flags set, or
        /// an order that is done, hides both and logs a warning.
        /// </summary>
        private void SetArrowsMFY()
        {
            if (!(DataContext is IOrderViewModel orderVM)) { return; }

            if (orderVM.IsLeftArrowMFY && orderVM.IsRightArrowMFY || orderVM.IsDone)
            {
                Logger?.Warn($"Wrong params for arrow MFY for order {orderVM.Id}");
                imgLeftLine.IsVisible = false;
                imgRightLine.IsVisible = false;
                return;
            }
            if (!orderVM.IsLeftArrowMFY) { imgLeftLine.IsVisible = false; }
            else
            {
                imgLeftLine.IsVisible = true;
            }
            if (!orderVM.IsRightArrowMFY) { imgRightLine.IsVisible = false; }
            else
            {
                imgRightLine.IsVisible = true;
            }
        }

        /// <summary>
        /// Sizes the side line panels for the first part only, making their width equal to the
        /// measured header height. It does nothing until the header has been laid out.
        /// </summary>
        private void SetWidthLine()
        {

            var orderVM = DataContext as IOrderViewModel;

            if (orderVM == null)
            {
                return;
            }

            if (orderVM.CurrentPart != 1)
            {
                return;
            }

            var hightLine = grHead.Bounds.Height;

            if (hightLine <= 0)
            {
                return;
            }

            pnlLeftLine.Width = hightLine;

            pnlRightLine.Width = hightLine;
        }
    }
}
