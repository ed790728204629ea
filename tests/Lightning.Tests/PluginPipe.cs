/*
 * Supplies the headless Avalonia app that the whole test assembly runs in. It also supplies a
 * server on the plug-in's fixed named pipe for tests of the screens. Tests read with Next, answer
 * with Send and wait on screen state with WaitFor. Both of the waiting methods run pending
 * dispatcher jobs themselves, because headless UI work only runs when pumped. Parallel runs are
 * switched off for the assembly, so only one test at a time uses that fixed pipe name.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Avalonia.Threading;
using Brarovo.Communication.NetFramework;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.MessageChannel.NamedPipeServerStreamFactory;
using Brarovo.MessageChannel.Server.Server;
using NLog;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Lightning.Tests.PluginPipe))]

namespace Lightning.Tests
{
    /// <summary>
    /// The plug-in's end of the screens' pipe, for tests of the screens; and the headless app they
    /// run in.
    /// </summary>
    public sealed class PluginPipe : IDisposable
    {
        /// <summary>
        /// The AvaloniaTestApplication attribute names this type, and the headless test framework
        /// builds its app from this method: the real App, the headless platform and ReactiveUI.
        /// </summary>
        public static Avalonia.AppBuilder BuildAvaloniaApp() =>
            Avalonia.ReactiveUI.AppBuilderExtensions.UseReactiveUI(
                Avalonia.Headless.AvaloniaHeadlessPlatformExtensions.UseHeadless(
                    Avalonia.AppBuilder.Configure<LightningFront.KVS.App>(), new Avalonia.Headless.AvaloniaHeadlessPlatformOptions()));

        private readonly CommunicatorServer communicator;
        private readonly BlockingCollection<string> received = new BlockingCollection<string>();
        /// <summary>
        /// Holds the id of the client that sent the latest message. It stays null until the screen
        /// has sent something, so Send is only meaningful after a first message.
        /// </summary>
        private string clientId;

        public PluginPipe()
        {
            var logger = LogManager.GetLogger("tests");
            var server = new PipeServer(PipeConnection.KvsNamedPipeServer, ServerStreamFactory.CreateNamedPipeServer, logger);
            // The receive callback records the sender's id before queueing the message, so a reply
            // sent after taking a message goes to that sender.
            communicator = new CommunicatorServer((id, m) => { clientId = id; received.Add(m); }, (s, id) => { }, (s, id) => { }, (s, id, e) => { }, server, logger);
            communicator.Start();
        }

        public void Send(string message) => communicator.Send(clientId, message);

        /// <summary>
        /// The next message from the screen, pumping the UI thread while it waits.
        /// </summary>
        public string Next(Func<string, bool> match)
        {
            // Each pass runs pending UI jobs, then waits up to 50 ms for a message. A message that
            // fails match is taken and dropped, not put back.
            var until = DateTime.Now.AddSeconds(15);
            while (DateTime.Now < until)
            {
                Dispatcher.UIThread.RunJobs();
                if (received.TryTake(out var message, 50) && match(message))
                {
                    return message;
                }
            }
            throw new TimeoutException("no message from the screen");
        }

        /// <summary>
        /// Pumps the UI thread until the condition holds.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            // The condition is checked before any pumping, so WaitFor returns at once if it
            // already holds. After 15 s the assertion fails the test.
            var until = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "condition not met in time");
                Dispatcher.UIThread.RunJobs();
                // The short sleep keeps the loop from spinning while pipe traffic and timers catch
                // up.
                Thread.Sleep(50);
            }
        }

        public void Dispose() => communicator.Dispose();
    }
}
