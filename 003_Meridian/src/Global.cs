/*
 * Holds a single static flag, IsAuthorized, shared across the whole process.
 */
namespace Meridian
{
    public static class Global
    {
        #region Public Fields (1)

        public static bool IsAuthorized;

        #endregion
    }
}
