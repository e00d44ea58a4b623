/*
 * Eight playing sources, numbered 0 to 7 in declared order.
 */
namespace Meridian.Enums
{
    public enum PlayingSource
    {
        MyAudio,
        Search,
        NowPlaying,
        Friend,
        Group,
        Top,
        Radio,
        Recommends
    }
}
