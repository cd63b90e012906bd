/*
 * Shared WCF constants and wrappers that run a call and turn a chosen set of communication
 * exceptions into silence or a fallback value. The timed wrappers also schedule a DelayedAction
 * that throws once the given time passes, unless the call finishes first and cancels it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Threading.Tasks;
using Obsavio.CredentialProvider;
using Obsavio.Utilities;

namespace Obsavio.WCF
{
    internal static class WcfDefs
    {
        public const string NAMESPACE = "http://obsavioUiService";
        /// <summary>
        /// 1024^3 = 1,073,741,824 bytes, which still fits in an int.
        /// </summary>
        public const int STREAMING_MESSAGE_SIZE = 1024 * 1024 * 1024;
        private static readonly Logger logger = new Logger();
        private static readonly List<Type> allowedWcfExceptionTypes = new List<Type>
        {
            typeof(MessageSecurityException),
            typeof(CommunicationObjectAbortedException),
            typeof(CommunicationObjectFaultedException),
            typeof(ObjectDisposedException),
            typeof(FaultException), 
            typeof(FileLoadException)
        };

        /// <summary>
        /// A type matches when it is an allowed type, derives from one, or is a base of one.
        /// CommunicationException and even plain Exception match because they are bases of listed
        /// types, while ArgumentException and TimeoutException match none.
        /// </summary>
        private static Func<Exception, bool> Matcher => e => allowedWcfExceptionTypes.Any(t => e.GetType().IsAssignableFrom(t) || t.IsAssignableFrom(e.GetType()));

        public static void SafeCallback(Action func)
        {
            try
            {
                func();
            }
            catch (Exception e) when (Matcher(e))
            {}
        }

        public static async void SafeCallbackWithTimeout<T>(Func<Task<T>> func, TimeSpan failAfter)
        {
            DelayedAction failTimeout = new DelayedAction(() =>
            {
                throw new TimeoutException("SafeCallbackWithTimeoutTriggered");
            });
            // Armed before the call and cancelled on success or after a matched failure.
            failTimeout.Schedule(failAfter);
            try
            {
                logger.Info("SafeCallbackWithTimeout happening");
                // Only completion is awaited; the result is discarded.
                await func();
                failTimeout.Cancel();
            }
            catch (Exception e) when (Matcher(e))
            {
                logger.Info($"SafeCallbackWithTimeout {e.GetType()}");
                failTimeout.Cancel();
            }
        }

        public static T SafeCallback<T>(Func<T> func, T failvalue)
        {
            try
            {
                logger.Info($"SafeCallback<{typeof(T)}> happening");
                return func();
            }
            catch (Exception e) when (Matcher(e))
            {
                logger.Info($"SafeCallback<{typeof(T)}> {e.GetType()}");
                return failvalue;
            }
        }

        public static async Task<T> SafeCallbackWithTimeout<T>(Func<Task<T>> func, T failvalue, TimeSpan failAfter)
        {
            DelayedAction failTimeout = new DelayedAction(() => {
                throw new TimeoutException("SafeCallbackWithTimeoutTriggered");
            });
            failTimeout.Schedule(failAfter);
            try
            {
                logger.Info($"SafeCallbackWithTimeout<{typeof(T)}> happening");
                T response = await func();
                failTimeout.Cancel();
                return response;
            }
            catch (Exception e) when (Matcher(e) || e.Message == "SafeCallbackWithTimeoutTriggered")
            {
                logger.Info($"SafeCallbackWithTimeout<{typeof(T)}> {e.GetType()}");
                failTimeout.Cancel();
                return failvalue;
            }
        }
    }
}
