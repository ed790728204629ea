/*
 * Joins the kitchen screen to the plug-in's named pipe and to an optional serial bump bar. Start
 * builds the view, the user actions and the queue client, starts the checker and the client, then
 * opens the port. Screen inputs and bump-bar lines both pass through KVSUserActions to become pipe
 * messages. Incoming messages with the remote prefix are also handled there, and any answer is
 * sent back. Everything else goes to the view. The agent passes itself to KVSView and can close
 * the port through DisableComPort. view, userActions and client are set only in Start.
 */
using System;
using System.IO;
using Avalonia.Threading;
using Brarovo.Communication.Core;
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Inputs;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.Domain.Window;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Helpers;
using Brarovo.LoadingStatus.Common.Interfaces;
using Brarovo.MessageChannel.Client.Client;
using Brarovo.MessageChannel.Client.EventArguments;
using FrontLightning.Common.Communication.Interfaces;
using FrontLightning.Common.Configs;
using KVS.Models.BussinesLogic.Logics;
using KVS.Models.Interfaces;
using KVS.Models.SerialPort;
using LoadingStatus.Checker;

namespace KVS.Models.BussinesLogic
{
    /// <summary>
    /// The kitchen screen's agent: joins the screen (KVSView, KVSUserActions) to the plug-in's
    /// pipe and to the bump bar's serial port.
    /// </summary>
    public class KVSBussinesLogic : IAgent, ICanDisableComPort, IDisposable
    {
        /// <summary>
        /// A 16-character prefix, with its trailing space. OnMessage strips it to get the command.
        /// </summary>
        private const string RemoteOperation = "RemoteOperation ";

        private readonly IComponentChecker<IComponentDefinitionState> checker;
        private readonly IFrontLightnSettings settings;
        private readonly ILog log;
        private readonly IErrorParser errorParser;
        /// <summary>
        /// Made with the agent, so Dispose and DisableComPort can close it even if Start never
        /// opened it.
        /// </summary>
        private readonly ISerialPortOpener serialPort = new SerialPortOpener();
        private KVSView view;
        private KVSUserActions userActions;
        private QueueClient client;

        /// <summary>
        /// Settings are not loaded yet when the agent is made; they are read in Start.
        /// </summary>
        public KVSBussinesLogic(IComponentChecker<IComponentDefinitionState> checker, IFrontLightnSettings settings,
            ILog log, IErrorParser errorParser)
        {
            this.checker = checker;
            this.settings = settings;
            this.log = log;
            this.errorParser = errorParser;
        }

        public string Id { get; private set; }

        public event IAgent.AgentEventHandler Event;

        public void Start(string argument)
        {
            Id = argument;
            var eventLogging = settings.EventLogging;
            // With no event-logging settings, both the source and the journal fall back to
            // "Application" and debug event logging is off.
            var eventViewerHelper = new EventViewerHelper(log.CurrentLogger, eventLogging?.SourceName ?? "Application",
                eventLogging?.JournalName ?? "Application", eventLogging?.DebugEventLogging ?? false);
            // The screen's windows go to the view models on the UI thread.
            view = new KVSView(checker, settings, window => Dispatcher.UIThread.Post(() => Event?.Invoke(window)),
                argument, errorParser, eventViewerHelper, this, log);
            userActions = new KVSUserActions(view, argument, settings, log);

            // A missing MainServer becomes ".", the local machine for a named pipe.
            var servers = new[] { new ServerInfo(settings.MainServer ?? ".", 0) };
            // Only a positive ConnectionAttempts uses the constructor with a count. A null count
            // or a null timeout becomes 0.
            var attempts = settings.ConnectionAttempts ?? 0;
            var connector = attempts > 0
                ? new PipeClientConnector(servers, PipeConnection.KvsNamedPipeServer, settings.ConnectionTimeout ?? 0, attempts, log.CurrentLogger)
                : new PipeClientConnector(servers, PipeConnection.KvsNamedPipeServer, settings.ConnectionTimeout ?? 0, log.CurrentLogger);
            client = new QueueClient(OnMessage, OnConnected, OnDisconnected, OnConnectionFailed, OnSendError, connector, log.CurrentLogger);

            checker.StartProcessing();
            client.Start();
            // The port opens after the client has started, and its commands are sent through that
            // client.
            OpenComPort(argument);
        }

