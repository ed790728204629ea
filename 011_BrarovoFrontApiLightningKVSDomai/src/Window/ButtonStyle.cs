/*
 * Defines three button styles; without explicit values they are numbered 0, 1 and 2.
 */
namespace Brarovo.Front.Api.Lightning.KVS.Domain.Window
{
    public enum ButtonStyle
    {
        Normal,
        Down,
        Marked
    }
}
