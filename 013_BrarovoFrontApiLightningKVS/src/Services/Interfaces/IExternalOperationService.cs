/*
 * Declares one generic call that runs a named external operation and returns a reference-type
 * result.
 */
namespace Brarovo.Front.Api.LightningKVS.Services.Interfaces
{
    public interface IExternalOperationService
    {
        T CallExternalOperation<T>(string operationName, string request, int moduleId, string serviceName) where T : class;
    }
}
