/*
 * How a top entry moved; GetTop picks one from each change value.
 */
namespace Meridian.Models
{
    public enum TopAudioChangeType
    {
        NoChange,
        New,
        Up,
        Down
    }
}
