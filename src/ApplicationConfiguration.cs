/*
 * Sets process-wide Windows Forms rendering and DPI defaults, so it must run before the first
 * window exists.
 */
namespace DistantDesktop;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
