namespace FrontLightning.Common.Enums;

/// <summary>
/// Values are explicit and not consecutive, so keep each number when adding members.
/// </summary>
public enum InputType
{
    Main = 0,
    Kvs = 8,
    KVSInput = 10,
    KvsBump = 16,
    ApplicationClosed = 19,
    KvsChangeLineStatus = 20,
    ParkOrder = 22,
    Empty = 23,

    // The names the agent model maps, and the names the view models send for them: each name is
    // the value the agent model handles.
    None = Empty,
    KvsButton = KVSInput,
    KvsGraphicClosing = ApplicationClosed,
    KvsPark = ParkOrder,
    Bump = KvsBump,
    ClickQuickBump = KvsBump,
    Button = KvsButton,
    HeldScrollKey = KvsButton,
    OperationClick = KvsButton,
    Zone = KvsChangeLineStatus,
    ClickDelete = KvsPark,
    Close = KvsGraphicClosing,
    // The names the KvsLego view models send.
    ToDebugScreen = KvsGraphicClosing,
    SendIdOperation = KvsButton,
    ActionWithId = KvsButton,
    ActionStatusWithId = KvsChangeLineStatus
}
