/*
 * Declares the error-text contract: turning a message into external or internal text, building
 * retry text from try counts, and swapping in new ExceptionSettings at run time.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;

namespace Brarovo.Front.Api.Lightning.Domain.Interfaces
{
    /// <summary>
    /// The error-text surface of <see cref="Helpers.ErrorParser"/>.
    /// </summary>
    public interface IErrorParser
    {
        void ChangeExceptionSettings(ExceptionSettings newExceptionSettings);
        string GetExternalErrorText(string message);
        string GetInternalErrorText(string message);
        string GetRetryText(int tryCount = 0, int maxRetries = 0, bool retriesEnd = false);
    }
}
