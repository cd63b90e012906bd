/*
 * Runs a browser-extension installer in-process by calling its entry point with command-line
 * flags, then checks the HKLM registry. Each test first seeds a Chrome extension key and a Firefox
 * extension key under both the plain SOFTWARE root and its WOW6432Node view. It then asserts the
 * exit code and which keys remain. Because all tests share one registry, they run one at a time
 * and each test seeds its own keys before acting.
 */
using System.Reflection;
using Microsoft.Win32;
using Xunit;

// The registry (kept in files under MONO_REGISTRY_PATH) is shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class BrowserExtensionInstallerTests
    {
        private const string ChromeKey = @"Google\Chrome\Extensions\ihmelecnjfkpjfhnofdegegekeeoiiel";
        /// <summary>
        /// Every check is repeated under both roots, so the installer is expected to treat the
        /// 64-bit and 32-bit registry views alike.
        /// </summary>
        private static readonly string[] Views = { @"SOFTWARE\", @"SOFTWARE\WOW6432Node\" };

        private static int Run(params string[] args)
        {
            // Loads the assembly by name and invokes its Main with the argument array as the
            // single parameter; the cast to int means Main must return its exit code.
            var entryPoint = Assembly.Load("ObsavioBrowserExtensionInstaller").EntryPoint;
            return (int) entryPoint.Invoke(null, new object[] { args });
        }

        private static bool Exists(string path)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(path))
                return key != null;
        }

        private static void AddExtensionKeys()
        {
            foreach (var view in Views)
            {
                Registry.LocalMachine.CreateSubKey(view + ChromeKey).Close();
                // The Firefox key gets a child key, so the later checks show that the whole
                // Extensions key is deleted, children included, and not just emptied.
                Registry.LocalMachine.CreateSubKey(view + @"Mozilla\Firefox\Extensions\addon").Close();
            }
        }

        [Fact]
        public void InstallWritesChromeKeysInBothViewsAndRemovesFirefoxKeys()
        {
            AddExtensionKeys();

            // Several browsers are named, but only Chrome (value written) and Firefox (key
            // removed) are checked afterward.
            Assert.Equal(0, Run("-i", "chrome", "firefox", "opera", "edge"));

            foreach (var view in Views)
            {
                using (var chrome = Registry.LocalMachine.OpenSubKey(view + ChromeKey))
                    Assert.Equal("https://clients2.google.com/service/update2/crx", chrome.GetValue("update_url"));
                Assert.False(Exists(view + @"Mozilla\Firefox\Extensions"));
            }
        }

        [Fact]
        public void UninstallRemovesTheNamedBrowsersKeysOrAllOfThem()
        {
            AddExtensionKeys();

            Assert.Equal(0, Run("-u", "chrome"));
            foreach (var view in Views)
            {
                Assert.False(Exists(view + ChromeKey));
                Assert.True(Exists(view + @"Mozilla\Firefox\Extensions"));
            }

            // The first uninstall deleted the Chrome keys, so they are seeded again before the
            // bare "-u" run, which must remove both browsers' keys.
            AddExtensionKeys();
            Assert.Equal(0, Run("-u"));
            foreach (var view in Views)
            {
                Assert.False(Exists(view + ChromeKey));
                Assert.False(Exists(view + @"Mozilla\Firefox\Extensions"));
            }
        }

        [Fact]
        public void NoArgumentOrUnknownFlagExitsWithOneAndChangesNothing()
        {
            AddExtensionKeys();

            // An empty argument list and an unknown flag both return 1, and the seeded Chrome keys
            // must survive both calls.
            Assert.Equal(1, Run());
            Assert.Equal(1, Run("-x", "chrome"));

            foreach (var view in Views)
                Assert.True(Exists(view + ChromeKey));
        }
    }
}
