/*
 * Contract for the asset folder path.
 */
namespace FrontLightning.Common.Configs;

public interface IFolderConfig
{
    public string PathToAssets { get; } 
}
