/*
 * Shows up to four orders in a two-by-two grid of order tiles, driven by changes to the view
 * model's Update property. Each change is handled on the UI thread: when Orders is non-null and
 * the layout is two rows by two columns, it applies font sizes and modifier counts to every tile,
 * makes the panel visible and gives each tile its order by index. Otherwise the panel hides. The
 * subscription lasts only while the control is activated.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using KVS.ViewModels.Interfaces.Kvs.Simple.Orders;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace KVS.Views.Controls.KVS.Simple.Orders;

public partial class Orders2x2Control : ReactiveUserControl<IOrdersViewModel>
{
    public Orders2x2Control()
    {
        InitializeComponent();
        // Each left tile gets the cancel-order image that spans its row: imgDel12 for row 0 and
        // imgDel32 for row 1.
        oc11.ControlRefs.Add(imgDel12);
        oc21.ControlRefs.Add(imgDel32);

        // Disposing with the activation scope ends the subscription when the control is
        // deactivated.
        this.WhenActivated(disposable =>
        {
            this.WhenAnyValue(x => x.ViewModel.Update)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    if (DataContext is IOrdersViewModel v && v.Orders != null)
                    {
                        if (v.Columns == 2 && v.Rows == 2)
                        {
                            // Sizes and modifier counts are applied again on every Update, even
                            // when no order has changed.
                            oc11.SetFontSize(v.FontSizeHeader, v.FontSizeFooter, v.FontSize);
                            oc12.SetFontSize(v.FontSizeHeader, v.FontSizeFooter, v.FontSize);
                            oc21.SetFontSize(v.FontSizeHeader, v.FontSizeFooter, v.FontSize);
                            oc22.SetFontSize(v.FontSizeHeader, v.FontSizeFooter, v.FontSize);

                            oc11.SetNumberOfModifiers(v.RowsCount);
                            oc12.SetNumberOfModifiers(v.RowsCount);
                            oc21.SetNumberOfModifiers(v.RowsCount);
                            oc22.SetNumberOfModifiers(v.RowsCount);

                            if (!IsVisible)
                                IsVisible = true;

                            // Tiles map in row-major order, so three orders fill oc11, oc12 and
                            // oc21. Reassignment happens only when the instance differs.
                            if (v.Orders.Length >= 1 && oc11.DataContext != v.Orders[0])
                                oc11.DataContext = v.Orders[0];
                            if (v.Orders.Length >= 2 && oc12.DataContext != v.Orders[1])
                                oc12.DataContext = v.Orders[1];
                            if (v.Orders.Length >= 3 && oc21.DataContext != v.Orders[2])
                                oc21.DataContext = v.Orders[2];
                            if (v.Orders.Length >= 4 && oc22.DataContext != v.Orders[3])
                                oc22.DataContext = v.Orders[3];
                        }
                        else
                        {
                            // Any other grid size belongs to a different panel, so this one hides.
                            if (IsVisible)
                                IsVisible = false;
                            return;
                        }
                    }
                    else
                    {
                        if (IsVisible)
                            IsVisible = false;
                        return;
                    }
                })
                .DisposeWith(disposable);

        });
    }
}
