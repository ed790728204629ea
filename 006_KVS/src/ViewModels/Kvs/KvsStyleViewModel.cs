/*
 * Sets the order grid's full-screen flag and its capacity from each window update. Other kinds of
 * window info are ignored.
 */
using KVS.Models.Interfaces;
using KVS.ViewModels.Interfaces.Kvs;
using ReactiveUI;
using System;
using FrontLightning.Common.Models.Interfaces;

namespace KVS.ViewModels.Kvs
{
    public class KvsStyleViewModel : ReactiveObject, IKvsStyleViewModel
    {
        private DateTime updatedGrid;

        public DateTime UpdatedGrid
        {
            get => updatedGrid;
            set => this.RaiseAndSetIfChanged(ref updatedGrid, value);
        }

        /// <summary>
        /// Nullable, so IsFullScreen reads true until the first update assigns a value.
        /// </summary>
        private bool? isFullScreen;

        public bool IsFullScreen
        {
            get => isFullScreen ?? true;
            set => this.RaiseAndSetIfChanged(ref isFullScreen, value);
        }

        private int maxOrdersCount;

        public int MaxOrdersCount
        {
            get => maxOrdersCount;
            set => this.RaiseAndSetIfChanged(ref maxOrdersCount, value);
        }

        public void ManualUpdate(IWindowInfoBase info)
        {
            if (info is IWindowInfo kvsWindowInfo)
            {
                IsFullScreen = kvsWindowInfo.IsFullScreen;
                // The capacity is the number of grid cells: 3 rows and 4 columns give 12.
                MaxOrdersCount = kvsWindowInfo.Zoom.Rows * kvsWindowInfo.Zoom.Columns;
            }
        }
    }
}
