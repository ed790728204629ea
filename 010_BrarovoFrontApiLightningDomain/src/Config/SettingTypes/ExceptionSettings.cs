/*
 * Holds the error and retry settings: a retry count, a sleep time, two retry texts, and external
 * and internal exception lists as name/value entries. RetryText and both lists start non-null, so
 * a new instance has them empty rather than null.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.Lightning.Domain.Config.SettingTypes
{
    /// <summary>
    /// The texts for errors and retries.
    /// </summary>
    public class ExceptionSettings
    {
        public int MaxRetryGetDataFromBraratro { get; set; }
        public int TimeSleepWithException { get; set; }
        public RetryText RetryText { get; set; } = new RetryText();
        public List<BaseInfo> ExternalException { get; set; } = new List<BaseInfo>();
        public List<BaseInfo> InternalException { get; set; } = new List<BaseInfo>();
    }

    public class RetryText
    {
        public string RetryGetDataFromBraratro { get; set; }
        public string EndAttemptGetDataFromBraratro { get; set; }
    }
}
