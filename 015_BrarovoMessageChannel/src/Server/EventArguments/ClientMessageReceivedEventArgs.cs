/*
 * Event data carrying one received text message and the client id it came from.
 */
namespace Brarovo.MessageChannel.Server.EventArguments {

    using System;

    public class ClientMessageReceivedEventArgs : EventArgs {

        public string Message { get; set; }
        public string ClientId { get; set; }

    }

}
