/*
 * Outcome of a send operation: a success flag and optional error text.
 */
namespace Brarovo.MessageChannel.Shared.Models {

    public class TaskResult {

        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }

    }

}
