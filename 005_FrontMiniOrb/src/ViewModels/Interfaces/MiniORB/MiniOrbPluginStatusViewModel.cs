/*
 * Turns the plugin component statuses of an incoming window info into LoadingComponent items for
 * display. ManualUpdate rebuilds the list on every call. It stamps Updated with the current time
 * when there is something to show, or when the item count or the visibility changed. Of these
 * members, only Updated raises a change notification.
 */
using System;
using System.Collections.Generic;
using LoadingStatus.UI.DataTypes;
using ReactiveUI;
using FrontLightning.CommonMiniOrb.ViewModels.Interfaces.Base;
using FrontLightning.CommonMiniOrb.Models.Interfaces;
using FrontMiniOrb.Models.Interfaces;

namespace FrontMiniOrb.ViewModels.Interfaces.MiniORB
{
    public class MiniOrbPluginStatusViewModel : ReactiveObject, IMiniOrbPluginStatusViewModel
    {
        #region Properties
        public bool IsShow { get; set; }

        private DateTime updated;
        public DateTime Updated //Получение времени последнего обновления
        {
            get => updated;
            set => this.RaiseAndSetIfChanged(ref updated, value);
        }
        public List<ILoadingComponent> ComponentStatuses { get; set; } = new();
        #endregion Properties

        public void ManualUpdate(IWindowInfoBase info)
        {
            var updated = false;
            var isShow = false;
            var loadingComponents = new List<ILoadingComponent>();
            // Matches only an IWindowInfo whose PluginStatus is non-null and holds at least one
            // component. Anything else, including null, leaves the list empty and hides the panel.
            if (info is IWindowInfo { PluginStatus: {ComponentStatuses.Length: > 0 } pluginStatus } _)
            {
                isShow = true;
                updated = true;
                foreach (var statusInfo in pluginStatus.ComponentStatuses)
                {
                    var status = new LoadingComponent
                    {
                        Title = statusInfo.Title,
                        Status = statusInfo.Status,
                        Color = statusInfo.Color,
                        Messages = statusInfo.Messages
                    };
                    loadingComponents.Add(status);
                }
            }
            else
            {
                isShow = false;
            }

            // Example: two items were shown before and none come now, so 2 != 0 and the change to
            // hidden is still stamped.
            if (ComponentStatuses.Count != loadingComponents.Count || isShow != IsShow)
            {
                updated = true;
            }

            ComponentStatuses = loadingComponents;
            IsShow = isShow;

            if (updated)
            {
                Updated = DateTime.Now;
            }
        }
    }
}
