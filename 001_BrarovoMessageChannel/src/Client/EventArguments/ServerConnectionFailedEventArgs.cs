/*
 * Describes one failed connect: attempt number, time and the exception raised.
 */
using System;

namespace Brarovo.MessageChannel.Client.EventArguments
{
    public class ServerConnectionFailedEventArgs : EventArgs
    {
        public int AttemptNumber { get; set; }

        public DateTime TimeStamp { get; set; }

        public Exception Exception { get; set; }
    }
}
