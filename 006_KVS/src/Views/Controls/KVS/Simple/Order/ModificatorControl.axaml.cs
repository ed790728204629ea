/*
 * Renders one modifier line of an order dish from an IModificatorViewModel: the title, an amount,
 * up/down and right arrows, an optional icon, a group colour stripe and a frame for deleted items.
 * While the control is active, any change to the view model's Update property runs UpdateState on
 * the UI thread, which brings every child control into line with the model. The owning screen
 * sizes the line through SetHeight and SetFontSize. Every render measures a hidden "99" template
 * and posts matching widths to the amount, arrow and right-arrow columns, so all lines keep
 * aligned columns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.ReactiveUI;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using KVS.ViewModels.Interfaces.Kvs.Simple.Order;
using Avalonia.Threading;
using FrontLightning.Common.Cache;
using Splat;

namespace KVS.Views.Controls.KVS.Simple.Order;

public partial class ModificatorControl : ReactiveUserControl<IModificatorViewModel>
{
    /// <summary>
    /// Resolved from the Splat locator on first use and kept in a static field, so every instance
    /// shares one storage; if no service is registered the value stays null and icons are simply
    /// not loaded.
    /// </summary>
    protected static IImagesStorage ImagesStorage => imagesStorage ??= Locator.Current.GetService<IImagesStorage>();
    private static IImagesStorage imagesStorage;

    public ModificatorControl()
    {
        InitializeComponent();
        this.WhenActivated(disposable =>
        {
            this.WhenAnyValue(x => x.ViewModel.IsVisible)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    // The DataContext check skips the update while no modifier view model is
                    // attached, and the comparison avoids setting a property that already has the
                    // value.
                    if (DataContext is IModificatorViewModel model && model.IsVisible != IsVisible)
                        IsVisible = model.IsVisible;
                })
                .DisposeWith(disposable);

            // Update is only a trigger: any change to it re-applies the whole model through
            // UpdateState; ObserveOn makes sure the child controls are touched on the UI thread.
            this.WhenAnyValue(x => x.ViewModel.Update)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    UpdateState();
                })
                .DisposeWith(disposable);
        });
    }

    /// <summary>
    /// Widths are recalculated after every render, because the template's measured width only
    /// becomes known after layout and changes with the font size.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        CalcWidthForAmountAndRight();
    }

    /// <summary>
    /// oldGroupColor and oldImageSecond remember the last applied values, so a colour is parsed and
    /// an image fetched only when the model's value actually changes.
    /// </summary>
    private int marginGroup = 2;
    private string oldImageSecond = string.Empty;
    private string oldGroupColor = string.Empty;
    /// <summary>
    /// pnlMod gets whatever is left after the spacer panel: a height of 40 with the spacer's 5
    /// gives pnlMod 35; an unchanged height does nothing.
    /// </summary>
    public void SetHeight(double height)
    {
        if (Height != height)
        {
            Height = height;
            var newHeightMod = height - pnlInsideForCompensation.Height;
            pnlMod.Height = newHeightMod;
        }
    }

    private void UpdateState()
    {
        if (this.DataContext is IModificatorViewModel mod)
        {
            // A colour that changed is parsed as a hex value with "#" in front; a string that
            // fails to parse makes the stripe transparent, and the cache is updated either way, so
            // the same bad value is not parsed again.
            if (!string.IsNullOrEmpty(mod.GroupColor) && oldGroupColor != mod.GroupColor)
            {
                if (Color.TryParse("#" + mod.GroupColor, out var colorGroup))
                    brMod.BorderBrush = new SolidColorBrush(colorGroup, 1);
                else if (brMod.BorderBrush != Brushes.Transparent)
                    brMod.BorderBrush = Brushes.Transparent;

                oldGroupColor = mod.GroupColor;
            }
            // An empty colour clears both the stripe and the cache, so setting the same colour
            // again later re-applies it.
            if (string.IsNullOrEmpty(mod.GroupColor))
            {
                if (brMod.BorderBrush != Brushes.Transparent)
                    brMod.BorderBrush = Brushes.Transparent;

                if (oldGroupColor != string.Empty)
                    oldGroupColor = string.Empty;
            }
            // The 18-wide right edge is the group colour stripe; only a header line also gets a
            // 5-high top edge, which draws the group's colour across the top of the first line.
            if (mod.IsHeader)
            {
                if (brMod.BorderThickness.Top != 5)
                    brMod.BorderThickness = new Thickness(0, 5, 18, 0);
            }
            else
            {
                if (brMod.BorderThickness.Top != 0)
                    brMod.BorderThickness = new Thickness(0, 0, 18, 0);
            }
            // A header line gets the outer top gap of marginGroup and hides the spacer; the other
            // lines show the 5-high spacer in place of the header's top border, so their content
            // sits at the same height.
            if (mod.IsHeader)
            {
                if (Margin.Top != marginGroup)
                    Margin = new Thickness(0, marginGroup, 2, 0);
                if (pnlInsideForCompensation.IsVisible)
                    pnlInsideForCompensation.IsVisible = false;
            }
            else
            {
                if (Margin.Top != 0)
                    Margin = new Thickness(0, 0, 2, 0);
                if (!pnlInsideForCompensation.IsVisible)
                    pnlInsideForCompensation.IsVisible = true;
            }

            if (mod.IsStatusUp)
                imgUp.IsVisible = true;
            else
                imgUp.IsVisible = false;

            if (mod.IsStatusDown)
                imgDown.IsVisible = true;
            else
                imgDown.IsVisible = false;

            if (mod.IsVisibleRightRow)
                imgRight.IsVisible = true;
            else
                imgRight.IsVisible = false;

            // The title is always shown in upper case; a null or blank title becomes an empty
            // string.
            if (tbTitle.Text != mod.Title?.ToUpper())
                tbTitle.Text = !string.IsNullOrWhiteSpace(mod.Title) ? mod.Title.ToUpper() : string.Empty;
            // A main modifier shows its amount bold in the left column and hides the right arrow
            // panel there; other lines use the right arrow panel and show the amount next to the
            // title.
            if (mod.IsMainModificator)
            {
                if (pnlImgRight.IsVisible)
                    pnlImgRight.IsVisible = false;
                // A deleted main modifier always shows 0, whatever its amount.
                if (mod.IsDelete)
                {
                    if (tbAmount.Text != "0")
                        tbAmount.Text = "0";
                    if (!tbAmount.IsVisible)
                        tbAmount.IsVisible = true;
                    if (vbAmountForLongValue.IsVisible)
                        vbAmountForLongValue.IsVisible = false;
                }
                else
                {
                    // One or two digits go into tbAmount; three or more go into the Viewbox, which
                    // shrinks the text to the width of the "99" template. So 99 uses tbAmount and
                    // 100 uses the Viewbox.
                    if (mod.Amount.ToString().Length < 3)
                    {
                        if (tbAmount.Text != mod.Amount.ToString() && mod.Amount > 0)
                            tbAmount.Text = mod.Amount.ToString();
                    }
                    else
                    {
                        if (tbAmountForLongValue.Text != mod.Amount.ToString()  && mod.Amount > 0)
                            tbAmountForLongValue.Text = mod.Amount.ToString();
                    }

                    // Zero or negative amounts hide both amount controls, so nothing is shown in
                    // that column.
                    if (mod.Amount > 0)
                    {
                        if (mod.Amount.ToString().Length < 3)
                        {
                            if (!tbAmount.IsVisible)
                                tbAmount.IsVisible = true;

                            if (vbAmountForLongValue.IsVisible)
                                vbAmountForLongValue.IsVisible = false;
                        }
                        else
                        {
                            if (tbAmount.IsVisible)
                                tbAmount.IsVisible = false;

                            if (!vbAmountForLongValue.IsVisible)
                                vbAmountForLongValue.IsVisible = true;
                        }
                    }
                    else
                    {
                        if (tbAmount.IsVisible)
                            tbAmount.IsVisible = false;
                        if (vbAmountForLongValue.IsVisible)
                            vbAmountForLongValue.IsVisible = false;
                    }
                }
                if (tbModAmount.IsVisible)
                    tbModAmount.IsVisible = false;
                if (tbTitle.FontWeight != FontWeight.Bold)
                    tbTitle.FontWeight = FontWeight.Bold;
            }
            else
            {
                // For a non-main line the left column keeps only the arrow panel; the amount
                // appears in tbModAmount before the title and only when it is above zero.
                if (!pnlImgRight.IsVisible)
                    pnlImgRight.IsVisible = true;
                if (tbAmount.IsVisible)
                    tbAmount.IsVisible = false;
                if (vbAmountForLongValue.IsVisible)
                    vbAmountForLongValue.IsVisible = false;
                if (mod.Amount <= 0)
                {
                    if (tbModAmount.IsVisible)
                        tbModAmount.IsVisible = false;
                }
                else
                {
                    if (!tbModAmount.IsVisible)
                        tbModAmount.IsVisible = true;
                    if (tbModAmount.Text != mod.Amount.ToString())
                        tbModAmount.Text = mod.Amount.ToString();
                    if (tbTitle.FontWeight != FontWeight.Normal)
                        tbTitle.FontWeight = FontWeight.Normal;
                }
            }

            // Deleted items are greyed out and the title loses bold; other items are drawn in
            // black.
            if (mod.IsDelete)
            {
                if (tbTitle.Foreground != Brushes.Gray)
                    tbTitle.Foreground = Brushes.Gray;
                if (tbAmount.Foreground != Brushes.Gray)
                    tbAmount.Foreground = Brushes.Gray;
                if (tbAmountForLongValue.Foreground != Brushes.Gray)
                    tbAmountForLongValue.Foreground = Brushes.Gray;
                if (tbTitle.FontWeight != FontWeight.Normal)
                    tbTitle.FontWeight = FontWeight.Normal;
                if (tbModAmount.Foreground != Brushes.Gray)
                    tbModAmount.Foreground = Brushes.Gray;
            }
            else
            {
                if (tbTitle.Foreground != Brushes.Black)
                    tbTitle.Foreground = Brushes.Black;
                if (tbAmount.Foreground != Brushes.Black)
                    tbAmount.Foreground = Brushes.Black;
                if (tbAmountForLongValue.Foreground != Brushes.Black)
                    tbAmountForLongValue.Foreground = Brushes.Black;
                if (tbModAmount.Foreground != Brushes.Black)
                    tbModAmount.Foreground = Brushes.Black;
            }

            // brIsDel sits above the content with a high ZIndex and frames the whole line of a
            // deleted item.
            if (brIsDel.IsVisible != mod.IsDelete)
                brIsDel.IsVisible = mod.IsDelete;

            // The icon is fetched from storage only when its key changes; an empty key hides the
            // icon but keeps the cached key.
            if (!string.IsNullOrEmpty(mod.ImageMod))
            {
                if (mod.ImageMod != oldImageSecond)
                {
                    oldImageSecond = mod.ImageMod;
                    imgMod.Source = ImagesStorage?.Get(mod.ImageMod);
                }
                if (!imgMod.IsVisible)
                    imgMod.IsVisible = true;
            }
            else
            {
                if (imgMod.IsVisible)
                    imgMod.IsVisible = false;
            }

            if(mod.IsVisible != IsVisible)
                IsVisible = mod.IsVisible;
        }
    }

    /// <summary>
    /// Zero or negative sizes are ignored. The hidden template is resized as well, so the next
    /// render sizes the columns for the new font.
    /// </summary>
    public void SetFontSize(double fontSize)
    {
        if (fontSize <= 0)
            return;
        
        if (tbAmountTemplate.FontSize != fontSize)
            tbAmountTemplate.FontSize = fontSize;
        if (tbAmount.FontSize != fontSize)
            tbAmount.FontSize = fontSize;
        if (tbTitle.FontSize != fontSize)
            tbTitle.FontSize = fontSize;
        if (tbModAmount.FontSize != fontSize)
            tbModAmount.FontSize = fontSize;
    }

    /// <summary>
    /// tbAmountTemplate is a bold, transparent "99" whose measured width sets the width of one
    /// two-digit amount. With a template width of 20, the amount controls and the arrow panel get
    /// 20 and the right arrow panel gets 30.
    /// </summary>
    private void CalcWidthForAmountAndRight()
    {
        var wf = tbAmountTemplate.Bounds.Width;
        if (tbAmount.Width != wf || vbAmountForLongValue.Width != wf)
        {
            // The new widths are posted rather than set inside Render, so the layout change takes
            // effect after the current pass; a zero width, as before the first layout, is skipped.
            if(wf > 0)
                Dispatcher.UIThread.Post(() => {
                    tbAmount.Width = vbAmountForLongValue.Width = wf;
                });
        }
        // The right arrow column is one and a half times the amount width.
        var wfPnlRight = wf + (wf / 2);
        if (pnlImgRight.Width != wfPnlRight)
        {
            if(wfPnlRight > 0)
                Dispatcher.UIThread.Post(() => {
                    pnlImgRight.Width = wfPnlRight;
                });
        }
        var wfPnlImgUpAndDown = wf;
        if (pnlImgUpAndDown.Width != wfPnlImgUpAndDown)
        {
            if (wfPnlImgUpAndDown > 0)
                Dispatcher.UIThread.Post(() => {
                    pnlImgUpAndDown.Width = wfPnlImgUpAndDown;
                });
        }
    }
}
