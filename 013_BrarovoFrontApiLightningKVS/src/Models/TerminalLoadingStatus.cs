/*
 * Plain settable data object implementing ITerminalLoadingStatus: a step name, step text and step
 * colour, plus an array of messages.
 */
using Brarovo.Front.Api.RemoteControl.Contracts;

namespace Brarovo.Front.Api.LightningKVS.Models
{
    public class TerminalLoadingStatus : ITerminalLoadingStatus
    {
        public string StepName { get; set; }
        public string StepText { get; set; }
        public string StepColor { get; set; }
        public string[] Message { get; set; }
    }
}
