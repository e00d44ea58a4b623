/*
 * Taskbar edges numbered 0 to 3, with Unknown as -1.
 */
namespace Meridian.Helpers
{
    public enum TaskbarPosition
    {
        Unknown = -1,
        Left,
        Top,
        Right,
        Bottom,
    }
}
