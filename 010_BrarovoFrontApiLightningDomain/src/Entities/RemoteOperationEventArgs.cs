/*
 * Event arguments carrying one command string.
 */
using System;

namespace Brarovo.Front.Api.Lightning.Domain.Entities {
    public class RemoteOperationEventArgs : EventArgs {
        public string Command { get; set; }
    }
}
