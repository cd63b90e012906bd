/*
 * Sets up or removes a browser extension in two ways: for Chrome it writes or deletes a key under
 * HKLM that holds an update URL, and for Firefox, Opera and Edge it opens the browser on a store
 * page. The registry helpers walk a path array one key at a time from HKLM and return a failure as
 * an HResult instead of throwing. The launch helpers swallow start failures, except the Edge
 * loopback command and openSupport, which let exceptions reach the caller.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;

namespace Obsavio.BrowserExtensionInstaller
{
    class ExtensionInstaller
    {

        // RegPath exists in reg HKLM/SOFTWARE/WOW6432Node/Google/Chrome/Extensions

        private static string[] chromeRegPath64 = new string[] { "SOFTWARE", "WOW6432Node", "Google", "Chrome", "Extensions", "ihmelecnjfkpjfhnofdegegekeeoiiel" };
        /// <summary>
        /// Each Chrome path ends in the extension's ID key; one array reaches it under WOW6432Node
        /// and the other directly under SOFTWARE, so both registry views get the entry.
        /// </summary>
        private static string[] chromeRegPath32 = new string[] { "SOFTWARE", "Google", "Chrome", "Extensions", "ihmelecnjfkpjfhnofdegegekeeoiiel" };
        /// <summary>
        /// Chrome reads the update_url value in the extension's ID key to learn where to fetch the
        /// extension from.
        /// </summary>
        private static string chromeName = "update_url";
        private static string chromeValue = "https://clients2.google.com/service/update2/crx";

        // RegPath exists in reg HKLM/SOFTWARE/WOW6432Node/Mozilla/Firefox/Extensions

        private static string[] firefoxRegPath32 = new string[] { "SOFTWARE", "WOW6432Node", "Mozilla", "Firefox", "Extensions" };
        /// <summary>
        /// Unlike the Chrome paths, both Firefox paths end at Extensions itself, so uninstalling
        /// deletes that whole key and every entry under it, not just one extension's key.
        /// </summary>
        private static string[] firefoxRegPath64 = new string[] { "SOFTWARE", "Mozilla", "Firefox", "Extensions" };

        internal static void InstallChromeExtension()
        {
            // The second call runs even if the first fails, because errors come back as return
            // codes rather than exceptions.
            InstallExtensionThroughRegistry(chromeName, chromeValue, chromeRegPath32);
            InstallExtensionThroughRegistry(chromeName, chromeValue, chromeRegPath64);
        }

        internal static void InstallFirefoxExtension()
        {
            // Firefox gets no registry entry here; its store page is opened instead.
            OpenAndInstallFirefox();
        }

        internal static void UninstallChromeExtension()
        {
            UninstallExtensionThroughRegistry(chromeRegPath32);
            UninstallExtensionThroughRegistry(chromeRegPath64);
        }

        internal static void UninstallFirefoxExtensionFromExtension()
        {
            UninstallExtensionThroughRegistry(firefoxRegPath32);
            UninstallExtensionThroughRegistry(firefoxRegPath64);
        }

        /// <summary>
        /// Returns 0 on success or the caught exception's HResult. With chromeRegPath32, for
        /// example, the deepest key is SOFTWARE\Google\Chrome\Extensions\&lt;id&gt;, and update_url
        /// is set there.
        /// </summary>
        private static int InstallExtensionThroughRegistry(string subkeyName, string subkeyValue, string[] registryPath)
        {
            try
            {
                RegistryKey hKey = Registry.LocalMachine;

                for (int i = 0; i < registryPath.Length; i++)
                {
                    // CreateSubKey opens the key if it exists and creates it otherwise, so each
                    // step moves hKey one level down, and running the install again overwrites the
                    // same value.
                    hKey = hKey.CreateSubKey(registryPath[i], true);
                }
                hKey.SetValue(subkeyName, subkeyValue);
                hKey.Close();
                return 0;
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }

        /// <summary>
        /// Opens every key except the last one, then deletes the last key by name from its parent,
        /// along with its whole subtree. If a key along the way is missing, OpenSubKey returns
        /// null, the next call throws, and the method returns that exception's HResult.
        /// </summary>
        private static int UninstallExtensionThroughRegistry(string[] registryPath)
        {
            try
            {
                RegistryKey hKey = Registry.LocalMachine;

                for (int i = 0; i < registryPath.Length - 1; i++)
                {
                    hKey = hKey.OpenSubKey(registryPath[i], true);
                }
                hKey.DeleteSubKeyTree(registryPath[registryPath.Length - 1]);
                hKey.Close();
                return 0;
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }

        internal static void OpenAndInstallFirefox()
        {
            // Looks for firefox.exe under the Program Files folder of the current process's view;
            // if it is not there, the x86 Program Files folder is used without checking.
            bool is64Bit = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mozilla Firefox\\firefox.exe"));
            Process firefoxProcess = new Process();
            ProcessStartInfo firefoxInfo = new ProcessStartInfo();
            firefoxInfo.WindowStyle = ProcessWindowStyle.Maximized;
            firefoxInfo.FileName = Path.Combine(is64Bit ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Mozilla Firefox\\firefox.exe");
            // The store page address is passed as a command-line argument, so Firefox opens it on
            // launch.
            firefoxInfo.Arguments = "https://addons.mozilla.org/firefox/downloads/latest/obsavio-for-firefox";
            firefoxProcess.StartInfo = firefoxInfo;
            try
            {
                // If no firefox.exe exists at the chosen path, Start throws and the catch ends the
                // call without any report.
                firefoxProcess.Start();
            }
            catch (Exception e)
            {
                // App must be installed
            }
        }

        internal static void OpenEdgeWebSockets()
        {
            Process cmdProcess = new Process();
            ProcessStartInfo cmdInfo = new ProcessStartInfo();
            cmdInfo.WindowStyle = ProcessWindowStyle.Hidden;
            cmdInfo.CreateNoWindow = true;
            cmdInfo.FileName = "cmd.exe";
            // Adds a loopback exemption for the Edge app package so that it can reach localhost;
            // cmd /C runs the tool and then exits.
            cmdInfo.Arguments = "/C CheckNetIsolation LoopbackExempt -a -n=Microsoft.MicrosoftEdge_8wekyb3d8bbwe";
            cmdProcess.StartInfo = cmdInfo;
            // There is no try/catch here, so a failure to start cmd.exe reaches the caller;
            // WaitForExit blocks until the exemption command finishes.
            cmdProcess.Start();
            cmdProcess.WaitForExit();
        }

        internal static void OpenOpera()
        {
            Process process = new Process();
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.WindowStyle = ProcessWindowStyle.Maximized;
            // The path is fixed, so if Opera is installed elsewhere, Start throws and the catch
            // below absorbs it.
            processInfo.FileName = @"C:\Program Files\Opera\launcher.exe";
            processInfo.Arguments = "https://addons.opera.com/en/extensions/details/obsavio-for-opera/?display=en";
            process.StartInfo = processInfo;
            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                // App must be installed
            }
        }

        internal static void InstallEdge()
        {
            Process edgeProcess = new Process();
            ProcessStartInfo edgeInfo = new ProcessStartInfo();
            edgeInfo.WindowStyle = ProcessWindowStyle.Maximized;
            // The file name is a microsoft-edge: URI rather than an executable path, so Edge is
            // reached through that scheme's handler.
            edgeInfo.FileName = "microsoft-edge:https://microsoftedge.microsoft.com/addons/detail/obsavio-for-edge/poelobiinapeniajdlahccnifildoemm";
            edgeProcess.StartInfo = edgeInfo;
            try
            {
                edgeProcess.Start();
            }
            catch (Exception e)
            {
                // App must be installed
            }
        }

        /// <summary>
        /// Uses the same launch pattern as InstallEdge but for any address, and has no catch, so a
        /// start failure propagates.
        /// </summary>
        private static void openSupport(string website)
        {
            Process supportProcess = new Process();
            ProcessStartInfo supportInfo = new ProcessStartInfo();
            supportInfo.WindowStyle = ProcessWindowStyle.Maximized;
            supportInfo.FileName = "microsoft-edge:" + website;
            supportProcess.StartInfo = supportInfo;
            supportProcess.Start();
        }

    }
}
