using System.Collections.Generic;

namespace Brarovo.Front.Api.Lightning.Domain.Entities
{
    /// <summary>
    /// What SettingsReader's check found in a settings file.
    /// </summary>
    public class SettingsErrorInfo
    {
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
