/*
 * Exposes the asset folder from the static Config through IFolderConfig, so callers can take the
 * path as an injected dependency.
 */
using Brarovo.Front.Api.Lightning.Domain.Config;
using Brarovo.Front.Api.Lightning.Domain.Helpers;
using Brarovo.Front.Api.Lightning.Domain.Interfaces;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config;
using Brarovo.Front.Api.Lightning.KVS.Domain.Config.Interfaces;

namespace FrontLightning.Common.Configs;

    public class FolderConfig: IFolderConfig
    {
        public string PathToAssets => Config.PathToAssets;
    }
