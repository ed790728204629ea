/*
 * Event data naming, by id, the client whose pipe just connected.
 */
namespace Brarovo.MessageChannel.Server.EventArguments {

    using System;

    public class ClientConnectedEventArgs : EventArgs {

        public string ClientId { get; set; }

    }

}
