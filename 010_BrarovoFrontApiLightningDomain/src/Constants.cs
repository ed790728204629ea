/*
 * Shared constants with no behaviour: one enum of operation identifiers, one of action phases, and
 * static classes of string keys, status texts, names, roles, folder, log and table names, plus a
 * few numeric defaults and one regex pattern. Enum members get implicit positional integers and
 * every other value is a literal, so renaming, reordering or respelling any entry changes the
 * value the rest of the program receives. Several literals are Cyrillic text rather than
 * identifiers, and many string values equal their member names while some do not, so each must be
 * used exactly as written here.
 */
namespace Brarovo.Front.Api.Lightning.Domain.Constants
{
        /// <summary>
        /// No member has an explicit value, so each equals its index from zero: Kvs is 0, ServeAll
        /// is 30, ActivateLine is 31 and ZoomScreen is 126, 127 members in all; adding a member
        /// anywhere but the end shifts every value after it.
        /// </summary>
        public enum IdOperations
        {
            Kvs,
            Orb,
            ParkOrder,
            Zoom,
            Serve,
            Serve1,
            Serve2,
            Serve3,
            Serve4,
            Serve5,
            Serve6,
            Serve7,
            Serve8,
            ServeCurrent,
            TerminalOnOff,
            /// <summary>
            /// Left (15) and Right (16) differ from LEFT (73) and RIGHT (97) only by case, and C#
            /// treats them as separate members with separate values; Zoom (3) and ZOOM (125) are
            /// the same case.
            /// </summary>
            Left,
            Right,
            GetLastFromHistory,
            HeldScroll,
            ServeHeld,
            TerminalOn,
            TerminalOff,
            TouchscreenOn,
            TouchscreenOff,
            ReturnFirstCell,
            ParkOrderServe,
            SkipForward,
            TerminalLoadingStatus,
            Empty,
            HideOldOrdersError,
            ServeAll,
            // Appended for the screens and the plug-in; values are positional and cross the pipe.
            ActivateLine,
            AddOrder,
            BecomeActive,
            Bump,
            BumpCurrent,
            ButtonClose,
            ChangeLineStatus,
            ChangeStatus,
            ChangeTerminalStatus,
            ChangeWaiter,
            ChangeZoom,
            CloseErrorTimeout,
            CloseOldOrdersDialog,
            Cmd_MoneyTran,
            Cmd_Tran,
            Com0,
            Com1,
            Com2,
            Com3,
            Com4,
            Com5,
            Com6,
            Com7,
            Deactivate,
            DeactivateLine,
            DisableTouchScreen,
            EnableTouchScreen,
            GetHistory,
            GetHistoryCount,
            GetHistoryOrders,
            GetLastOrderFromHistory,
            GetOldOrders,
            GetOrderForSkipingInfos,
            GetParkingOrders,
            GetTerminalLoadingStatus,
            HideOrders,
            HistoryPageDown,
            HistoryPageUp,
            KMBump,
            KMLoadingStatus,
            KMShift_Down,
            KMShift_Up,
            LEFT,
            LastFromHistory,
            LoadingStatus,
            LockOrUnlockFrontApp,
            MiniOrbCloseOldOrdersError,
            MiniOrbEmpty,
            MiniOrbPosition,
            MiniOrbScreenLeftClick,
            MiniOrbScreenRightClick,
            MoveCellLeft,
            MoveCellRight,
            MoveOrders,
            MoveToLeftCell,
            MoveToRightCell,
            Next,
            NextHistoryOrders,
            /// <summary>
            /// None (89) and Empty (28) are distinct members with different values, and neither is
            /// 0, which is Kvs; the default value of an IdOperations variable is therefore Kvs.
            /// </summary>
            None,
            OpenSettings,
            OrderBump,
            Park,
            ParkOrderBump,
            Previous,
            PreviousHistoryOrders,
            REPEAT,
            RIGHT,
            Recall,
            RequestTerminalStatus,
            ScrollFirstCell,
            ScrollParked,
            ScrollToAdvanceOrders,
            ScrollToDown,
            ScrollToUp,
            SendParkStateEvent,
            ServeCell,
            ServeCellN,
            ServeCurrentCell,
            ServeParked,
            ShowOrders,
            ShowingKVSByNumberFromCom,
            SkipForwardOrders,
            Space,
            UnParkOrder,
            UserActionArrangementBack,
            UserActionArrangementFront,
            UserActionBump,
            UserActionBumpParking,
            UserActionDeleteKey,
            UserActionParkingBumpDrawer,
            UserActionScrollBack,
            UserActionScrollFront,
            ViewCurrentDTOrder,
            ViewDTHeldOrders,
            ZOOM,
            ZoomScreen
        }

