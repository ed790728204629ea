/*
 * Holds the display state of one order modifier row as ReactiveUI properties. ManualUpdate
 * refreshes the row from an incoming info object in three steps. It first checks whether any
 * displayed field differs, then copies the fields and derives IsVisible, and finally moves the
 * Update timestamp forward only for a visible row that actually changed. A view can watch Update
 * to tell when a shown row has new content, while IsVisible decides whether the row is shown at
 * all.
 */
using FrontLightning.Common.Models.Interfaces;
using KVS.ViewModels.Interfaces.Kvs.Simple.Order;
using System;
using ReactiveUI;
using KVS.Models.Interfaces;
using KVS.Models.Interfaces.Base;

namespace KVS.ViewModels.Kvs.Simple.Order
{
    /// <inheritdoc/>
    public class ModificatorViewModel : ReactiveObject, IModificatorViewModel, Interfaces.KvsLego.Simple.Order.IModificatorViewModel
    {
        /// <summary>
        /// Amount
        /// </summary>
        private int amount;

        /// <summary>
        /// Заголовок
        /// </summary>
        private bool isHeader;

        /// <summary>
        /// Show or hide id
        /// </summary>
        private bool isVisible;

        /// <summary>
        /// Удаление
        /// </summary>
        private bool isDelete;

        /// <summary>
        /// Статус Up
        /// </summary>
        private bool isStatusUp;

        /// <summary>
        /// Статус Down
        /// </summary>
        private bool isStatusDown;

        /// <summary>
        /// Видимость правого столбца
        /// </summary>
        private bool isVisibleRightRow;

        /// <summary>
        /// Главный модификатор
        /// </summary>
        private bool isMainModificator;

        /// <summary>
        /// Пустый
        /// </summary>
        private bool isEmpty;

        /// <inheritdoc/>
        public int Amount
        {
            get => amount;
            // RaiseAndSetIfChanged writes the field and notifies bindings only when the value
            // differs. Because of that, ManualUpdate can assign every field unconditionally
            // without raising a notification for each one that stayed the same.
            set => this.RaiseAndSetIfChanged(ref amount, value);
        }

        /// <inheritdoc/>
        public string ImageFirst
        {
            get => imageFirst;
            set => this.RaiseAndSetIfChanged(ref imageFirst, value);
        }

        /// <inheritdoc/>
        public string ImageMod
        {
            // ImageMod reads and writes the imageSecond field, and it is this image that
            // ManualUpdate compares, copies and uses for visibility.
            get => imageSecond;
            set => this.RaiseAndSetIfChanged(ref imageSecond, value);
        }

        /// <inheritdoc/>
        public string Title
        {
            get => title;
            set => this.RaiseAndSetIfChanged(ref title, value);
        }

        /// <inheritdoc/>
        public string GroupColor
        {
            get => groupColor;
            set => this.RaiseAndSetIfChanged(ref groupColor, value);
        }

        /// <inheritdoc/>
        public bool IsHeader
        {
            get => isHeader;
            set => this.RaiseAndSetIfChanged(ref isHeader, value);
        }

        /// <inheritdoc/>
        public bool IsVisible
        {
            get => isVisible;
            set => this.RaiseAndSetIfChanged(ref isVisible, value);
        }

        /// <inheritdoc/>
        public DateTime Update
        {
            // Update starts at the construction time and is moved forward by ManualUpdate, so
            // bindings get a change notification on Update when a visible row changes.
            get => update;
            set => this.RaiseAndSetIfChanged(ref update, value);
        }

        /// <inheritdoc/>
        public bool IsDelete
        {
            get => isDelete;
            set => this.RaiseAndSetIfChanged(ref isDelete, value);
        }

        /// <inheritdoc/>
        public bool IsStatusUp
        {
            get => isStatusUp;
            set => this.RaiseAndSetIfChanged(ref isStatusUp, value);
        }

        /// <inheritdoc/>
        public bool IsStatusDown
        {
            get => isStatusDown;
            set => this.RaiseAndSetIfChanged(ref isStatusDown, value);
        }

        /// <inheritdoc/>
        public bool IsVisibleRightRow
        {
            get => isVisibleRightRow;
            set => this.RaiseAndSetIfChanged(ref isVisibleRightRow, value);
        }

        /// <inheritdoc/>
        public bool IsMainModificator
        {
            get => isMainModificator;
            set => this.RaiseAndSetIfChanged(ref isMainModificator, value);
        }

        /// <inheritdoc/>
        public bool IsEmpty
        {
            get => isEmpty;
            set => this.RaiseAndSetIfChanged(ref isEmpty, value);
        }

        /// <summary>
        /// Картинка
        /// </summary>
        private string imageFirst = string.Empty;

        /// <summary>
        /// Картинка
        /// </summary>
        private string imageSecond = string.Empty;

        /// <summary>
        /// Наименования
        /// </summary>
        private string title = string.Empty;

        /// <summary>
        /// Цвет группы
        /// </summary>
        private string groupColor = string.Empty;

        /// <summary>
        /// Обновление
        /// </summary>
        private DateTime update = DateTime.Now;

        /// <inheritdoc/>
        public void ManualUpdate(IInfo info)
        {
            // Any info that is not an IModificatorInfo hides the row and leaves every other field
            // as it was.
            if (info is IModificatorInfo modificator)
            {
                // The change flag must be computed before the assignments below, because
                // afterwards every compared property equals the incoming value and the flag would
                // always be false. String fields use the ordinal != operator, so a case-only
                // difference counts as a change. ImageFirst and IsVisible take no part in this
                // comparison.
                bool update = IsStatusUp != modificator.IsStatusUp
                              || IsStatusDown != modificator.IsStatusDown
                              || isVisibleRightRow != modificator.IsVisibleRightRow
                              || ImageMod != modificator.ImageMod
                              || IsHeader != modificator.IsHeader
                              || Title != modificator.Title
                              || GroupColor != modificator.GroupColor
                              || IsDelete != modificator.IsDelete
                              || Amount != modificator.Amount
                              || IsMainModificator != modificator.IsMainModificator
                              || IsEmpty != modificator.IsEmpty;

                IsEmpty = modificator.IsEmpty;
                IsStatusUp = modificator.IsStatusUp;
                IsStatusDown = modificator.IsStatusDown;
                IsVisibleRightRow = modificator.IsVisibleRightRow;
                ImageMod = modificator.ImageMod;
                IsHeader = modificator.IsHeader;
                Title = modificator.Title;
                GroupColor = modificator.GroupColor;
                IsDelete = modificator.IsDelete;
                Amount = modificator.Amount;
                IsMainModificator = modificator.IsMainModificator;
                // The row is visible when its new Title or the incoming ImageMod has
                // non-whitespace text, or when it is flagged empty. For example, Title "",
                // ImageMod "" and IsEmpty false give a hidden row.
                IsVisible = !string.IsNullOrWhiteSpace(Title) ||!string.IsNullOrWhiteSpace(modificator.ImageMod)|| IsEmpty;
                // The timestamp moves only when both conditions hold. Amount going from 2 to 3 on
                // a row whose Title has text stamps Update, while the same change on a hidden row
                // leaves Update as it was.
                if (IsVisible && update)
                {
                    Update = DateTime.Now;
                }
            }
            else
            {
                IsVisible = false;
            }
        }
    }
}
