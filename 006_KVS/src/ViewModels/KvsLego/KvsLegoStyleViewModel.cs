/*
 * Copies the full-screen flag and grid capacity from a window update into properties that raise
 * change notifications. Nothing in this class sets `UpdatedGrid`.
 */
using System;
using FrontLightning.Common.Models.Interfaces;
using KVS.ViewModels.Interfaces.KvsLego;
using ReactiveUI;

namespace KVS.ViewModels.KvsLego;

public class KvsLegoStyleViewModel : ReactiveObject, IKvsLegoStyleViewModel
{
    private DateTime updatedGrid;
    private bool? isFullScreen;
    private int maxOrdersCount;

    public DateTime UpdatedGrid
    {
        get => updatedGrid;
        set => this.RaiseAndSetIfChanged(ref updatedGrid, value);
    }

    public bool IsFullScreen
    {
        // Until the first assignment the backing value is null, and the getter reports true.
        get => isFullScreen ?? true;
        set => this.RaiseAndSetIfChanged(ref isFullScreen, value);
    }
    public int MaxOrdersCount
    {
        get => maxOrdersCount;
        set => this.RaiseAndSetIfChanged(ref maxOrdersCount, value);
    }


    public void ManualUpdate(IWindowInfoBase info)
    {
        // Other info types leave all values unchanged.
        if (info is KVS.Models.Interfaces.IWindowInfo window)
        {
            IsFullScreen = window.IsFullScreen;
            // Capacity is the grid size, e.g. 2 rows by 4 columns gives 8 orders.
            MaxOrdersCount = window.Zoom.Rows * window.Zoom.Columns;
        }
    }
}
