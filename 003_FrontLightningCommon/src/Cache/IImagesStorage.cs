/*
 * Contract for getting a cached bitmap by name, or null when there is none.
 */
using Avalonia.Media.Imaging;
using FrontLightning.Common.Models.Interfaces;

namespace FrontLightning.Common.Cache;

public interface IImagesStorage
{
    public Bitmap? Get(string? name);
}