        public void Send(Input input)
        {
            // Closing the window disposes the client, the user actions and the port, and sends
            // nothing.
            if (input is GraphicClosing)
            {
                Dispose();
                return;
            }

            // The ?. returns null before Start. A null or empty action is not sent.
            var message = userActions?.GetUserAction(input);
            if (!string.IsNullOrEmpty(message))
            {
                client.Send(message);
            }
        }

        public void DisableComPort()
        {
            serialPort.Close();
            // Both flags false marks the remote controller as neither connected nor in error.
            view?.UpdateRemoteControllerStatus(false, false);
        }

        public void Dispose()
        {
            client?.Dispose();
            userActions?.Dispose();
            serialPort.Close();
        }

        private void OnConnected(object sender, EventArgs e)
        {
            view.ClearProcessingErrors();
            // The first message on each connect, including reconnects, is the user action for
            // Initialized.
            client.Send(userActions.GetUserAction(new Initialized()));
            checker.GetComponentDefinitionById(ComponentDefinitionStateId.ConnectionDefenition).Success();
        }

        private void OnMessage(string message)
        {
            // Example: "RemoteOperation  foo " drops its first 16 characters and is trimmed to
            // "foo" before it reaches ProcessExternalInputs.
            if (message.StartsWith(RemoteOperation))
            {
                var answer = userActions.ProcessExternalInputs(message.Substring(RemoteOperation.Length).Trim());
                if (!string.IsNullOrEmpty(answer))
                {
                    client.Send(answer);
                }
                return;
            }

            view.Processing(message);
        }

        /// <summary>
        /// Only a failed connect carries a real attempt number. A disconnect or a send error counts
        /// as attempt 1.
        /// </summary>
        private void OnConnectionFailed(object sender, ServerConnectionFailedEventArgs e) =>
            ConnectionError(e.Exception?.Message, e.AttemptNumber);

        private void OnDisconnected(object sender, EventArgs e) => ConnectionError(null, 1);

        private void OnSendError(object sender, Exception e) => ConnectionError(e?.Message, 1);

        private void ConnectionError(string message, int attempt)
        {
            // A null message is replaced with the default connection error text.
            message ??= InernalErrors.ConnectionError;
            view.ProcessingErrors(message, attempt, settings.ConnectionAttempts ?? 0);
            checker.GetComponentDefinitionById(ComponentDefinitionStateId.ConnectionDefenition).Error(message);
        }

        /// <summary>
        /// The bump bar named in the screen's SettingsComKVS.xml: each line it sends is a command.
        /// </summary>
        private void OpenComPort(string screen)
        {
            // The file sits under the screen's own folder: PathToPar, then the screen name, then
            // the default file name.
            var file = Path.Combine(Config.PathToPar, screen, SettingsComKVS.DefaultSettingsFile);
            var comSettings = new SettingsComKVS();
            try
            {
                SettingsReader.Read(file, comSettings);
            }
            catch (Exception e)
            {
                // An unreadable file leaves the port closed and the view's remote-controller
                // status unchanged.
                log.Error(e, "Bump bar settings not read");
                return;
            }

            // A blank port name means no bump bar, and the status is left untouched.
            if (string.IsNullOrWhiteSpace(comSettings.PortName))
            {
                return;
            }

            // Subscribed before opening so that no command is missed. Each line follows the same
            // path as a remote operation from the pipe.
            serialPort.CommandReceived += command =>
            {
                var message = userActions.ProcessExternalInputs(command);
                if (!string.IsNullOrEmpty(message))
                {
                    client.Send(message);
                }
            };
            // The text returned by OpenCOMPort is written to the log at Info level.
            log.Info(serialPort.OpenCOMPort(comSettings.PortName));
            // The second flag is the inverse of the first, so a port that failed to open shows as
            // an error.
            view.UpdateRemoteControllerStatus(serialPort.IsOpen, !serialPort.IsOpen);
        }
    }
}
