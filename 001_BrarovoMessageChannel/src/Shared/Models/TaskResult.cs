/*
 * Outcome of a send: a success flag and, on failure, the reason.
 */
namespace Brarovo.MessageChannel.Shared.Models
{
    public class TaskResult
    {
        public bool IsSuccess { get; set; }

        public string ErrorMessage { get; set; }
    }
}
