/*
 * Holds one terminal's display settings and role, fills them either from another TerminalSettings
 * or from a ResponseForTerminal, and detects changes through CompareTo. IsKitchen and IsDtMode are
 * computed from TerminalRole on every read, so whatever Update writes there changes them at once.
 * CompareTo returns 0 only when the compared settings match and -1 otherwise, so it serves as a
 * change check rather than an ordering.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.Lightning.Domain.Entities;
namespace Brarovo.Front.Api.Lightning.KVS.Domain.Dto.KitchenOrder
{
    public class TerminalSettings : IComparable
    {
        public string Code { get; set; } = string.Empty;
        /// <summary>
        /// True for the roles DRKDES or MFY in any case; a null TerminalRole gives false here and
        /// in IsDtMode.
        /// </summary>
        public bool IsKitchen => string.Equals(TerminalRole, "DRKDES", StringComparison.CurrentCultureIgnoreCase) || string.Equals(TerminalRole, "MFY", StringComparison.CurrentCultureIgnoreCase) ;
        /// <summary>
        /// True for DTEXPO, DTRUNNER or DTREXPO, ignoring case; no role makes both this and
        /// IsKitchen true.
        /// </summary>
        public bool IsDtMode => string.Equals(TerminalRole, "DTEXPO", StringComparison.CurrentCultureIgnoreCase) || string.Equals(TerminalRole, "DTRUNNER", StringComparison.CurrentCultureIgnoreCase) ||  string.Equals(TerminalRole, "DTREXPO", StringComparison.CurrentCultureIgnoreCase) ; 
        public bool ShowOrderSource { get; set; }
        public bool ShowOrderType { get; set; }
        public bool ShowOrderSection { get; set; }
        public bool ShowOrderItemPackingType { get; set; }
        public bool ShowQueueCode { get; set; }
        [Obsolete]
        public bool ShowNonRevenuePayments { get; set; }
        public bool ShowCancelledOrders { get; set; }
        public string[] OrderSourceToShow { get; set; }
        public string TerminalRole { get; set; }
        public bool CanShowMultiOrders { get; set; }
        public bool NeedDisableTouchScreenAndCom { get; set; }
        public bool NeedShowWorkStatus { get; set; }
        public bool ShowTagForDishesInTheCombo { get; set; }
        public bool ShowEmptyOrders { get; set; }

        /// <summary>
        /// Copies every settable property from settings, and a null argument leaves this object
        /// unchanged. The OrderSourceToShow array is assigned by reference, so both objects then
        /// share one array.
        /// </summary>
        public void Update(TerminalSettings settings)
        {
            if (settings == null) {
                return;
            }
            Code = settings.Code;
            ShowOrderSource = settings.ShowOrderSource;
            ShowCancelledOrders = settings.ShowCancelledOrders;
            ShowNonRevenuePayments = settings.ShowNonRevenuePayments;
            ShowOrderItemPackingType = settings.ShowOrderItemPackingType;
            ShowOrderSection = settings.ShowOrderSection;
            ShowOrderType = settings.ShowOrderType;
            ShowQueueCode = settings.ShowQueueCode;
            OrderSourceToShow = settings.OrderSourceToShow;
            CanShowMultiOrders = settings.CanShowMultiOrders;
            TerminalRole = settings.TerminalRole;
            NeedDisableTouchScreenAndCom = settings.NeedDisableTouchScreenAndCom;
            NeedShowWorkStatus = settings.NeedShowWorkStatus;
            ShowTagForDishesInTheCombo = settings.ShowTagForDishesInTheCombo;
            ShowEmptyOrders = settings.ShowEmptyOrders;
        }
            /// <summary>
            /// Maps the response fields onto these properties: terminalMode becomes TerminalRole
            /// and bumpAllMultiOrders becomes CanShowMultiOrders. NeedDisableTouchScreenAndCom and
            /// NeedShowWorkStatus are not set here and keep their previous values.
            /// </summary>
            public void Update(ResponseForTerminal terminalInfo)
        {
            Code = terminalInfo.code;
            ShowOrderSource = terminalInfo.showOrderSource;
            ShowCancelledOrders = terminalInfo.showCancelledOrders;
            ShowNonRevenuePayments = terminalInfo.showNonRevenuePayments;
            ShowOrderItemPackingType = terminalInfo.showOrderItemPackingType;
            ShowOrderSection = terminalInfo.showOrderSection;
            ShowOrderType = terminalInfo.showOrderType;
            ShowQueueCode = terminalInfo.showQueueCode;
            OrderSourceToShow = terminalInfo.orderSourceToShow;
            TerminalRole = terminalInfo.terminalMode;
            CanShowMultiOrders = terminalInfo.bumpAllMultiOrders;
            ShowTagForDishesInTheCombo = terminalInfo.showTagForDishesInTheCombo;
            ShowEmptyOrders = terminalInfo.showEmptyOrders;
        }

        /// <summary>
        /// Returns 0 only when the listed fields and the order source lists match, else -1.
        /// CanShowMultiOrders, NeedDisableTouchScreenAndCom, NeedShowWorkStatus and ShowEmptyOrders
        /// take no part, so a change to them alone still gives 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return -1;
            }
            var branchTerminal = obj as TerminalSettings;
            if (branchTerminal == null)
            {
                return -1;
            }

            // Code is matched ignoring case, but TerminalRole uses != and so is case-sensitive,
            // while IsKitchen and IsDtMode ignore case.
            if(ShowOrderSource != branchTerminal.ShowOrderSource ||
                ShowOrderSection != branchTerminal.ShowOrderSection ||
                ShowQueueCode != branchTerminal.ShowQueueCode ||
                ShowOrderItemPackingType != branchTerminal.ShowOrderItemPackingType ||
                ShowNonRevenuePayments != branchTerminal.ShowNonRevenuePayments ||
                ShowCancelledOrders != branchTerminal.ShowCancelledOrders ||
                ShowOrderType != branchTerminal.ShowOrderType ||
                TerminalRole != branchTerminal.TerminalRole || 
                ShowTagForDishesInTheCombo != branchTerminal.ShowTagForDishesInTheCombo ||
                string.Equals(Code, branchTerminal.Code, StringComparison.CurrentCultureIgnoreCase) == false)
            {
                return -1;
            }
            if (IsEqualsOrderSources(branchTerminal.OrderSourceToShow) == false)
            {
                return -1;
            }
            
            return 0;
        }

        /// <summary>
        /// Treats the lists as equal when both are null, when both are empty, or when they have the
        /// same length and each of this object's entries occurs in other, ignoring case; order does
        /// not matter. For example, ["Kiosk", "WEB"] against ["web", "kiosk"] gives true, while
        /// null against an empty array gives false.
        /// </summary>
        private bool IsEqualsOrderSources(string[] other)
        {
            if (OrderSourceToShow == null && other == null)
            {
                return true;
            }
            if (OrderSourceToShow == null && other != null)
            {
                return false;
            }
            if (OrderSourceToShow != null && other == null)
            {
                return false;
            }
            if (OrderSourceToShow != null && other != null && other.Length != OrderSourceToShow.Length)
            {
                return false;
            }
            if(OrderSourceToShow != null && other != null && OrderSourceToShow.Any() == false && other.Any() == false)
            {
                return true;
            }
            if(OrderSourceToShow == null || other == null)
                return false;
            var result = false;

            // The loop stops at the first entry with no match, so result is true only if every
            // entry was found.
            foreach(var source in OrderSourceToShow)
            {
                result = other.Any(s => String.Equals(s, source, StringComparison.CurrentCultureIgnoreCase));
                if(result == false)
                {
                    break;
                }
            }

            return result;
        }
    }
}
