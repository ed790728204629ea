/*
 * Payload shapes for terminal status: one terminal's code and active flag, and an error with a
 * description and details.
 */
namespace Brarovo.Front.Api.Lightning.KVS.Domain.Entities
{
    public class TerminalStatusChanged
    {
        public string code { get; set; }

        public bool isActive { get; set; }
    }

    public class TerminalStatusChangedError
    {
        public string description { get; set; }

        public string details { get; set; }
    }
}
