/*
 * Shows up to six orders in a three-column, two-row grid of child order controls, refreshed
 * whenever the view model's Update value changes. On each change, on the UI thread, it checks for
 * a view model with orders and a 3x2 layout. If both hold, it pushes font sizes and modifier
 * counts to all six cells, makes itself visible, and points each cell at the order with its index.
 * Otherwise it hides itself. The subscription exists only while the control is activated and is
 * disposed on deactivation.
 */
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using KVS.ViewModels.Interfaces.KvsLego.Simple.Orders;
using ReactiveUI;
using System;
using System.Collections.Concurrent;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace KVS.Views.Controls.KVSLego.Simple.Orders;

public partial class Orders3x2Control : ReactiveUserControl<IOrdersViewModel>
{
    public Orders3x2Control()
    {
        InitializeComponent();

        // Adds delete images to the ControlRefs of oc11, oc12, oc21 and oc22, while oc13 and oc23
        // get none.
        oc11.ControlRefs.Add(imgDel12);
        oc11.ControlRefs.Add(imgDel13);

        oc12.ControlRefs.Add(imgDel22);

        oc21.ControlRefs.Add(imgDel42);
        oc21.ControlRefs.Add(imgDel43);

        oc22.ControlRefs.Add(imgDel52);

        this.WhenActivated(disposable =>
        {
            // WhenAnyValue also emits the current value, so the grid fills once on activation.
            // ObserveOn is needed because the handler sets properties on child controls.
            this.WhenAnyValue(x => x.ViewModel.Update)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    // A null Orders array or a DataContext that is not an IOrdersViewModel hides
                    // the control.
                    if (DataContext is IOrdersViewModel vm && vm.Orders != null)
                    {
                        // Any layout other than exactly 3 columns by 2 rows hides this control.
                        if (vm.Columns == 3 && vm.Rows == 2)
                        {
                            oc11.SetFontSize(vm.FontSizeHeader, vm.FontSizeFooter, vm.FontSize);
                            oc12.SetFontSize(vm.FontSizeHeader, vm.FontSizeFooter, vm.FontSize);
                            oc13.SetFontSize(vm.FontSizeHeader, vm.FontSizeFooter, vm.FontSize);
                            oc21.SetFontSize(vm.FontSizeHeader, vm.FontSizeFooter, vm.FontSize);
                            oc22.SetFontSize(vm.FontSizeHeader, vm.FontSizeFooter, vm.FontSize);
                            oc23.SetFontSize(vm.FontSizeHeader, vm.FontSizeFooter, vm.FontSize);

                            oc11.SetNumberOfModifiers(vm.RowsCount);
                            oc12.SetNumberOfModifiers(vm.RowsCount);
                            oc13.SetNumberOfModifiers(vm.RowsCount);
                            oc21.SetNumberOfModifiers(vm.RowsCount);
                            oc22.SetNumberOfModifiers(vm.RowsCount);
                            oc23.SetNumberOfModifiers(vm.RowsCount);

                            if (!IsVisible)
                            {
                                IsVisible = true;
                            }

                            // Cells map to orders in row-major order: oc11 to oc13 take indexes 0
                            // to 2, and oc21 to oc23 take 3 to 5. With only four orders, oc22 and
                            // oc23 keep whatever DataContext they already had. A cell's
                            // DataContext is reassigned only when its reference differs from the
                            // order at that index.
                            if (vm.Orders.Length > 0 && oc11.DataContext != vm.Orders[0])
                            {
                                oc11.DataContext = vm.Orders[0];
                            }
                            if (vm.Orders.Length > 1 && oc12.DataContext != vm.Orders[1])
                            {
                                oc12.DataContext = vm.Orders[1];
                            }
                            if (vm.Orders.Length > 2 && oc13.DataContext != vm.Orders[2])
                            {
                                oc13.DataContext = vm.Orders[2];
                            }
                            if (vm.Orders.Length > 3 && oc21.DataContext != vm.Orders[3])
                            {
                                oc21.DataContext = vm.Orders[3];
                            }
                            if (vm.Orders.Length > 4 && oc22.DataContext != vm.Orders[4])
                            {
                                oc22.DataContext = vm.Orders[4];
                            }
                            if (vm.Orders.Length > 5 && oc23.DataContext != vm.Orders[5])
                            {
                                oc23.DataContext = vm.Orders[5];
                            }
                        }
                        else
                        {
                            // Hides the control only if it is visible, so a hidden control is not
                            // written again.
                            if (IsVisible)
                            {
                                IsVisible = false;
                            }
                        }
                    }
                    else
                    {
                        if (IsVisible)
                        {
                            IsVisible = false;
                        }
                    }
                })
                .DisposeWith(disposable);
        });
    }
}
