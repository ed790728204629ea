/*
 * Runs the named-pipe transport end to end. A CommunicatorServer over a PipeServer and a
 * QueueClient over a PipeClientConnector share a fresh pipe name, and their callbacks push
 * whatever arrives into blocking collections that the test waits on. The first test learns the
 * client id from the server's connect callback and sends two messages each way, one of them long
 * and non-ASCII. It then disposes the server and checks that the connector notices. The second
 * test checks that a send with no connection reports failure.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Brarovo.Communication.Core;
using Brarovo.Communication.NetFramework;
using Brarovo.MessageChannel.Client.Client;
using Brarovo.MessageChannel.NamedPipeServerStreamFactory;
using Brarovo.MessageChannel.Server.Server;
using NLog;
using Xunit;

namespace Lightning.Tests
{
    public class PipeTransportTests
    {
        private static readonly ILogger Logger = LogManager.GetLogger("tests");

        [Fact]
        public async Task CommunicatorServerAndQueueClientExchangeMessagesBothWays()
        {
            // A new GUID per run keeps this server from sharing a name with any other pipe. The
            // "N" format gives 32 hex digits with no hyphens.
            var pipeName = "LightningTest" + Guid.NewGuid().ToString("N");
            // The connect callback runs on the server's side. RunContinuationsAsynchronously keeps
            // the awaiting test code off that thread. TrySetResult, unlike SetResult, does not
            // throw if a second connect arrives.
            var connected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var atServer = new BlockingCollection<(string ClientId, string Message)>();
            var atClient = new BlockingCollection<string>();

            var server = new PipeServer(pipeName, ServerStreamFactory.CreateNamedPipeServer, Logger);
            using var communicator = new CommunicatorServer((id, m) => atServer.Add((id, m)),
                (s, id) => connected.TrySetResult(id), (s, id) => { }, (s, id, e) => { }, server, Logger);
            communicator.Start();

            var connector = new PipeClientConnector(new[] { new ServerInfo(".", 0) }, pipeName, 1, Logger);
            using var client = new QueueClient(m => atClient.Add(m), (s, e) => { }, (s, e) => { }, (s, e) => { }, (s, e) => { }, connector, Logger);
            client.Start();

            // The id passed to the connect callback is the key the server needs to address
            // replies, so nothing is sent until it is known.
            var clientId = await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The 3000 accented characters check that a long, multi-byte message arrives whole and
            // unchanged in both directions.
            var longText = "kvs111 " + new string('é', 3000) + "end";

            client.Send(longText);
            client.Send("ServeCurrent 1");
            // TryTake with a timeout turns a lost message into a failed assertion instead of a
            // hang. Taking two messages in turn also checks the order they arrived in.
            Assert.True(atServer.TryTake(out var first, TimeSpan.FromSeconds(10)));
            Assert.Equal((clientId, longText), first);
            Assert.True(atServer.TryTake(out var second, TimeSpan.FromSeconds(10)));
            Assert.Equal("ServeCurrent 1", second.Message);

            communicator.Send(clientId, "Init OK");
            communicator.Send(clientId, longText);
            Assert.True(atClient.TryTake(out var reply, TimeSpan.FromSeconds(10)));
            Assert.Equal("Init OK", reply);
            Assert.True(atClient.TryTake(out var longReply, TimeSpan.FromSeconds(10)));
            Assert.Equal(longText, longReply);

            // When the server goes away the connector no longer reports a connection.
            var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before Dispose so the disconnect event cannot fire unseen.
            connector.ServerDisconnectedEvent += (s, e) => disconnected.TrySetResult();
            communicator.Dispose();
            await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(connector.IsConnected);
        }

        [Fact]
        public async Task ASendBeforeTheConnectorHasAClientFailsAsNotConnected()
        {
            var connector = new PipeClientConnector(new[] { new ServerInfo(".", 0) }, "LightningTest" + Guid.NewGuid().ToString("N"), 1, Logger);
            // The connector is created but never started, so there is no server to reach.
            Assert.False((await connector.SendMessage("Init")).IsSuccess);
        }
    }
}
