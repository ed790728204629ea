/*
 * Turns the plugin component statuses carried by a window update into `LoadingComponent` items,
 * and changes a timestamp so the view can redraw. `ManualUpdate` rebuilds the whole list on each
 * call and sets `IsShow`. It sets `Updated` to `DateTime.Now` only when components arrived or when
 * the item count or visibility changed. `IsShow` and `ComponentStatuses` are plain auto-properties
 * that raise no change notification, so `Updated` is the only signal a view gets.
 */
using System;
using System.Collections.Generic;
using FrontLightning.Common.Models.Interfaces;
using KVS.ViewModels.Interfaces.KvsLego;
using LoadingStatus.UI.DataTypes;
using ReactiveUI;


namespace KVS.ViewModels.KvsLego;

public class KvsLegoPluginStatusViewModel : ReactiveObject, IKvsLegoPluginStatusViewModel
{
    #region Fields

    private DateTime updated;
    
    #endregion

    #region Properties
    public bool IsShow { get; set; }
    
    public DateTime Updated
    {
        get => updated;
        set => this.RaiseAndSetIfChanged(ref updated, value);
    }

    #endregion

    #region Public methods

    public void ManualUpdate(IWindowInfoBase info)
    {
        // This local flag hides the field of the same name; only the `Updated` property writes the
        // field.
        var updated = false;
        var show = false;
        List<ILoadingComponent> components = [];
        // Any other info type leaves the list empty and `show` false, so the panel is cleared and
        // hidden.
        if (info is KVS.Models.Interfaces.IWindowInfo window)
        {
            if (window.PluginStatus != null && window.PluginStatus.ComponentStatuses.Length > 0)
            {
                show = true;
                updated = true;
                foreach (var status in window.PluginStatus.ComponentStatuses)
                {
                    ILoadingComponent newItem = new LoadingComponent();
                    newItem.Title = status.Title;
                    newItem.Status = status.Status;
                    newItem.Color = status.Color;
                    newItem.Messages = status.Messages;
                    components.Add(newItem);
                }
            }
            else
            {
                show = false;
            }
        }

        // Условия обновления VM
        if (this.ComponentStatuses.Count != components.Count || show != this.IsShow)
        {
            // Example: the previous list held 3 items and this update brings none, so 3 != 0
            // forces a refresh even though `updated` was false.
            updated = true;
        }

        this.ComponentStatuses = components;
        this.IsShow = show;

        // Обновление VM
        if (updated)
        {
            this.Updated = DateTime.Now;
        }
    }

    /// <summary>
    /// Replaced as a whole on each update, never changed in place.
    /// </summary>
    public List<ILoadingComponent> ComponentStatuses { get; set; } = [];

    #endregion
}
