/*
 * Runs one user's credential tile and links it to an IPC service that reports whether that user's
 * key is in range. Construction builds the UI manager and starts the service connection on a
 * background task. Data from the service flows into UpdateInRange, which stores or clears the
 * user's password and switches the tile between key mode and password mode. Power suspend and
 * resume force password mode, and a login on the tile shuts the service callbacks down.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CredentialProvider.Interop;
using Obsavio.SystemInfo;
using Obsavio.WCF;
using Microsoft.Win32;

namespace Obsavio.CredentialProvider
{
    internal class ObsavioCredProv : ICredProvServiceCallback, IIpcServiceCallback
    {
        private readonly WindowsUser user;
        private readonly uint callbackContext;
        private readonly CredProvWcfClient client;

        private readonly ICredentialProviderEvents providerCallbackHolster;
        private readonly CredentialProviderUiManager uiManager;

        private ICredProvService credProvService;
        public CredentialProviderTile Tile => uiManager.Tile;
        public CredentialProviderUiManager UiManager => uiManager;
        public ICredentialProviderEvents ProviderCallbackHolster => providerCallbackHolster;

        /// <summary>
        /// Remembers the last InRange value so the pre-Windows 8 refresh fires only on a change.
        /// </summary>
        private bool lastUnlockValue = false;

        public ObsavioCredProv(WindowsUser user, CredentialProviderDescriptors descriptors, ICredentialProviderEvents providerCallbackHolster, uint callbackContext)
        {
            // Both suspend and resume force the tile back to password entry until fresh in-range
            // data arrives.
            SystemEvents.PowerModeChanged += (sender, args) =>
            {
                if (args.Mode == PowerModes.Resume || args.Mode == PowerModes.Suspend) NoKeyInRange();
            };
            this.providerCallbackHolster = providerCallbackHolster;
            lastUnlockValue = false;
            this.user = user;
            this.callbackContext = callbackContext;
            uiManager = new CredentialProviderUiManager(user, descriptors);
            client = new CredProvWcfClient {Context = this};
            // Runs the connection on the thread pool so the constructor, called from
            // GetCredentialCount, returns without waiting for the service.
            Task.Run((Action) OpenWcf);
        }
        
        ~ObsavioCredProv()
        {
            CloseWcf();
        }

        private async void OpenWcf()
        {
            Logger.LogMethodCall();

            // The initial data is applied before the login handler is attached and before
            // callbacks open. Later updates then arrive through the callback interface.
            credProvService = await client.MakeIpcService();
            var data = await credProvService?.GetInRangeData();
            UpdateInRange(data ?? new CredProvData[] { });

            Tile.OnLoggedIn += TileOnOnLoggedIn;
            Tile.CredProvService = credProvService;
            credProvService?.OpenServiceCallbacks();
        }

        public void CloseWcf()
        {
            Logger.LogMethodCall();
            credProvService?.ShutdownServiceCallbacks();
        }

        private void TileOnOnLoggedIn(object sender, EventArgs eventArgs)
        {
            Logger.LogMethodCall();
            credProvService?.ShutdownServiceCallbacks();
        }

        /// <summary>
        /// Hides the password box and shows the message, then attaches the submit button beside the
        /// message and focuses it, so the user only has to submit.
        /// </summary>
        private void KeyInRange()
        {
            Logger.LogMethodCall();

            UiManager.SetFieldState(FieldId.Password, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            UiManager.SetFieldState(FieldId.Message, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);

            UiManager.SetFieldSubmitButton(FieldId.SubmitButton, FieldId.Message);
            UiManager.SetFieldInteractiveState(FieldId.SubmitButton, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);

            UiManager.SetMessage("        Login with Obsavio");

            Logger.LogMethodLeave();
        }

        /// <summary>
        /// Reverses KeyInRange: the password box is shown, the submit button sits beside it, and it
        /// takes focus.
        /// </summary>
        private void NoKeyInRange()
        {
            Logger.LogMethodCall();

            UiManager.SetFieldState(FieldId.Password, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
            UiManager.SetFieldState(FieldId.Message, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);

            UiManager.SetFieldSubmitButton(FieldId.SubmitButton, FieldId.Password);
            UiManager.SetFieldInteractiveState(FieldId.Password, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);

            Logger.LogMethodLeave();
        }
        
        public void UpdateInRange(System.Collections.Generic.IEnumerable<CredProvData> inRangeData)
        {
            Logger.LogMethodCall();

            if (inRangeData == null)
            {
                Logger.LogMethodLeave();
                return;
            }
            // Reuses the input when it is already a list; otherwise it is copied once, so the
            // search below does not enumerate the source again.
            var wrapper = inRangeData as System.Collections.Generic.IList<CredProvData> ?? inRangeData.ToList();
            // Takes the first entry whose username equals the user's fully qualified name; other
            // entries are ignored.
            var ourUserData = wrapper.FirstOrDefault(uir => uir.Username == user.FullyQualifiedName);
            if (ourUserData == null)
            {
                Logger.LogMethodLeave();
                return;                     // nothing to do
            }

            if (ourUserData.InRange)
            {
                user.Password = ourUserData.Password;
                KeyInRange();
            }
            else
            {
                // The password is cleared when the key leaves range, so the credential no longer
                // holds it.
                user.Password = "";
                NoKeyInRange();
            }

            // On Windows versions before 8 the logon UI is told that credentials changed, but only
            // on a transition. For example, false then true fires, while true then true does not.
            if (new LegacySystemInfo().GetWindowsVersion() < TargetedWindowsVersion.Windows8 &&
                lastUnlockValue != ourUserData.InRange)
            {
                providerCallbackHolster.CredentialsChanged(callbackContext);
            }
            lastUnlockValue = ourUserData.InRange;
            
            Logger.LogMethodLeave();
        }
    }
}
