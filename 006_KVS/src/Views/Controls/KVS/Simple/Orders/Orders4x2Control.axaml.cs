// Ported from the KvsLego cut (Views/Controls/KVSLego/Simple/Orders/Orders4x2Control) for the KVS order grid.
using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using KVS.ViewModels.Interfaces.Kvs.Simple.Orders;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace KVS.Views.Controls.KVS.Simple.Orders
{
    public partial class Orders4x2Control : ReactiveUserControl<IOrdersViewModel>
    {
        public Orders4x2Control()
        {
            // The named controls used below come from the XAML loaded here, so this call has to
            // stay first.
            InitializeComponent();
            // Adds imgDel controls to each tile's ControlRefs: three to the first tile of a row,
            // two to the second, one to the third and none to the fourth, the same in both rows.
            this.oc11.ControlRefs.Add(this.imgDel12);
            this.oc11.ControlRefs.Add(this.imgDel13);
            this.oc11.ControlRefs.Add(this.imgDel14);
            this.oc12.ControlRefs.Add(this.imgDel22);
            this.oc12.ControlRefs.Add(this.imgDel23);
            this.oc13.ControlRefs.Add(this.imgDel32);
            this.oc21.ControlRefs.Add(this.imgDel52);
            this.oc21.ControlRefs.Add(this.imgDel53);
            this.oc21.ControlRefs.Add(this.imgDel54);
            this.oc22.ControlRefs.Add(this.imgDel62);
            this.oc22.ControlRefs.Add(this.imgDel63);
            this.oc23.ControlRefs.Add(this.imgDel72);

            // The subscription lives only while the view is active. DisposeWith ends it on
            // deactivation, so a detached view stops reacting to its view model.
            this.WhenActivated(disposable => {
                // Fires on activation and whenever the view model or its Update stamp changes. All
                // other grid values are read only at that moment, and ObserveOn moves the work to
                // the UI thread that the controls require.
                this.WhenAnyValue(x => x.ViewModel.Update)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(_ => {
                        // A DataContext that is not an IOrdersViewModel, or one with null Orders,
                        // hides the whole grid.
                        if (this.DataContext is IOrdersViewModel viewModel && (viewModel.Orders != null))
                        {
                            // Only a 4 by 2 layout is drawn here. Any other shape, such as 3 by 2,
                            // hides this control.
                            if (viewModel.Columns == 4 && viewModel.Rows == 2)
                            {
                                // All eight tiles get the same three sizes on every update, even
                                // when the sizes have not changed.
                                this.oc11.SetFontSize(viewModel.FontSizeHeader, viewModel.FontSizeFooter, viewModel.FontSize);
                                this.oc12.SetFontSize(viewModel.FontSizeHeader, viewModel.FontSizeFooter, viewModel.FontSize);
                                this.oc13.SetFontSize(viewModel.FontSizeHeader, viewModel.FontSizeFooter, viewModel.FontSize);
                                this.oc14.SetFontSize(viewModel.FontSizeHeader, viewModel.FontSizeFooter, viewModel.FontSize);
                                this.oc21.SetFontSize(viewModel.FontSizeHeader, viewModel.FontSizeFooter, viewModel.FontSize);
                                this.oc22.SetFontSize(viewModel.FontSizeHeader, viewModel.FontSizeFooter, viewModel.FontSize);
                                this.oc23.SetFontSize(viewModel.FontSizeHeader, viewModel.FontSizeFooter, viewModel.FontSize);
                                this.oc24.SetFontSize(viewModel.FontSizeHeader, viewModel.FontSizeFooter, viewModel.FontSize);

                                // Each tile is told to show RowsCount modifier rows.
                                this.oc11.SetNumberOfModifiers(viewModel.RowsCount);
                                this.oc12.SetNumberOfModifiers(viewModel.RowsCount);
                                this.oc13.SetNumberOfModifiers(viewModel.RowsCount);
                                this.oc14.SetNumberOfModifiers(viewModel.RowsCount);
                                this.oc21.SetNumberOfModifiers(viewModel.RowsCount);
                                this.oc22.SetNumberOfModifiers(viewModel.RowsCount);
                                this.oc23.SetNumberOfModifiers(viewModel.RowsCount);
                                this.oc24.SetNumberOfModifiers(viewModel.RowsCount);

                                // Checking first avoids setting IsVisible when it already holds
                                // the wanted value.
                                if (!this.IsVisible)
                                {
                                    this.IsVisible = true;
                                }
                                // Orders[0] to [3] go to the first row's tiles and [4] to [7] to
                                // the second. A tile is rebound only when its slot holds another
                                // instance. With five orders, the last three tiles keep whatever
                                // DataContext they had before.
                                if ((viewModel.Orders.Length > 0) && (oc11.DataContext != viewModel.Orders[0]))
                                {
                                    this.oc11.DataContext = viewModel.Orders[0];
                                }
                                if ((viewModel.Orders.Length > 1) && (this.oc12.DataContext != viewModel.Orders[1]))
                                {
                                    this.oc12.DataContext = viewModel.Orders[1];
                                }
                                if ((viewModel.Orders.Length > 2) && (this.oc13.DataContext != viewModel.Orders[2]))
                                {
                                    this.oc13.DataContext = viewModel.Orders[2];
                                }
                                if ((viewModel.Orders.Length > 3) && (this.oc14.DataContext != viewModel.Orders[3]))
                                {
                                    this.oc14.DataContext = viewModel.Orders[3];
                                }
                                if ((viewModel.Orders.Length > 4) && (this.oc21.DataContext != viewModel.Orders[4]))
                                {
                                    this.oc21.DataContext = viewModel.Orders[4];
                                }
                                if ((viewModel.Orders.Length > 5) && (this.oc22.DataContext != viewModel.Orders[5]))
                                {
                                    this.oc22.DataContext = viewModel.Orders[5];
                                }
                                if ((viewModel.Orders.Length > 6) && (this.oc23.DataContext != viewModel.Orders[6]))
                                {
                                    this.oc23.DataContext = viewModel.Orders[6];
                                }
                                if ((viewModel.Orders.Length > 7) && (this.oc24.DataContext != viewModel.Orders[7]))
                                {
                                    this.oc24.DataContext = viewModel.Orders[7];
                                }
                            }
                            else
                            {
                                // A layout other than 4 by 2 hides this grid.
                                if (this.IsVisible) 
                                {
                                    this.IsVisible = false;
                                }
                            }                            
                        }
                        else
                        {
                            // A missing view model or missing Orders also hides it.
                            if (this.IsVisible)
                            {
                                this.IsVisible = false;
                            }
                        }
                    }).DisposeWith(disposable);
            });
        }
    }
    
}
