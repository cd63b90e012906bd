/*
 * Lists which of four known browsers are registered on the machine or for the current user by
 * scanning registry subkey names, adding each browser once.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Obsavio.Utilities
{
    public enum BrowserApplication
    {
        CHROME,
        FIREFOX,
        OPERA,
        EDGE
    }

    public static class Helper
    {
        /// <summary>
        /// Browsers register under Clients\StartMenuInternet, machine-wide (both registry views) or
        /// for the current user; a subkey name that holds a browser's name counts as installed.
        /// </summary>
        public static List<BrowserApplication> FindInstalledBrowsers()
        {
            // Keys are matched as substrings, ignoring case, so subkeys named Google Chrome or
            // FIREFOX.EXE both match.
            var names = new Dictionary<string, BrowserApplication>
            {
                { "chrome", BrowserApplication.CHROME },
                { "firefox", BrowserApplication.FIREFOX },
                { "opera", BrowserApplication.OPERA },
                { "edge", BrowserApplication.EDGE }
            };
            var found = new List<BrowserApplication>();
            // OpenSubKey returns null where a key is missing, and the loop skips such entries.
            var keys = new[]
            {
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet"),
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Clients\StartMenuInternet"),
                Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Clients\StartMenuInternet")
            };
            foreach (var key in keys)
            {
                if (key == null)
                    continue;
                foreach (var subKey in key.GetSubKeyNames())
                {
                    foreach (var name in names)
                    {
                        // The Contains check keeps duplicates out when several views or subkeys
                        // name the same browser; the list keeps the order of first discovery.
                        if (subKey.IndexOf(name.Key, StringComparison.OrdinalIgnoreCase) >= 0 && !found.Contains(name.Value))
                            found.Add(name.Value);
                    }
                }
                key.Close();
            }
            return found;
        }
    }
}
