using System.Collections.Generic;

namespace Brarovo.Front.Api.Lightning.Domain.Config
{
    /// <summary>
    /// Result of a settings file check, shown as a loading step.
    /// </summary>
    public class SettingsCheckerStatus
    {
        public bool IsValide { get; set; }
        public bool IsWarning { get; set; }
        public List<string> ErrorMessages { get; set; } = new List<string>();
        public List<string> WarningMessages { get; set; } = new List<string>();
        public List<string> ErrorEventLog { get; set; } = new List<string>();
    }
}