        /// <summary>
        /// Values are positional: Start 0, End 1, Begin 2, Success 3, so Begin and Success compare
        /// greater than End numerically.
        /// </summary>
        public enum ActionStatuses
        {
            Start,
            End,
            Begin,
            Success
        }

        /// <summary>
        /// On, Off and Error states as Cyrillic text rather than identifiers; a comparison against
        /// them must use these exact strings.
        /// </summary>
        public static class WorkStatuses
        {
            public const string On = "ВКЛ";
            public const string Off = "ВЫКЛ";
            public const string Error = "ОШИБКА";
        }

        /// <summary>
        /// String keys for external data entries, spelled in mixed styles (upper snake case, Pascal
        /// case, dotted names); each key is exactly the literal written here.
        /// </summary>
        public static class ExternalDataKeys
        {
            public const string DateShown = "DATE_SHOWN";
            public const string RevisionKey = "ORDERT_REVISION";
            public const string OrderStatusKey = "ORDER_STATUS";
            public const string CashNumberKey = "ORDER_CASH_NUMBER";
            public const string TotalTimeStampKey = "TotalTimeStamp";
            public const string MiniOrbDateShown = "MINIORB_DATE_SHOWN";
            public const string MiniOrbTimeTotal = "MINIORB_TIME";
            public const string KitchenOrderCreateTime = "CreateTime";
            public const string WriteOffName = "WRITEOFF_NAME";
            public const string SaveOrder = "SaveTime";
            public const string OpenForPaymentTime = "OpenForPaymentTime";
            public const string PaymentTime = "PaymentTime";
            public const string IsPaymentTerminal = "IsPaymentTerminal";
            public const string ParkingTime = "ParkingTime";
            public const string SkipForward = "SkipForward";
            public const string IsSkipCarKey = "IsSkipCarKey";
            public const string MiniOrbDateTimeBump = "MiniOrbDateTimeBump";
            public const string HistoryOrderDateShown = "HistoryOrderDateShown";
            /// <summary>
            /// Same literal as ExternalNotificationNames.KDSBalancePluginData, so the two constants
            /// are interchangeable as strings.
            /// </summary>
            public const string KDSBalancePluginData = "Brarovo.Front.Api.KDSBalancePlugin.Data";
            public const string KDSBalancePluginStates = "Brarovo.Front.Api.KDSBalancePlugin.States";
            public const string OrderOpenTimeStampKey = "OrderOpenTimeStamp";
            public const string CallButtonClickTimeStampKey = "CallButtonClickTimeStamp";
            public const string WriteOffPaymentTypeName = "WriteOffPaymentTypeName";
            public const string PresenterDateShown = "PresenterDateShown";
            public const string PrintedItemsNotDeletedCountKey = "PrintedItemsCount";
            public const string DeletedPrintedItemsCountKey = "DeletedPrintedItemsCount";
        }

        /// <summary>
        /// Success and Fail as case-sensitive English words equal to their member names.
        /// </summary>
        public static class OperationsStatuses
        {
            public const string Success = "Success";
            public const string Fail = "Fail";
        }

