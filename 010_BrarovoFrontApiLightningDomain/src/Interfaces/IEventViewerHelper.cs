namespace Brarovo.Front.Api.Lightning.Domain.Interfaces
{
    /// <summary>
    /// The event-log surface of <see cref="Helpers.EventViewerHelper"/>.
    /// </summary>
    public interface IEventViewerHelper
    {
        void WriteError(string message);
        void WriteWarning(string message);
        void WriteInfo(string message);
    }
}
