using System;
using System.IO;
using Brarovo.Front.Api.Lightning.Domain.Constants;

namespace Brarovo.Front.Api.Lightning.Domain.Config
{
    /// <summary>
    /// The folders beside the program: settings (Par) and assets.
    /// </summary>
    public static class Config
    {
        public static string PathToPar { get; set; } = Path.Combine(AppContext.BaseDirectory, FolderNames.Settings);

        public static string PathToAssets { get; set; } = Path.Combine(AppContext.BaseDirectory, FolderNames.Assets);
    }
}
