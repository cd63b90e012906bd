using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;

namespace Obsavio.CloudClient
{
    /// <summary>
    /// Sends anonymous exception reports to the address in the appSettings key "AnonReportAddress"
    /// of the config file (Burn reads BootstrapperCore.config); nothing is sent while it is unset.
    /// </summary>
    public class AnonReportSender
    {
        public const string AddressSetting = "AnonReportAddress";

        /// <summary>
        /// Posts the report and waits for the answer. It runs inside exception handlers, so it never
        /// throws.
        /// </summary>
        public void SyncSendExceptionReport(Exception exception, string source, bool fatal)
        {
            try
            {
                // The file is read on each call, so a changed setting takes effect at once.
                var file = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
                var address = ConfigurationManager.OpenMappedExeConfiguration(file, ConfigurationUserLevel.None).AppSettings.Settings[AddressSetting]?.Value;
                if (string.IsNullOrEmpty(address))
                    return;
                using (var client = new WebClient())
                {
                    client.UploadValues(address, new NameValueCollection
                    {
                        { "type", exception.GetType().FullName },
                        { "message", exception.Message },
                        { "stackTrace", exception.StackTrace ?? "" },
                        { "source", source ?? "" },
                        { "fatal", fatal.ToString() }
                    });
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
