/*
 * Sends a string request to an external plugin operation on the main terminal and deserializes the
 * string reply into T. Failures are mapped by T: an error Response object when T's simple name is
 * Response, a rethrow for a type named ResponseForTerminal, and default(T) otherwise.
 */
using System;
using Brarovo.Front.Api.LightningKVS.Services.Interfaces;
using Brarovo.Front.Api.Lightning.Domain;
using Brarovo.Front.Api.Lightning.Domain.Entities;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.LightningKVS.Services;
using SerializationBinder = System.Runtime.Serialization.SerializationBinder;
using SurrogateSelector = System.Runtime.Serialization.ISurrogateSelector;

namespace Brarovo.Front.Api.LightningKVS.Services
{
    public class ExternalOperationService : IExternalOperationService
    {
        private readonly ILog logger;
        private readonly IMainTerminalService mainTerminalService;

        /// <summary>
        /// Both dependencies are required and checked eagerly, so a misconfigured container fails
        /// at construction.
        /// </summary>
        public ExternalOperationService(IMainTerminalService mainTerminalService, ILog logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.mainTerminalService = mainTerminalService ?? throw new ArgumentNullException(nameof(mainTerminalService));
        }

        public T CallExternalOperation<T>(string operationName, string request, int moduleId, string serviceName)
            where T : class
        {
            // When no terminal is set, only a T named exactly Response gets an early error result.
            // Any other T, including a generic Response<X> whose Name differs, continues with
            // whatever GetTerminal returns.
            if (!mainTerminalService.SetTerminal())
            {
                logger.Error("BRARATRO terminal not found");
                if (typeof(T).Name == nameof(Response))
                {
                    return new Response { error = true, message = "BRARATRO terminal not found" } as T;
                }
            }

            var mainTerminal = mainTerminalService.GetTerminal();
            logger.Info($"[{nameof(ExternalOperationService)}.{nameof(CallExternalOperation)}] send request = {request} with operationName = {operationName}");
            
            try
            {
                // The binder and selector are passed as explicit nulls cast to their types; the
                // string-to-string overload carries the request and reply as text.
                var result = PluginContext.Operations.CallExternalOperation<string, string>(moduleId, serviceName, operationName, request, mainTerminal, (SerializationBinder)null, (SurrogateSelector)null);

                if (string.IsNullOrWhiteSpace(result))
                {
                    // An empty or whitespace reply gives default(T), which is null for the
                    // class-constrained T, not an error Response.
                    return default(T);
                }

                logger.Info($"[{nameof(ExternalOperationService)}.{nameof(CallExternalOperation)}] result external operation: {result} {mainTerminal?.Name} {moduleId}");

                //RU: Бывают случаи, когда внешние плагины не кешируют заранее созданный KVSClient. в таких случаях получаем Response вместо Response<<T>>
                //EN: In some cases, external plugins do not cache pre-created KVSClient. In such cases, we get Response instead of Response<<T>>
                var outputResult = result.Deserialize<T>();
                // An error reply is returned, not thrown, with its message prefixed so callers can
                // see it came from the external call.
                if (outputResult is Response externalPluginResponse && externalPluginResponse.error)
                {
                    externalPluginResponse.message = $"CallExternalOperation exception: {externalPluginResponse.message}";
                }

                return outputResult;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                if (typeof(T).Name == nameof(Response))
                {
                    return new Response { error = true, message = e.Message } as T;
                }
                // A throw with no argument rethrows the original exception, keeping its stack
                // trace, for this one type only.
                if (typeof(T).Name == "ResponseForTerminal")
                    throw;
            }
            // Reached only when an exception occurred and T matched neither special name.
            logger.Error($"[{nameof(ExternalOperationService)}.{nameof(CallExternalOperation)}] CallExternalOperation Unsuccessful");
            return default(T);
        }
    }
}
