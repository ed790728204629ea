namespace FrontLightning.CommonMiniOrb.Enums
{
    /// <summary>
    /// Empty and MiniOrbInput share the value 22, so they compare equal and parse or print as one
    /// another.
    /// </summary>
    public enum InputType
    {
        Main = 0,
        ApplicationClosed = 19,
        MiniOrbBump = 21,
        Empty = 22,
        MiniOrbInput = 22,

        // The names the view models send and the agent model maps: each name is the value the
        // agent model handles.
        None = 23,
        Button = 24,
        Bump = MiniOrbBump,
        Close = ApplicationClosed,
        ClickPosition = MiniOrbInput,
        ButtonPress = ClickPosition,
        StorageAreaExited = Close
    }
}
