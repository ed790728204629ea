/*
 * Holds a terminal's description on top of the Response error fields. This covers identity, the
 * active flag, toggles for which order details to show, a mode string, and bump and empty-order
 * options.
 */
namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
    public class ResponseForTerminal : Response
    {
        public string id { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public bool isActive { get; set; }
        public bool showOrderSource { get; set; }
        public string[] orderSourceToShow { get; set; }
        public bool showOrderType { get; set; }
        public bool showOrderSection { get; set; }
        public bool showOrderItemPackingType { get; set; }
        public bool showQueueCode { get; set; }
        public bool showNonRevenuePayments { get; set; }
        public bool showCancelledOrders { get; set; }
        public string terminalMode { get; set; }

        /// <summary>
        /// True only when terminalMode equals one of the three listed codes, ignoring case under
        /// the current culture. For example, "dtexpo" gives true, while null or any other text
        /// gives false.
        /// </summary>
        public bool IsDtMode => string.Equals(terminalMode, "DTEXPO", System.StringComparison.CurrentCultureIgnoreCase) ||
                                string.Equals(terminalMode, "DTRUNNER", System.StringComparison.CurrentCultureIgnoreCase) ||
                                string.Equals(terminalMode, "DTREXPO", System.StringComparison.CurrentCultureIgnoreCase);

        public bool bumpAllMultiOrders { get; set; }
        public bool showTagForDishesInTheCombo { get; set; }
        public bool showEmptyOrders { get; set; }
    }
}
