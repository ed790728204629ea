using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Brarovo.MessageChannel.NamedPipeServerStreamFactory
{
    public class ServerStreamFactory
    {
        /// <summary>
        /// Создает сервер NamedPipe.
        /// </summary>
        /// <param name="pipeName">Название канала.</param>
        /// <param name="maxNumberOrServerInstances">Максимально возможное количество клиентских подключений.</param>
        public static NamedPipeServerStream CreateNamedPipeServer(string pipeName,
                                                                  int maxNumberOrServerInstances)
        {
            return CreateNamedPipeServer(
                pipeName,
                PipeDirection.InOut,
                maxNumberOrServerInstances,
                PipeTransmissionMode.Message,
                PipeOptions.Asynchronous,
                512,
                512);
        }

        /// <summary>
        /// Создает сервер NamedPipe с задаваемыми параметрами.
        /// </summary>
        /// <param name="pipeName">Наименование пайпа.</param>
        /// <param name="pipeDirection">Тип двусторонней связи.</param>
        /// <param name="maxNumberOrServerInstances">Максимальное количество клиентских подключений.</param>
        /// <param name="pipeTransmissionMode">Тип передачи данных.</param>
        /// <param name="pipeOptions">Параметры серверного прокола.</param>
        /// <param name="inBufferSize">Размер входного буфера в байтах.</param>
        /// <param name="outBufferSize">Размер выходного буфера в байтах.</param>
        public static NamedPipeServerStream CreateNamedPipeServer(string pipeName,
                                                                  PipeDirection pipeDirection,
                                                                  int maxNumberOrServerInstances,
                                                                  PipeTransmissionMode pipeTransmissionMode,
                                                                  PipeOptions pipeOptions,
                                                                  int inBufferSize,
                                                                  int outBufferSize)
        {
            if (!OperatingSystem.IsWindows())
            {
                // Off Windows a pipe is a Unix socket: it has no ACL and no message mode.
                return new NamedPipeServerStream(pipeName, pipeDirection, maxNumberOrServerInstances,
                    PipeTransmissionMode.Byte, pipeOptions, inBufferSize, outBufferSize);
            }

            var pipeSecurity = new PipeSecurity();
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize,
                AccessControlType.Allow));

            var windowsIdentity = WindowsIdentity.GetCurrent();
            var currentUserToken = windowsIdentity?.Owner;
            if (currentUserToken != null)
            {
                pipeSecurity.AddAccessRule(new PipeAccessRule(
                    currentUserToken,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            }

            return NamedPipeServerStreamAcl.Create(
                pipeName,
                pipeDirection,
                maxNumberOrServerInstances,
                pipeTransmissionMode,
                pipeOptions,
                inBufferSize,
                outBufferSize,
                pipeSecurity);
        }
    }
}
