namespace Meridian.Helpers
{
    public static class Constants
    {
        /// <summary>
        /// The message Windows posts when a registered hotkey is pressed.
        /// </summary>
        public const int WM_HOTKEY = 0x0312;
    }
}
