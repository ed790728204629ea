/*
 * Plain data holder pairing a client identifier with message text.
 */
namespace Brarovo.Communication.Core
{
    public class QueueMessage
    {
        public string ClientId { get; set; }
        public string Message { get; set; }
    }
}
