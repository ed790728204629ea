/*
 * Turns error and retry messages into configured display text taken from an ExceptionSettings
 * object that can be replaced at runtime. GetExternalErrorText and GetInternalErrorText each look
 * the message up by name in their own list and fall back to the message itself, while GetRetryText
 * fills placeholders in the retry template or returns the end-of-retries text.
 */
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using System.Linq;
using Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes;

namespace Brarovo.Front.Api.Lightning.Domain.Helpers
{
    public class ErrorParser : IErrorParser
    {
        /// <summary>
        /// Not readonly, because ChangeExceptionSettings replaces it and every later lookup reads
        /// the new settings; a null value is treated by each method as no configuration.
        /// </summary>
        private ExceptionSettings exceptionSettings;
        private const string tryCountText = "{TryCount}";
        private const string maxRetryGetDataFromBraratroText = "{MaxRetryGetDataFromBraratro}";
        private const string infinityText = "бесконечно";

        public ErrorParser(ExceptionSettings exceptionSettings)
        {
            this.exceptionSettings = exceptionSettings;
        }

        public void ChangeExceptionSettings(ExceptionSettings newExceptionSettings)
        {
            exceptionSettings = newExceptionSettings;
        }

        public string GetExternalErrorText(string message)
        {
            if(exceptionSettings?.ExternalException == null || !exceptionSettings.ExternalException.Any())
            {
                return message;
            }
            // Takes the first entry whose Name equals the message, ignoring case under the current
            // culture; with no match, or a match whose Value is null, the message comes back
            // unchanged.
            return exceptionSettings.ExternalException
                .FirstOrDefault(exception => string.Equals(exception.Name, message, System.StringComparison.CurrentCultureIgnoreCase))?.Value ?? message;
        }

        public string GetInternalErrorText(string message)
        {
            if(exceptionSettings?.InternalException == null || !exceptionSettings.InternalException.Any())
            {
                return message;
            }

            // Same lookup as GetExternalErrorText but over the internal list, so the two lists can
            // map one name to different texts.
            return exceptionSettings.InternalException
                .FirstOrDefault(exception => string.Equals(exception.Name, message, System.StringComparison.CurrentCultureIgnoreCase))?.Value ?? message;
        }

        /// <summary>
        /// While retries continue, "{TryCount}" and "{MaxRetryGetDataFromBraratro}" in the template are
        /// replaced; for example tryCount 2 and maxRetries 5 give "2" and "5". Returns empty when
        /// no template is set.
        /// </summary>
        public string GetRetryText(int tryCount = 0, int maxRetries = 0, bool retriesEnd = false)
        {
            if(exceptionSettings?.RetryText == null)
            {
                return string.Empty;
            }

            if(!retriesEnd)
            {
                var retryString = exceptionSettings.RetryText.RetryGetDataFromBraratro;
                if(string.IsNullOrWhiteSpace(retryString))
                {
                    return string.Empty;
                }

                if(retryString.IndexOf(tryCountText) >= 0)
                {
                    retryString = retryString.Replace(tryCountText, tryCount.ToString());
                }

                if(retryString.IndexOf(maxRetryGetDataFromBraratroText) >= 0)
                {
                    // A maxRetries of 0 is written as the infinityText word instead of "0", so
                    // tryCount 3 with maxRetries 0 gives "3" and that word.
                    if (maxRetries == 0)
                    {
                        retryString = retryString.Replace(maxRetryGetDataFromBraratroText, infinityText);
                    }
                    else
                    {
                        retryString = retryString.Replace(maxRetryGetDataFromBraratroText, maxRetries.ToString());
                    }
                }

                return retryString;
            }

            // After retries end, the end-of-attempts text is returned as stored, with no
            // placeholder replacement.
            return exceptionSettings.RetryText.EndAttemptGetDataFromBraratro;
        }
    }
}
