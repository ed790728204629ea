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
        MiniOrbInput = 22
		
    }
}
