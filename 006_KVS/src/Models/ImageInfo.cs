/*
 * Colors, image, active flag and display type for a displayed image; the constructor starts every
 * string as empty and IsActive as false, so a fresh instance holds no null strings.
 */
using KVS.Models.Interfaces;

namespace KVS.Models
{
    public class ImageInfo : IImageInfo
    {
        public string TextColor { get; set; }
        public string Color { get; set; }
        public string Image { get; set; }
        public bool IsActive { get; set; }
        public string DisplayType { get; set; }

        public ImageInfo()
        {
            Image = string.Empty;
            TextColor = string.Empty;
            Color = string.Empty;
            Image = string.Empty;
            IsActive = false;
            DisplayType = string.Empty;
        }
    }
}
