/*
 * Installs the product for the current user. PerformInstall unpacks the zip that the build embeds
 * in this assembly into the chosen folder, writes the optional desktop and Start Menu shortcuts,
 * registers the uninstall entry under HKEY_CURRENT_USER and, when asked, start at sign-in. It
 * reports a percentage and a status text through a callback, and a failure leaves its message in
 * LastErrorMessage for the wizard's error dialog.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace Peldavex.Installer
{
    public static class InstallerEngine
    {
        /// <summary>
        /// The message of the exception that ended the last PerformInstall, or null after a
        /// success.
        /// </summary>
        public static string LastErrorMessage { get; private set; }

        /// <summary>
        /// Installs into installDir, overwriting an earlier copy there, and returns true on
        /// success. Progress runs from above the bar's starting 10 to 100. Any exception ends the
        /// install, is kept in LastErrorMessage and gives false.
        /// </summary>
        public static bool PerformInstall(string installDir, bool desktop, bool startMenu, bool launch, Action<int, string> progress)
        {
            LastErrorMessage = null;
            try
            {
                string dir = Path.GetFullPath(installDir);
                Directory.CreateDirectory(dir);
                string exePath = Path.Combine(dir, "PELDAVEX.exe");

                // The build zips the product's files and embeds them under this name.
                using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("PELDAVEX.zip"))
                using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read))
                {
                    int done = 0;
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        entry.ExtractToFile(Path.Combine(dir, entry.FullName), true);
                        done++;
                        progress(10 + 70 * done / zip.Entries.Count, "Extracting " + entry.FullName + "...");
                    }
                }

                // Mono has no COM for IShellLink, so each shortcut is an Internet Shortcut file,
                // which Windows shows as a shortcut too.
                string shortcut = "[InternetShortcut]\r\nURL=" + new Uri(exePath).AbsoluteUri + "\r\n";
                if (desktop)
                {
                    progress(85, "Creating desktop shortcut...");
                    WriteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), shortcut);
                }
                if (startMenu)
                {
                    progress(90, "Creating Start Menu program group...");
                    // Built from ApplicationData because Mono returns "" for SpecialFolder.Programs.
                    WriteShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Microsoft", "Windows", "Start Menu", "Programs", "PELDAVEX"), shortcut);
                }

                progress(95, "Registering PELDAVEX...");
                // The wizard's constructor looks for this key to offer the upgrade on the next run.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PELDAVEX"))
                {
                    key.SetValue("DisplayName", "PELDAVEX");
                    key.SetValue("DisplayVersion", "3.0.0");
                    key.SetValue("Publisher", "MivoNor");
                    key.SetValue("InstallLocation", dir);
                }
                if (launch)
                {
                    using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    {
                        run.SetValue("PELDAVEX", "\"" + exePath + "\"");
                    }
                }

                progress(100, "Installation complete.");
                return true;
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes PELDAVEX.url into folder, creating the folder when it is missing.
        /// </summary>
        private static void WriteShortcut(string folder, string shortcut)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "PELDAVEX.url"), shortcut);
        }
    }
}
