/*
 * Carries no data; raised when the server closes or a read fails.
 */
using System;

namespace Brarovo.MessageChannel.Client.EventArguments
{
    public class ServerDisconnectedEventArgs : EventArgs
    {
    }
}
