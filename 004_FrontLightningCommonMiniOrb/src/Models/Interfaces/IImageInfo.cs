/*
 * Mutable display attributes of an image entry: colors, image, active flag, display type.
 */
namespace FrontLightning.CommonMiniOrb.Models.Interfaces;

public interface IImageInfo
{
    string TextColor { get; set; }
    string Color { get; set; }
    string Image { get; set; }
    bool IsActive { get; set; }
    string DisplayType { get; set; }
}
