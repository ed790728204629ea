/*
 * Holds two integer settings for the left and right arrows, both marked IgnoreCheck, and each
 * starts at 0.
 */
using Brarovo.Front.Api.Lightning.Domain.Config.Attributes;
namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    public class ArrowsKitchenLine
    {
        [IgnoreCheck]
        public int MFYforLeftArrow { get; set; }

        [IgnoreCheck]
        public int MFYforRightArrow { get; set; }
    }
}
