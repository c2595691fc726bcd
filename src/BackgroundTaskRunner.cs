/*
 * Runs an action on a thread-pool task without awaiting it; a null action is ignored, and any
 * exception is logged under the given source instead of being lost.
 */
using System;
using System.Threading.Tasks;

namespace MSFS2024_VIP
{
    public static class BackgroundTaskRunner
    {
        public static void Run(string source, Action action)
        {
            if (action == null) return;

            Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    AppLogger.Log(source, "Background task error: " + ex.Message);
                }
            });
        }
    }
}
