// Ported from the KvsLego cut (Views/Controls/KVSLego/ZoneCLegoControl) for the KVS status strip.
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using Avalonia.ReactiveUI;
using ReactiveUI;
using Avalonia.Controls;
using Avalonia.Input;
using KVS.ViewModels.Interfaces.Kvs;
using Constants = Brarovo.Front.Api.Lightning.Domain.Constants;

namespace KVS.Views.Controls.KVS;

public partial class ZoneCControl : ReactiveUserControl<IZoneCViewModel>
{
  public ZoneCControl()
  {
    this.InitializeComponent();
    this.WhenActivated(disposable =>
    {
      // Статус пульта
      this.WhenAnyValue(x => x.ViewModel!.RemoteControllerStatus)
        .ObserveOn(RxApp.MainThreadScheduler)
        .Subscribe(e =>
        {
          if (string.IsNullOrWhiteSpace(e))
          {
            if (lbRemoteControl.IsVisible)
              lbRemoteControl.IsVisible = false;
          }
          else if (!lbRemoteControl.IsVisible)
            lbRemoteControl.IsVisible = true;
        }).DisposeWith(disposable);
      // Средний чек за смену
      this.WhenAnyValue(x => x.ViewModel!.CurrentAverage)
        .ObserveOn(RxApp.MainThreadScheduler)
        .Subscribe(e =>
        {
          if (string.IsNullOrWhiteSpace(e))
          {
            if (lbAverage.IsVisible)
              lbAverage.IsVisible = false;
          }
          else if (!lbAverage.IsVisible)
            lbAverage.IsVisible = true;
        }).DisposeWith(disposable);
    });
  }

  private void WorkStatusTapped(object? sender, TappedEventArgs e)
  {
    if (DataContext is IZoneCViewModel vm)
    {
      var value = ((string)WorkStatusLabel.Content) != "ВКЛ";
      vm.SendAction(Constants.IdOperations.LockOrUnlockFrontApp, value);
    }
  }
}
