/*
 * Drives a six-cell order grid from an orders view model. Each change of the view model's Update
 * value runs the handler on the UI thread. The handler hides the panel unless the layout is 3
 * columns by 2 rows; otherwise it pushes font sizes and a row count into every cell and binds
 * orders to cells. Overlay images are handed to the cell in the column where they start, and the
 * last column gets none.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using KVS.ViewModels.Interfaces.Kvs.Simple.Orders;
using KVS.Views.Controls.KVS.Simple.Order;
using ReactiveUI;

namespace KVS.Views.Controls.KVS.Simple.Orders;

public partial class Orders3x2Control : ReactiveUserControl<IOrdersViewModel>
{
    public Orders3x2Control()
    {
        InitializeComponent();

        // Both row-0 overlays start in column 0: imgDel12 spans two columns and imgDel13 spans all
        // three.
        oc11.ControlRefs.Add(imgDel12);
        oc11.ControlRefs.Add(imgDel13);
        
        // imgDel22 starts at column 1 and spans to column 2.
        oc12.ControlRefs.Add(imgDel22);
        
        // Row 1 follows the same pattern: imgDel42 spans two columns and imgDel43 spans three.
        oc21.ControlRefs.Add(imgDel42);
        oc21.ControlRefs.Add(imgDel43);
        
        oc22.ControlRefs.Add(imgDel52);
        
        // The subscription exists only while the control is active and is disposed on
        // deactivation.
        this.WhenActivated(disposable =>
        {
            this
                .WhenAnyValue(x => x.ViewModel.Update)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    // A missing view model or a null order array hides the panel.
                    if (DataContext is not IOrdersViewModel vm || vm.Orders == null)
                    {
                        if (IsVisible)
                            IsVisible = false;
                        return;
                    }

                    if (vm is {Columns: 3, Rows: 2})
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
                            IsVisible = true;

                        // Order i goes to cell i in row-major order, so index 3 goes to oc21. The
                        // reference check skips cells whose order object has not changed, which
                        // avoids a needless rebind.
                        if (vm.Orders.Length != 0 && oc11.DataContext != vm.Orders[0])
                            oc11.DataContext = vm.Orders[0];
                        if (vm.Orders.Length > 1 && oc12.DataContext != vm.Orders[1])
                            oc12.DataContext = vm.Orders[1];
                        if (vm.Orders.Length > 2 && oc13.DataContext != vm.Orders[2])
                            oc13.DataContext = vm.Orders[2];
                        if (vm.Orders.Length > 3 && oc21.DataContext != vm.Orders[3])
                            oc21.DataContext = vm.Orders[3];
                        if (vm.Orders.Length > 4 && oc22.DataContext != vm.Orders[4])
                            oc22.DataContext = vm.Orders[4];
                        if (vm.Orders.Length > 5 && oc23.DataContext != vm.Orders[5])
                            oc23.DataContext = vm.Orders[5];
                    }
                    else if (IsVisible)
                        IsVisible = false;
                })
                .DisposeWith(disposable);
        });
    }
}
