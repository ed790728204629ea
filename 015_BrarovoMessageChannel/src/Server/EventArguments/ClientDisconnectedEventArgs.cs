/*
 * Event data naming, by id, the client whose pipe connection ended.
 */
namespace Brarovo.MessageChannel.Server.EventArguments {

    using System;

    public class ClientDisconnectedEventArgs : EventArgs {

        public string ClientId { get; set; }

    }

}
