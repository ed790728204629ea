/*
 * Joins the order board's view to the plug-in over a named pipe and turns board input into plug-in
 * commands. Start builds the view, then a pipe connector and a queue client wired to the five
 * callbacks below, then starts the checker and then the client. Send maps board inputs to text
 * commands on the client. Incoming messages either answer a loading-status request or go to the
 * view. The connection callbacks update the view's error display and the checker's Connection
 * component. view and client are set only in Start, so Start must run before Send or any callback.
 */
using System;
using Avalonia.Threading;
using Brarovo.Communication.Core;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Constants;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Inputs;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.MiniOrb.Domain.Inputs;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Helpers;
using Brarovo.LoadingStatus.Common.Interfaces;
using Brarovo.MessageChannel.Client.Client;
using Brarovo.MessageChannel.Client.EventArguments;
using FrontLightning.CommonMiniOrb.Communication.Interfaces;
using FrontLightning.CommonMiniOrb.Configs;
using FrontMiniOrb.Models.BussinesLogic.Logics;
using global::LoadingStatus.Checker;

namespace FrontMiniOrb.Models.BussinesLogic
{
    /// <summary>
    /// The order board's agent: joins MiniOrbView to the plug-in's pipe and turns the board's
    /// inputs into the plug-in's commands.
    /// </summary>
    public class MiniOrbBusinessLogic : IAgent, IDisposable
    {
        /// <summary>
        /// The trailing space is part of the prefix. OnMessage compares the whole message for
        /// equality with this prefix plus the loading-status id, so a message with any extra text
        /// after the id goes to the view instead.
        /// </summary>
        private const string RemoteOperation = "RemoteOperation ";

        private readonly IComponentChecker<IComponentDefinitionState> checker;
        private readonly IMiniOrbFrontLightnSettings settings;
        private readonly ILog log;
        private readonly IErrorParser errorParser;
        /// <summary>
        /// view and client stay null until Start has run.
        /// </summary>
        private MiniOrbView view;
        private QueueClient client;

        /// <summary>
        /// Settings are not loaded yet when the agent is made; they are read in Start.
        /// </summary>
        public MiniOrbBusinessLogic(IComponentChecker<IComponentDefinitionState> checker,
            IMiniOrbFrontLightnSettings settings, ILog log, IErrorParser errorParser)
        {
            this.checker = checker;
            this.settings = settings;
            this.log = log;
            this.errorParser = errorParser;
        }

        /// <summary>
        /// The Start argument, sent first in the handshake on every connect.
        /// </summary>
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
            // The board's windows go to the view models on the UI thread.
            view = new MiniOrbView(checker, settings, window => Dispatcher.UIThread.Post(() => Event?.Invoke(window)),
                argument, errorParser, eventViewerHelper, log);

            // A single server entry. A missing MainServer becomes ".", the local machine for a
            // named pipe.
            var servers = new[] { new ServerInfo(settings.MainServer ?? ".", 0) };
            // A null ConnectionAttempts counts as 0. Only a positive count picks the constructor
            // that takes it; otherwise the connector is built without a count. A null timeout
            // becomes 0.
            var attempts = settings.ConnectionAttempts ?? 0;
            var connector = attempts > 0
                ? new PipeClientConnector(servers, PipeConnection.KvsNamedPipeServer, settings.ConnectionTimeout ?? 0, attempts, log.CurrentLogger)
                : new PipeClientConnector(servers, PipeConnection.KvsNamedPipeServer, settings.ConnectionTimeout ?? 0, log.CurrentLogger);
            client = new QueueClient(OnMessage, OnConnected, OnDisconnected, OnConnectionFailed, OnSendError, connector, log.CurrentLogger);

            // The checker is started before the client, so any connection result the callbacks
            // report arrives after StartProcessing.
            checker.StartProcessing();
            client.Start();
        }

        /// <summary>
        /// A tap bumps its order, the page buttons turn the plug-in's pages, the banner's close
        /// hides it here, and closing the window stops the pipe.
        /// </summary>
        public void Send(Input input)
        {
            // Inputs that match no case are ignored.
            switch (input)
            {
                case MiniOrbBumpInput bump:
                    // The command is the bump id, a space and the order's Guid.
                    client.Send($"{IdOperations.KMBump} {bump.OrderId}");
                    break;
                // Left sends Shift_Up and right sends Shift_Down. Neither carries an argument.
                case MiniOrbWindowInput { ButtonId: IdOperations.MiniOrbScreenLeftClick }:
                    client.Send($"{IdOperations.KMShift_Up}");
                    break;
                case MiniOrbWindowInput { ButtonId: IdOperations.MiniOrbScreenRightClick }:
                    client.Send($"{IdOperations.KMShift_Down}");
                    break;
                case MiniOrbWindowInput { ButtonId: IdOperations.MiniOrbCloseOldOrdersError }:
                    // Handled only in the view; nothing goes down the pipe.
                    view.HideOldOrdersError();
                    break;
                case GraphicClosing:
                    Dispose();
                    break;
            }
        }

        /// <summary>
        /// Only the client is disposed. The ?. lets this run even when Start never did.
        /// </summary>
        public void Dispose() => client?.Dispose();

        private void OnConnected(object sender, EventArgs e)
        {
            // Runs on every connect, including reconnects. Errors are cleared first, then the Id
            // and the settings as JSON are sent, and only then is Connection marked successful.
            view.ClearProcessingErrors();
            client.Send($"{Id} {settings.GetJsonStringSettings()}");
            checker.GetComponentDefinitionById(ComponentDefinitionStateId.Connection).Success();
        }

        private void OnMessage(string message)
        {
            // A loading-status request is answered with the view's terminal status, serialized
            // after the same id and a space, and is not passed to the view.
            if (message == RemoteOperation + IdOperations.KMLoadingStatus)
            {
                client.Send($"{IdOperations.KMLoadingStatus} {SerializeHelper.Serialize(view.GetTerminalStatus())}");
                return;
            }

            view.Processing(message);
        }

        /// <summary>
        /// Only a failed connect carries a real attempt number. A disconnect or a send error is
        /// reported as attempt 1.
        /// </summary>
        private void OnConnectionFailed(object sender, ServerConnectionFailedEventArgs e) =>
            ConnectionError(e.Exception?.Message, e.AttemptNumber);

        private void OnDisconnected(object sender, EventArgs e) => ConnectionError(null, 1);

        private void OnSendError(object sender, Exception e) => ConnectionError(e?.Message, 1);

        private void ConnectionError(string message, int attempt)
        {
            // A null message, such as a disconnect or an exception without text, is replaced with
            // the default connection error text.
            message ??= InernalErrors.ConnectionError;
            // The limit passed to the view is 0 when ConnectionAttempts is unset.
            view.ProcessingErrors(message, attempt, settings.ConnectionAttempts ?? 0);
            checker.GetComponentDefinitionById(ComponentDefinitionStateId.Connection).Error(message);
        }
    }
}
