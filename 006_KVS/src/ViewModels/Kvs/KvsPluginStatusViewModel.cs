/*
 * Turns the plugin component statuses of a window update into display items and a show flag for
 * the loading-status view. ManualUpdate rebuilds the list on every call. It stamps Updated only
 * when something shown could have changed, and that property is the only one here that raises a
 * change notification.
 */
using KVS.ViewModels.Interfaces.Kvs;
using LoadingStatus.UI.DataTypes;
using ReactiveUI;
using System;
using System.Collections.Generic;
using FrontLightning.Common.Models.Interfaces;
using KVS.Models.Interfaces;

namespace KVS.ViewModels.Kvs
{
    public class KvsPluginStatusViewModel : ReactiveObject, IKvsPluginStatusViewModel
    {
        /// <summary>
        /// Plain auto-property with no change notification; views learn of a new value through
        /// Updated.
        /// </summary>
        public bool IsShow { get; set; }

        /// <summary>
        /// Replaced by a new list on each ManualUpdate rather than edited in place.
        /// </summary>
        public List<ILoadingComponent> ComponentStatuses { get; set; } = new List<ILoadingComponent>();

        private DateTime updated;

        public DateTime Updated
        {
            get => updated;
            set => this.RaiseAndSetIfChanged(ref updated, value);
        }

        /// <summary>
        /// Any info that is not IWindowInfo, including null, leaves the list empty and IsShow
        /// false. This clears a panel that was showing.
        /// </summary>
        public void ManualUpdate(IWindowInfoBase info)
        {
            var isChanged = false;
            var displayAtOK = false;
            var statuses = new List<ILoadingComponent>();
            if (info is IWindowInfo windowInfo)
            {
                // A non-empty status set always counts as a change, even when its items equal the
                // previous ones.
                if (windowInfo.PluginStatus != null && windowInfo.PluginStatus.ComponentStatuses.Length > 0)
                {
                    displayAtOK = true;
                    isChanged = true;
                    foreach (var status in windowInfo.PluginStatus.ComponentStatuses)
                    {
                        statuses.Add(new LoadingComponent()
                        {
                            Title = status.Title,
                            Status = status.Status,
                            Color = status.Color,
                            Messages = status.Messages
                        });
                    }
                }
                else
                {
                    displayAtOK = false;
                }
            }

            // Example: two components were shown and PluginStatus is now null, so 0 != 2 and
            // Updated is stamped.
            if (ComponentStatuses.Count != statuses.Count || displayAtOK != IsShow)
                isChanged = true;
            ComponentStatuses = statuses;

            IsShow = displayAtOK;

            if (isChanged)
                Updated = DateTime.Now;
        }
    }
}
