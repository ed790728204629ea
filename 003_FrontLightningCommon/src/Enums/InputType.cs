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
    Empty = 23
}
