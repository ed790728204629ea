/*
 * Wraps a queue server built from the caller's message, connection, disconnection and send-error
 * handlers plus a pipe server; Send and Start pass straight through to it, and disposal cancels
 * the token source before disposing the queue server, running once only.
 */
using System;
using System.Threading;
using NLog;
using Brarovo.Communication.Core;
using Brarovo.Communication.Interfaces;
using Brarovo.MessageChannel.Server.Contracts;

namespace Brarovo.Communication.NetFramework
{
	public class CommunicatorServer : ICommunicatorServer
	{
		private readonly ILogger logger;
		private readonly IQueueServer server;
		private readonly CancellationToken cancelToken;
		private readonly CancellationTokenSource cancelSource;
		public bool IsDisposed { get; private set; }
		private readonly string name = string.Empty;

		public CommunicatorServer(
			ReadClientMessageHandler handler, 
			EventHandler<string> connectedHandler,
			EventHandler<string> disconnectedHandler, 
			SendMessageErrorHandler sendMessageErrorHandler, 
			IPipeServer pipeServer,
			ILogger logger = null)
		{
			this.logger = logger;
			
			server = new QueueServer(handler, connectedHandler, disconnectedHandler, sendMessageErrorHandler, pipeServer, logger);

			cancelSource = new CancellationTokenSource();
			cancelToken = cancelSource.Token;
		}


		/// <summary>
		/// The finalizer passes false, so managed members are left alone and only the disposed flag
		/// is set.
		/// </summary>
		~CommunicatorServer()
		{
			Dispose(false);
		}

		public void Send(string clientId, string message)
		{
			server.Send(clientId, message);
		}

		public void Start()
		{
			logger?.Info("Start Pipe server" + name);
			server.Start();
		}

		public void Dispose()
		{
			Dispose(true);
			// Skips the finalizer, since managed cleanup has already run.
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// This guard makes repeated Dispose calls a no-op.
			if(IsDisposed)
			{
				return;
			}

			if(disposing)
			{
				if(cancelSource != null)
				{
					cancelSource.Cancel();
					cancelSource.Dispose();
				}
				server?.Dispose();
			}

			IsDisposed = true;
		}
	}
}
