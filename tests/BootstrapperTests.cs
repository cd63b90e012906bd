/*
 * Tests browser detection against real registry keys, exception reports posted to a local HTTP
 * listener depending on the config file, and how MainViewModel reacts to the launch action and to
 * related bundles found during detection. TestBootstrapper lets the view model be built and fed
 * engine events with no engine running. Two tests change process-wide state, the HKLM registry and
 * the test's config file, and undo their changes afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using ObleTra;
using Obsavio.CloudClient;
using Obsavio.Utilities;
using Xunit;

namespace Security.Tests
{
    public class BootstrapperTests
    {
        /// <summary>
        /// Plays Burn's part: sets the launch command and raises the engine's events.
        /// </summary>
        private class TestBootstrapper : BootstrapperApplication
        {
            public TestBootstrapper(LaunchAction action)
            {
                object command = new Command();
                // Command is a struct with no public setter for its action, so it is boxed into an
                // object and its private field is set by reflection; setting the field on an
                // unboxed copy would be lost.
                typeof(Command).GetField("action", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(command, action);
                typeof(BootstrapperApplication).GetProperty("Command").SetValue(this, command);
            }

            protected override void Run()
            {
            }

            public void DetectRelated(RelatedOperation operation, int major, int minor)
            {
                // Burn packs a version into 64 bits, 16 per part from the top: major 2, minor 6
                // gives (2 << 48) | (6 << 32) = 0x0002000600000000, which is 2.6.0.0.
                OnDetectRelatedBundle(new DetectRelatedBundleEventArgs("{code}", RelationType.Upgrade, "", true, ((long) major << 48) | ((long) minor << 32), operation));
            }
        }

        private static void SetReportAddress(string address)
        {
            var file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // A missing file starts as an empty configuration element, and every existing
            // appSettings section is dropped first, so at most one address entry remains.
            var config = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("configuration"));
            config.Root.Elements("appSettings").Remove();
            if (address != null)
                config.Root.Add(new XElement("appSettings", new XElement("add", new XAttribute("key", AnonReportSender.AddressSetting), new XAttribute("value", address))));
            config.Save(file);
        }

        [Fact]
        public void InstalledBrowsersAreReadFromTheRegistry()
        {
            const string clients = @"SOFTWARE\Clients\StartMenuInternet\";
            const string clients32 = @"SOFTWARE\WOW6432Node\Clients\StartMenuInternet\";
            // Of these four keys, IEXPLORE.EXE matches no name and both Firefox keys yield one
            // entry, so the sorted result is Chrome then Firefox.
            foreach (var key in new[] { clients + "Google Chrome", clients + "IEXPLORE.EXE", clients32 + "FIREFOX.EXE", clients32 + "Firefox-308046B0AF4A39CB" })
                Registry.LocalMachine.CreateSubKey(key).Close();

            var browsers = Helper.FindInstalledBrowsers();

            // Cleanup runs before the assertion, so a failed check leaves no keys behind.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Clients");
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\Clients");
            Assert.Equal(new[] { BrowserApplication.CHROME, BrowserApplication.FIREFOX }, browsers.OrderBy(b => b).ToArray());
        }

        [Fact]
        public void ExceptionReportsGoToTheConfiguredAddressOnly()
        {
            // Binding to port 0 lets the system pick a free port, which is released again so
            // HttpListener can claim it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var address = $"http://127.0.0.1:{((IPEndPoint) port.LocalEndpoint).Port}/report/";
            port.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            var sender = new AnonReportSender();
            Exception thrown;
            // Throwing fills in StackTrace, so the report carries a real trace rather than null.
            try { throw new InvalidOperationException("broken"); } catch (Exception e) { thrown = e; }
            try
            {
                SetReportAddress(null);
                // The first request is awaited while no address is set, and none may arrive within
                // 500 ms.
                var unset = listener.GetContextAsync();
                sender.SyncSendExceptionReport(thrown, "firstChance", true);
                Assert.False(unset.Wait(500));

                SetReportAddress(address);
                var report = new List<string>();
                // The same pending context takes the second send; report.Add runs before
                // Response.Close, so by the time the synchronous upload returns, the decoded form
                // body is in the list.
                unset.ContinueWith(t =>
                {
                    using (var reader = new StreamReader(t.Result.Request.InputStream))
                        report.Add(Uri.UnescapeDataString(reader.ReadToEnd().Replace('+', ' ')));
                    t.Result.Response.Close();
                });
                sender.SyncSendExceptionReport(thrown, "firstChance", true);
                Assert.Contains("type=System.InvalidOperationException&message=broken&stackTrace=", report.Single());
                Assert.Contains("&source=firstChance&fatal=True", report.Single());

                listener.Stop();
                // With the listener stopped the post fails, and the test passes only if the sender
                // swallows that failure; the null source is sent as an empty string.
                sender.SyncSendExceptionReport(thrown, null, true);
            }
            finally
            {
                listener.Close();
                SetReportAddress(null);
            }
        }

        [Fact]
        public void LaunchActionEnablesInstallOrUninstall()
        {
            var install = new MainViewModel(new TestBootstrapper(LaunchAction.Install));
            Assert.True(install.InstallEnabled);
            Assert.False(install.UninstallEnabled);

            var uninstall = new MainViewModel(new TestBootstrapper(LaunchAction.Uninstall));
            Assert.False(uninstall.InstallEnabled);
            Assert.True(uninstall.UninstallEnabled);

            // Layout is neither an install nor an uninstall, so both actions stay disabled.
            var layout = new MainViewModel(new TestBootstrapper(LaunchAction.Layout));
            Assert.False(layout.InstallEnabled || layout.UninstallEnabled);
        }

        /// <summary>
        /// A downgrade collides at any version, while a major upgrade collides at 2.6 but not at
        /// 2.7 or 3.0.
        /// </summary>
        [Theory]
        [InlineData(RelatedOperation.Downgrade, 9, 9, true)]
        [InlineData(RelatedOperation.MajorUpgrade, 2, 6, true)]
        [InlineData(RelatedOperation.MajorUpgrade, 2, 7, false)]
        [InlineData(RelatedOperation.MajorUpgrade, 3, 0, false)]
        public void RelatedBundleCollisionRule(RelatedOperation operation, int major, int minor, bool collision)
        {
            var bootstrapper = new TestBootstrapper(LaunchAction.Install);
            var model = new MainViewModel(bootstrapper);

            // The event is raised after the model is built, so the model must already be
            // subscribed to the engine's detect events.
            bootstrapper.DetectRelated(operation, major, minor);

            Assert.Equal(collision, model.Collision);
        }
    }
}
