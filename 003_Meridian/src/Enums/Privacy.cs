/*
 * Privacy levels; SetPlayNow sends the chosen level's number, 0 to 3.
 */
namespace Meridian.Enums
{
    public enum Privacy
    {
        Allow,
        Anonymous,
        FriendsOnly,
        Deny
    }
}
