/*
 * Holds one complete decoded message, with trailing NUL characters removed.
 */
using System;

namespace Brarovo.MessageChannel.Client.EventArguments
{
    public class ServerMessageReceivedEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
