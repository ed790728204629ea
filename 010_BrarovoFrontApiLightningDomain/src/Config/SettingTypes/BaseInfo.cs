namespace Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes
{
    /// <summary>
    /// A list entry of a settings file: &lt;Param name=".." value=".."/&gt;.
    /// </summary>
    public class BaseInfo
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class DeliveryPrefix : BaseInfo
    {
    }
}
