namespace FrontLightning.CommonMiniOrb.Enums
{
    /// <summary>
    /// Each member has its own value, except the names below that stand for another member.
    /// </summary>
    public enum InputType
    {
        Main = 0,
        ApplicationClosed = 19,
        MiniOrbBump = 21,
        Empty = 22,
        MiniOrbInput = 23,

        // The names the view models send and the agent model maps: each name is the value the
        // agent model handles.
        None = 24,
        Button = 25,
        Bump = MiniOrbBump,
        Close = ApplicationClosed,
        ClickPosition = MiniOrbInput,
        ButtonPress = ClickPosition,
        StorageAreaExited = Close
    }
}
