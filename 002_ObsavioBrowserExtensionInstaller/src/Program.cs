/*
 * Command-line entry point: it reads a mode flag plus browser names, calls the matching
 * ExtensionInstaller routines, and returns 1 for a missing or unknown flag and 0 otherwise.
 */
using System;
using System.Linq;

namespace Obsavio.BrowserExtensionInstaller
{
    class Program
    {
        static int Main(string[] args)
        {

            // This value never changes, so both handled modes return 0 whatever the helpers
            // report.
            int errorCode = 0;

            if (args.Length == 0)
            {
                return 1;
            }

            if (args[0] == "-i")
            {  // Install

                // These two calls run on every install, whichever browsers are named; the Edge
                // loopback step can throw out of Main.
                ExtensionInstaller.UninstallFirefoxExtensionFromExtension();
                ExtensionInstaller.OpenEdgeWebSockets();

                // Contains scans every argument, so browser names may follow the flag in any
                // order; for example, "-i chrome edge" writes the Chrome keys, opens the Edge
                // store page and returns 0.
                if (args.Contains("chrome"))
                {
                    ExtensionInstaller.InstallChromeExtension();
                }
                if (args.Contains("firefox"))
                {
                    ExtensionInstaller.InstallFirefoxExtension();
                }
                if (args.Contains("opera"))
                {
                    ExtensionInstaller.OpenOpera();
                }
                if (args.Contains("edge"))
                {
                    ExtensionInstaller.InstallEdge();
                }
                return errorCode;

            } else if (args[0] == "-u")
            {   // Uninstall

                // With "-u" alone, both the Chrome and the Firefox registry entries are removed.
                if (args.Length == 1)
                { // uninstall any
                    ExtensionInstaller.UninstallChromeExtension();
                    ExtensionInstaller.UninstallFirefoxExtensionFromExtension();
                } else
                {
                    if (args.Contains("chrome"))
                    {
                        ExtensionInstaller.UninstallChromeExtension();
                    }
                    if (args.Contains("firefox"))
                    {
                        ExtensionInstaller.UninstallFirefoxExtensionFromExtension();
                    }
                    // Opera and Edge names are accepted but do nothing on uninstall.
                    if (args.Contains("opera"))
                    {

                    }
                    if (args.Contains("edge"))
                    {

                    }
                }

                return errorCode;

            } else
            {
                return 1;
            }
        }
    }
}
