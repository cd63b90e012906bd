/*
 * Keeps one WCF channel of type T open and rebuilds it whenever it faults or closes, retrying
 * every second while the service cannot be reached. Callers get the channel through a task from
 * MakeIpcService that completes once a channel is open. Subclasses supply the endpoint and the
 * factory and may react in OnReload.
 */
using System;
using System.Security.AccessControl;
using System.ServiceModel;
using Obsavio.CredentialProvider;
using Obsavio.Utilities;

namespace Obsavio.WCF
{
    internal abstract class AutoReloadWcfClient<T>
    {
        protected static readonly Logger Log = new Logger();

        private ChannelFactory<T> factory;
        private EndpointAddress endpointAddress;
        /// <summary>
        /// Created on the first MakeIpcService call, reset at the start of each reload, and
        /// completed with the new channel.
        /// </summary>
        private ResettableTaskCompletionSource<T> tcs;

        protected abstract EndpointAddress Endpoint { get; }
        protected abstract ChannelFactory<T> Factory { get; }
        protected T Service { get; set; }
        protected virtual void OnReload()
        {
        }

        public object Context { get; set; }

        internal System.Threading.Tasks.Task<T> MakeIpcService()
        {
            if (tcs == null)
            {
                tcs = new ResettableTaskCompletionSource<T>();
            }

            // With a channel already present, no reload starts; the returned task may still be
            // pending if a reload is under way.
            if (Service != null)
            {
                return tcs.Task;
            }

            // Endpoint and Factory are read only once, so a subclass property that builds new
            // objects on each access is called only here.
            if (factory == null)
            {
                endpointAddress = Endpoint;
                factory = Factory;
            }

            ReloadService();
            return tcs.Task;
        }

        private void WcfClient_ClosedOrFaulted(object sender, EventArgs e)
        {
            ReloadService();
        }

        protected void ReloadService()
        {
            try
            {
                // The task source is reset before the old channel is torn down and completed only
                // after the new one is open.
                tcs.Reset();
                (Service as IClientChannel)?.Abort();
                Service = factory.CreateChannel(endpointAddress);
                (Service as IClientChannel).Open();
                (Service as IClientChannel).Faulted += WcfClient_ClosedOrFaulted;
                (Service as IClientChannel).Closed += WcfClient_ClosedOrFaulted;
                OnReload();

                tcs.TrySetResult(Service);
            }
            catch (Exception ex) when (ex is EndpointNotFoundException ||
                                       ex is CommunicationObjectFaultedException ||
                                       ex is CommunicationObjectAbortedException ||
                                       ex is CommunicationException ||
                                       ex is NullReferenceException ||
                                       ex is TimeoutException ||
                                       ex is SystemException)
            {
                // SystemException covers most runtime and WCF errors, so nearly any failure
                // schedules another attempt one second later, repeating until one succeeds.
                var ra = new DelayedAction(ReloadService);
                ra.Schedule(new TimeSpan(0, 0, 0, 1));
            }
        }
    }
}
