/*
 * Holds the first and second background change times as plain integers, each starting at 0.
 */
namespace Brarovo.Front.Api.Lightning.KVS.Domain.Config
{
    public class BackgroundChangeTime
    {
        public int TimeFirstChange { get; set; }
        public int TimeSecondChange { get; set; }
    }
}
