/*
 * Carries no data; the event alone marks a successful connection.
 */
using System;

namespace Brarovo.MessageChannel.Client.EventArguments
{
    public class ServerConnectedEventArgs : EventArgs
    {
    }
}
