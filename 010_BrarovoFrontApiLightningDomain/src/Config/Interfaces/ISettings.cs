namespace Brarovo.Front.Api.Lightning.Domain.Config.Interfaces
{
    /// <summary>
    /// Marks a class read from a settings file.
    /// </summary>
    public interface ISettings
    {
    }
}