        /// <summary>
        /// Two dotted names and one bare identifier; a lookup by any of them must match the full
        /// string, prefix included.
        /// </summary>
        public static class ExternalNotificationNames
        {
            public const string CloseFiscalSessionPluginFiscalState = "Brarovo.Front.Api.CloseFiscalSessionPlugin.FiscalState";
            public const string BatchTerminalStatusChangeNotification = "BatchTerminalStatusChangeNotification";
            public const string KDSBalancePluginData = "Brarovo.Front.Api.KDSBalancePlugin.Data";
        }

        /// <summary>
        /// Holds one key, the literal ComboTag, for kitchen order item external data.
        /// </summary>
        public static class KitcheOrderItemExternalDataKeys
        {
            public const string ComboTag = "ComboTag";
        }

        /// <summary>
        /// Every value equals its member name, so nameof on a member and the constant give the same
        /// string.
        /// </summary>
        public static class MessageTypes
        {
            public const string PluginStatus = "PluginStatus";
            public const string ChangeTerminalStatus = "ChangeTerminalStatus";
            public const string KitchenOrderChanged = "KitchenOrderChanged";
            public const string OnlyDataChanged = "OnlyDataChanged";
            public const string AverageChanged = "AverageChanged";
            public const string MainTerminalChanged = "MainTerminalChanged";
            public const string ChangeKvsTerminal = "ChangeKvsTerminal";
            public const string RemoteOperation = "RemoteOperation";
        }

        public static class ComboTextLength
        {
            /// <summary>
            /// A combo tag's text may be at most 3 characters, so a four-letter tag exceeds this
            /// limit by one.
            /// </summary>
            public const int MaxComboTagLength = 3; 
        }

        /// <summary>
        /// Cyrillic labels for product comment fields, one for each member name: position, code,
        /// size, prefix and sauces.
        /// </summary>
        public static class CommentInfoInProduct
        {
            public const string Position = "Позиция";
            public const string Code = "Код";
            public const string Size = "Размер";
            public const string Prefix = "Префикс";
            public const string Sauces = "Соусы";
        }

        /// <summary>
        /// Two order UI states whose values equal their member names.
        /// </summary>
        public static class OrderUIStates
        {
            public const string New = "New";
            public const string Remove = "Remove";
        }

        /// <summary>
        /// A mixed set: the first four values are Cyrillic text, while Closed and Deleted are
        /// English words equal to their member names.
        /// </summary>
        public static class OrderStatuses
        {
            public const string Total = "Итого";
            public const string Saved = "Сохранен";
            public const string Canceled = "Отменен";
            public const string Paid = "Оплачен";

            public const string Closed = "Closed";
            public const string Deleted = "Deleted";
        }

        /// <summary>
        /// Apart from ConnectionError and DefaultBalancerError, each value equals its member name,
        /// which suits the name lookup in ErrorParser.GetInternalErrorText that maps such a key to
        /// configured text ignoring case.
        /// </summary>
        public static class InernalErrors
        {
            /// <summary>
            /// A full English sentence rather than an identifier, so it matches only a message with
            /// exactly this text.
            /// </summary>
            public const string ConnectionError = "The operation has timed out.";
            public const string TerminalNotFoundError = "TerminalNotFoundError";
            public const string StatusTerminalNotFound = "StatusTerminalNotFound";
            public const string ParsingOldOrdersError = "ParsingOldOrdersError";
            public const string HistoryIsEmptyError = "HistoryIsEmptyError";
            /// <summary>
            /// Cyrillic sentence, unlike the identifier-style entries above it.
            /// </summary>
            public const string DefaultBalancerError = "Плагин роутинга недоступен.";
        }
        
        public static class TerminalNames
        {
            /// <summary>
            /// Terminal names equal to their member names.
            /// </summary>
            public const string KVS = "KVS";
            public const string ORB = "ORB";
        }

