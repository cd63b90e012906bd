/*
 * Exposes a COM credential provider that the Windows logon UI drives through ICredentialProvider.
 * After the usage scenario is set and events are advised, the first GetCredentialCount reads a
 * user list file and builds one ObsavioCredProv per valid line, each sharing the single descriptor
 * table. GetCredentialAt then hands out the tile of a built credential. Advise must come before
 * that first count, because each credential captures the event sink and context when it is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CredentialProvider.Interop;
using Obsavio.CredentialProvider.Interop;

namespace Obsavio.CredentialProvider
{
    [ComVisible(true)]
    [Guid("6ABA4AFD-A265-44D1-968A-BBC3CB2F27B9")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Obsavio.CredentialProvider")]
    public class CredentialProvider : ICredentialProvider
    {
        /// <summary>
        /// Stored by SetUsageScenario and read later by CreateEnumeratedCreds to decide whether any
        /// users are enumerated.
        /// </summary>
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario;
        /// <summary>
        /// Filled on the first GetCredentialAt call and returned unchanged on every later call.
        /// </summary>
        private CredentialProviderTile credentialTile;

        internal ICredentialProviderEvents CredentialProviderEvents;
        internal uint CredentialProviderEventsAdviseContext;

        private readonly List<ObsavioCredProv> credentialedUsers;
        private readonly CredentialProviderDescriptors descriptors;

        /// <summary>
        /// Starts true so the first GetCredentialCount builds the list; it is never set back to
        /// true here, so the list is built once per instance.
        /// </summary>
        private bool rebuildEnumeratedCredentials = true;

        public CredentialProvider()
        {
            // Hooks the app domain's unhandled-exception event so crashes on background threads
            // reach the logger.
            RegisterExceptionHandling();

            credentialedUsers = new List<ObsavioCredProv>();
            descriptors = new CredentialProviderDescriptors();
        }

        private static void RegisterExceptionHandling()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => Logger.LogException((Exception) args.ExceptionObject);
        }

        /// <summary>
        /// Accepts only logon and unlock. Known but unsupported scenarios get E_NOTIMPL, and any
        /// other value gets E_INVALIDARG, so the logon UI can tell the two apart.
        /// </summary>
        public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            Logger.LogMethodCall(cpus, dwFlags);
            usageScenario = cpus;

            switch (cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                    return HResults.S_OK;

                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID:
                    return HResults.E_NOTIMPL;

                default:
                    return HResults.E_INVALIDARG;
            }
        }

        public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            Logger.LogMethodCall();
            return HResults.E_NOTIMPL;
        }

        public int Advise(ICredentialProviderEvents pcpe, uint upAdviseContext)
        {
            Logger.LogMethodCall(pcpe, upAdviseContext);

            // A null sink is accepted with S_OK but leaves the stored sink unchanged.
            if (pcpe != null)
            {
                CredentialProviderEventsAdviseContext = upAdviseContext;
                CredentialProviderEvents = pcpe;                
                // Adds a COM reference so the sink stays alive while it is held; UnAdvise releases
                // the stored sink.
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpe));
            }
            Logger.LogMethodLeave();
            return HResults.S_OK;
        }

        public int UnAdvise()
        {
            Logger.LogMethodCall();

            if (CredentialProviderEvents != null)
            {
                Marshal.Release(Marshal.GetIUnknownForObject(CredentialProviderEvents));
                CredentialProviderEvents = null;
                // Clearing the sink and context means credentials built after this point get no
                // event sink.
                CredentialProviderEventsAdviseContext = 0;
            }
            Logger.LogMethodLeave();
            return HResults.S_OK;
        }

        public int GetFieldDescriptorCount(out uint pdwCount)
        {
            Logger.LogMethodCall();
            pdwCount = (uint) descriptors.Count;
            return HResults.S_OK;
        }

        /// <summary>
        /// The index is cast straight to FieldId, so this works only while the field ids run 0 to
        /// Count-1 in step with the descriptor table.
        /// </summary>
        public int GetFieldDescriptorAt(uint dwIndex, [Out] IntPtr ppcpfd)
        {
            Logger.LogMethodCall(dwIndex);

            if (dwIndex >= descriptors.Count)
            {
                return HResults.E_INVALIDARG;
            }
            var result = descriptors[(FieldId) dwIndex];
            // The copy goes into CoTaskMem memory so the COM caller can free it. The pointer to
            // that copy is then written into the caller's out slot at ppcpfd.
            var ptr = Marshal.AllocCoTaskMem(Marshal.SizeOf(result));
            Marshal.StructureToPtr(result, ptr, false);
            Marshal.StructureToPtr(ptr, ppcpfd, false);
            Logger.LogMethodLeave();
            return HResults.S_OK;
        }

        public int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            Logger.LogMethodCall();
            // Reports credential 0 as the default and never asks for automatic logon.
            pdwDefault = 0;
            pbAutoLogonWithDefault = 0;

            if (rebuildEnumeratedCredentials)
            {
                rebuildEnumeratedCredentials = false;
                // Clearing first keeps a rebuild from appending a second copy of each user.
                ReleaseEnumeratedCreds();
                CreateEnumeratedCreds();
            }

            pdwCount = (uint)credentialedUsers.Count;

            Logger.LogMethodLeave();
            return HResults.S_OK;
        }

        public int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            Logger.LogMethodCall(dwIndex);
            
            if(credentialTile == null)
                credentialTile = credentialedUsers[(int) dwIndex].Tile;

            ppcpc = credentialTile;
            return HResults.S_OK;
        }
        
        private void ReleaseEnumeratedCreds()
        {
            Logger.LogMethodCall();
            credentialedUsers.Clear();
            Logger.LogMethodLeave();
        }

        private void CreateEnumeratedCreds()
        {
            Logger.LogMethodCall();

            // Other scenarios leave the list empty, so GetCredentialCount then reports 0.
            switch (usageScenario)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                    EnumerateCredentials();
                    break;
            }
            Logger.LogMethodLeave();
        }

        private void EnumerateCredentials()
        {
            Logger.LogMethodCall();

            // Each line is one user entry. Lines that TryMakeWindowsUser rejects are skipped, so
            // three lines with one bad one give two credentials.
            var users = File.ReadAllLines(@"C:\Windows\ServiceProfiles\LocalService\AppData\Roaming\Obsavio\usernames.list");
            foreach (var userStr in users)
            {
                WindowsUser user;

                if (WindowsUser.TryMakeWindowsUser(userStr, out user))
                    credentialedUsers.Add(new ObsavioCredProv(user, descriptors, CredentialProviderEvents, CredentialProviderEventsAdviseContext));
            }
            Logger.LogMethodLeave();
        }
    }
}
