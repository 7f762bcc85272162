using System;
using System.Diagnostics;

namespace DALRONO.Web
{
    public static class DesktopLauncher
    {
        /// <summary>Hands the URL to the system's browser: shell-execute on Windows, xdg-open elsewhere.</summary>
        public static void OpenBrowser(string url)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo("xdg-open", url) { UseShellExecute = false });
            }
        }
    }
}
