/*
 * Holds the display state of one modifier row in an order. Every property raises a ReactiveUI
 * change notification through RaiseAndSetIfChanged, so bound views refresh. ManualUpdate is the
 * only place that fills it from data. It copies the fields of an IModificatorInfo, derives
 * IsVisible, and moves the Update timestamp to now only when the row is visible and at least one
 * compared value changed. Passing any other IInfo just hides the row and leaves the rest of its
 * state as it was.
 */
using KVS.Models.Interfaces;
using KVS.Models.Interfaces.Base;
using KVS.ViewModels.Interfaces.KvsLego.Simple.Order;
using ReactiveUI;
using System;

namespace KVS.ViewModels.KvsLego.Simple.Order
{
    public class ModificatorViewModel : ReactiveObject, IModificatorViewModel
    {
        #region public prop

        public decimal Amount
        {
            get => amount;
            set => this.RaiseAndSetIfChanged(ref amount, value);
        }

        public string ImageFirst
        {
            get => imageFirst;
            set => this.RaiseAndSetIfChanged(ref imageFirst, value);
        }

        /// <summary>
        /// ImageMod reads and writes the imageSecond field; ImageFirst is a separate value that
        /// ManualUpdate never touches.
        /// </summary>
        public string ImageMod
        {
            get => imageSecond;
            set => this.RaiseAndSetIfChanged(ref imageSecond, value);
        }

        public string Title
        {
            get => title;
            set => this.RaiseAndSetIfChanged(ref title, value);
        }

        public string GroupColor
        {
            get => groupColor;
            set => this.RaiseAndSetIfChanged(ref groupColor, value);
        }

        public bool IsHeader
        {
            get => isHeader;
            set => this.RaiseAndSetIfChanged(ref isHeader, value);
        }

        public bool IsVisible
        {
            get => isVisible;
            set => this.RaiseAndSetIfChanged(ref isVisible, value);
        }

        public DateTime Update
        {
            get => update;

            set => this.RaiseAndSetIfChanged(ref update, value);
        }

        public bool IsDelete
        {
            get => isDelete;
            set => this.RaiseAndSetIfChanged(ref isDelete, value);
        }

        public bool IsStatusUp
        {
            get => isStatusUp;
            set => this.RaiseAndSetIfChanged(ref isStatusUp, value);
        }

        public bool IsStatusDown
        {
            get => isStatusDown;
            set => this.RaiseAndSetIfChanged(ref isStatusDown, value);
        }

        public bool IsVisibleRightRow
        {
            get => isVisibleRightRow;
            set => this.RaiseAndSetIfChanged(ref isVisibleRightRow, value);
        }

        public bool IsMainModificator
        {
            get => isMainModificator;
            set => this.RaiseAndSetIfChanged(ref isMainModificator, value);
        }

        public bool IsDefault
        {
            get => isDefault;
            set => this.RaiseAndSetIfChanged(ref isDefault, value);
        }

        public bool IsEmpty
        {
            get => isEmpty;
            set => this.RaiseAndSetIfChanged(ref isEmpty, value);
        }

        public bool IsVisibleModifierAmount
        {
            get => isVisibleModifierAmount;
            set => this.RaiseAndSetIfChanged(ref isVisibleModifierAmount, value);
        }

        #endregion

        #region fields

        private string imageFirst = string.Empty;
        private string imageSecond = string.Empty;
        private string title = string.Empty;
        private string groupColor = string.Empty;
        private bool isHeader;
        private bool isVisible;
        /// <summary>
        /// A new instance starts with Update set to its construction time, so a row that never
        /// changes keeps that stamp.
        /// </summary>
        private DateTime update = DateTime.Now;
        private bool isDelete;
        private bool isStatusUp;
        private bool isStatusDown;
        private bool isVisibleRightRow;
        private bool isMainModificator;
        private bool isDefault;
        private bool isEmpty;
        private bool isVisibleModifierAmount;

        /// <summary>
        /// Backs Amount; writing this field directly skips the change notification that the Amount
        /// setter raises.
        /// </summary>
        public decimal amount;

        #endregion

        /// <summary>
        /// Copies an incoming modifier snapshot into this row and decides from the before and after
        /// state whether the row counts as freshly filled.
        /// </summary>
        public void ManualUpdate(IInfo info)
        {
            if (info is IModificatorInfo modificatorInfo)
            {
                // The comparison must run before the assignments below, because after them every
                // compared property equals the incoming value and the flag would always be false.
                // IsVisible, ImageFirst and Update are not part of it, so a change in visibility
                // alone does not refresh the timestamp.
                var cond = IsStatusUp != modificatorInfo.IsStatusUp
                    || IsStatusDown != modificatorInfo.IsStatusDown
                    || isVisibleRightRow != modificatorInfo.IsVisibleRightRow
                    || ImageMod != modificatorInfo.ImageMod
                    || IsHeader != modificatorInfo.IsHeader
                    || Title != modificatorInfo.Title
                    || GroupColor != modificatorInfo.GroupColor
                    || IsDelete != modificatorInfo.IsDelete
                    || Amount != modificatorInfo.Amount
                    || IsMainModificator != modificatorInfo.IsMainModificator
                    || IsDefault != modificatorInfo.IsDefault
                    || IsEmpty != modificatorInfo.IsEmpty
                    || IsVisibleModifierAmount != modificatorInfo.IsVisibleModifierAmount;
                // IsEmpty and Title are set before IsVisible is computed, so the visibility test
                // sees the new values.
                IsEmpty = modificatorInfo.IsEmpty;
                IsStatusUp = modificatorInfo.IsStatusUp;
                IsStatusDown = modificatorInfo.IsStatusDown;
                IsVisibleRightRow = modificatorInfo.IsVisibleRightRow;
                ImageMod = modificatorInfo.ImageMod;
                IsHeader = modificatorInfo.IsHeader;
                Title = modificatorInfo.Title;
                GroupColor = modificatorInfo.GroupColor;
                IsDelete = modificatorInfo.IsDelete;
                Amount = modificatorInfo.Amount;
                IsMainModificator = modificatorInfo.IsMainModificator;
                IsDefault = modificatorInfo.IsDefault;
                // Visible when the new title or modifier image has non-whitespace text, or the row
                // is marked empty. For example, Title "", ImageMod null and IsEmpty true gives
                // true, while a blank title, blank image and IsEmpty false give false.
                IsVisible = !string.IsNullOrWhiteSpace(Title) || !string.IsNullOrWhiteSpace(modificatorInfo.ImageMod) || IsEmpty;
                IsVisibleModifierAmount = modificatorInfo.IsVisibleModifierAmount;
                //Если новое заполнение модификаторов сразу обновляем дату
                if (IsVisible && cond)
                    Update = DateTime.Now;
            }
            else
            {
                // Only visibility changes here; title, images, flags, amount and the Update stamp
                // keep their previous values.
                IsVisible = false;
            }
        }
    }
}
