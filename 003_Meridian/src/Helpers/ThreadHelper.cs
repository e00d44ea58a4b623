using System;
using System.Threading.Tasks;
using NLog;

namespace Meridian.Helpers
{
    public static class ThreadHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs the action on a background thread. An exception is logged, not rethrown.
        /// </summary>
        public static void InvokeAsync(Action action)
        {
            Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            });
        }
    }
}
