/*
 * Configures Windows Forms, logs startup, runs the main window until it closes, and logs the exit
 * even when Run throws.
 */
using DistantDesktop.Core;

namespace DistantDesktop;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Log.Info("APP_START: DistantDesktop starting");
        try
        {
            Application.Run(new MainForm());
        }
        finally
        {
            Log.Info("APP_EXIT: DistantDesktop exiting");
        }
    }
}
