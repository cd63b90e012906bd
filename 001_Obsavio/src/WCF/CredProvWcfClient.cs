/*
 * Connects to the credential provider host as a duplex WCF client over a local named pipe with
 * transport security.
 */
using System;

namespace Obsavio.WCF
{
    class CredProvWcfClient : AutoReloadWcfClient<ICredProvService>
    {
        protected override System.ServiceModel.EndpointAddress Endpoint => new System.ServiceModel.EndpointAddress("net.pipe://localhost/CredProvHost/CredProvHost");
        protected override System.ServiceModel.ChannelFactory<ICredProvService> Factory => new System.ServiceModel.DuplexChannelFactory<ICredProvService>
            (
                new System.ServiceModel.InstanceContext(Context),
                new System.ServiceModel.NetNamedPipeBinding(System.ServiceModel.NetNamedPipeSecurityMode.Transport),
                Endpoint
            );

        public CredProvWcfClient()
        {
            // The logger is static in the base class, so this prefix is shared by every client of
            // this type.
            Log.LogPrefix = new Random().Next().ToString();
        }
    }
}
