/*
 * Runs the launcher as one instance, held by a named mutex: a second copy exits without showing
 * anything, while the holder loads settings, prepares networking, deletes any leftover .old
 * launcher and runs the main window.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace MisfireLauncher
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool updated = Array.IndexOf(args, "--updated") >= 0;

            bool createdNew;
            using (Mutex m = new Mutex(false, "MisfireLauncher.SingleInstance"))
            {
                // A copy started by the self-update with --updated waits up to ten seconds for the
                // exiting launcher to release the mutex; a normal start gives up at once. An
                // abandoned mutex still counts as acquired.
                try { createdNew = m.WaitOne(updated ? 10000 : 0); }
                catch (AbandonedMutexException) { createdNew = true; }
                if (!createdNew) return;

                try
                {
                    LauncherConfig.Load();
                    Core.InitNet();
                    Patcher.CleanupOldLauncher();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new MainForm());
                }
                finally
                {
                    m.ReleaseMutex();
                }
            }
        }
    }
}
