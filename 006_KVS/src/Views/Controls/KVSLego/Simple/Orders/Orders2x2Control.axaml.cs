/*
 * Shows up to four orders in a two-by-two grid of cells (oc11, oc12, oc21, oc22) and keeps them in
 * step with the view model. While the control is active, each change of the view model's Update
 * value triggers a refresh on the UI thread. The refresh sets font sizes and modifier counts on
 * the cells, binds each order to its cell, and shows the control only when the layout is two
 * columns by two rows.
 */
using System;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using KVS.ViewModels.Interfaces.KvsLego.Simple.Orders;

namespace KVS.Views.Controls.KVSLego.Simple.Orders;


public partial class Orders2x2Control : ReactiveUserControl<IOrdersViewModel>
{
    public Orders2x2Control()
    {
        InitializeComponent();

        // These references are added once, at construction, before any activation.
        oc11.ControlRefs.Add(imgDel12);
        oc21.ControlRefs.Add(imgDel32);

        this.WhenActivated(disposable =>
        {
            // Control properties are touched in the callback, so it is moved to the main thread;
            // the subscription is disposed when the control deactivates.
            _ = this.WhenAnyValue(x => x.ViewModel.Update)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                    {
                        // Reads DataContext rather than ViewModel; a missing view model or null
                        // Orders hides the control.
                        if (DataContext is IOrdersViewModel vm && vm.Orders != null)
                            if (vm.Columns == 2 && vm.Rows == 2)
                            {
                                oc11.SetFontSize(vm.FontSizeHeader, vm.FontSizeFooter, vm.FontSize);
                                oc12.SetFontSize(vm.FontSizeHeader, vm.FontSizeFooter, vm.FontSize);
                                oc21.SetFontSize(vm.FontSizeHeader, vm.FontSizeFooter, vm.FontSize);
                                oc22.SetFontSize(vm.FontSizeHeader, vm.FontSizeFooter, vm.FontSize);

                                oc11.SetNumberOfModifiers(vm.RowsCount);
                                oc12.SetNumberOfModifiers(vm.RowsCount);
                                oc21.SetNumberOfModifiers(vm.RowsCount);
                                oc22.SetNumberOfModifiers(vm.RowsCount);

                                if (!IsVisible)
                                    IsVisible = true;

                                // Cells past the array's length keep their previous DataContext:
                                // with three orders, oc22 is left unchanged. A cell is reassigned
                                // only when its reference differs.
                                if (vm.Orders.Length > 0 && oc11.DataContext != vm.Orders[0])
                                    oc11.DataContext = vm.Orders[0];

                                if (vm.Orders.Length > 1 && oc12.DataContext != vm.Orders[1])
                                    oc12.DataContext = vm.Orders[1];

                                if (vm.Orders.Length > 2 && oc21.DataContext != vm.Orders[2])
                                    oc21.DataContext = vm.Orders[2];

                                if (vm.Orders.Length > 3 && oc22.DataContext != vm.Orders[3])
                                    oc22.DataContext = vm.Orders[3];
                            } else
                            {
                                if (IsVisible)
                                    IsVisible = false;
                            }
                        else
                        if (IsVisible)
                            IsVisible = false;
                    }
                )
                .DisposeWith(disposable);
        });
    }
}