        public static class PipeConnection
        {
            /// <summary>
            /// A named pipe client connects by the server's name, so both ends have to use this
            /// exact literal.
            /// </summary>
            public const string KvsNamedPipeServer = "VitMessageKvsFromFront";
        }
        
        /// <summary>
        /// Folder names, not paths; Settings holds the literal Par, not a word matching its member
        /// name.
        /// </summary>
        public static class FolderNames
        {
            public const string Settings = "Par";
            public const string Assets = "Assets";
            public const string LightningFront = "LightningFront";
            public const string Sound = "Sound";
        }

        /// <summary>
        /// Terminal role codes as upper-case literals equal to their member names.
        /// </summary>
        public static class TerminalRoles
        {
            public const string MFY = "MFY";
            public const string DRKDES = "DRKDES";
            public const string EXPO = "EXPO";
            public const string DTEXPO = "DTEXPO";
            public const string DTRUNNER = "DTRUNNER";
            public const string DTREXPO = "DTREXPO";
            public const string PRESENTER = "PRESENTER";
            public const string MINIORB = "MINIORB";
        }

        public static class DefaultSettingsValues
        {
            /// <summary>
            /// The three number counts each default to 4, and the delivery prefix maximum length
            /// defaults to 2.
            /// </summary>
            public const int DefaultExternalNumberCount = 4;
            public const int DefaultInternalNumberCount = 4;
            public const int DefaultExternalNumberCountMOP = 4;
            public const int DefaultDeliveryPrefixMaxLength = 2;
        }

        /// <summary>
        /// Because Latin and Cyrillic letters share one class, "12ХхX3" gives a single match "ХхX"
        /// and not three separate ones.
        /// </summary>
        public static class Regexes
        {
            /// <summary>
            /// Character class matching runs of Latin X/x and Cyrillic Х/х and Ч/ч.
            /// </summary>
            public const string ReplaceFromMask = @"[XxХхЧч]+";
        }

        /// <summary>
        /// Origin codes; all but the last two equal their member names, and those two contain a
        /// space, as in "Order Source1".
        /// </summary>
        public static class OriginNames
        {
            public const string COUNTER = "COUNTER";
            public const string CSO = "CSO";
            public const string CAFE = "CAFE";
            public const string WUW = "WUW";
            public const string DT = "DT";
            public const string MOP = "MOP";
            public const string YANDEX_FOOD = "YANDEX_FOOD";
            public const string TABLET = "TABLET";
            public const string COLDKIOSK = "COLDKIOSK";
            public const string OrderSource1 = "Order Source1";
            public const string OrderSource3 = "Order Source3";
        }

        public static class LogNames
        {
            /// <summary>
            /// NLogConfigFile is a file name; the remaining values are logger or directory names,
            /// with TillDir held as lower camel case tillDir.
            /// </summary>
            public const string NLogConfigFile = "NLog.config";
            public const string LightningPipesServer = "LightningPipesServer";
            public const string LightningKvsPlugin = "LightningKvsPlugin";
            public const string LightningFront = "LightningFront";
            public const string Avalonia = "Avalonia";
            public const string UserInputs = "UserInputs";
            public const string UserInputsKVS = "UserInputsKVS";
            public const string TillDir = "tillDir";
            public const string AgentModel = "AgentModel";
        }

        public static class DbTables
        {
            /// <summary>
            /// Table names equal to their member names.
            /// </summary>
            public const string BumpInfos = "BumpInfos";
            public const string BumpStates = "BumpStates";
            public const string FiscalStates = "FiscalStates";
            public const string OrderInfoCashed = "OrderInfoCashed";
        }

        public static class FiscalStateType
        {
            /// <summary>
            /// Lower-case values open and close, unlike their Pascal-case member names.
            /// </summary>
            public const string Open = "open";
            public const string Close = "close";
        }

        public static class BaseEventLogSettings
        {
            /// <summary>
            /// Application is the name of the standard Windows event log, the kind of log name
            /// EventViewerHelper accepts.
            /// </summary>
            public const string Application = "Application";
        }
}
