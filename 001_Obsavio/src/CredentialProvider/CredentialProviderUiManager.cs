/*
 * Builds the field set for one user's logon tile and creates the tile over that same collection.
 * Callers can then change a field's state, interactivity or submit position, or the message text,
 * once LogonUI has connected. Field types and labels come from the descriptors, while display
 * states are fixed here. Each setter awaits the tile's event sink, so a call made before Advise
 * takes effect only after it.
 */
using System;
using CredentialProvider.Interop;
using Obsavio.SystemInfo;

namespace Obsavio.CredentialProvider
{
    public class CredentialProviderUiManager
    {
        private readonly ISystemInfo systemInfo;
        private readonly CredentialProviderFieldCollection fields;
        public CredentialProviderTile Tile { get; }

        public CredentialProviderUiManager(WindowsUser user, CredentialProviderDescriptors descriptors)
        {
            // The tile receives this same collection object, so later changes to it reach LogonUI
            // through the tile.
            fields = new CredentialProviderFieldCollection();
            systemInfo = new LegacySystemInfo();
            InitFields(descriptors);
            Tile = new CredentialProviderTile(user, fields);
        }

        private void InitFields(CredentialProviderDescriptors descriptors)
        {
            // The image shows on both selected and deselected tiles and is read only.
            fields[FieldId.TileImage] = new CredentialProviderField
            {
                FieldType = descriptors[FieldId.TileImage].cpft,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH,
                InteractiveState = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_READONLY,
                Label = descriptors[FieldId.TileImage].pszLabel
            };
            fields[FieldId.IconLabel] = new CredentialProviderField
            {
                FieldType = descriptors[FieldId.IconLabel].cpft,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_DESELECTED_TILE,
                InteractiveState = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE,
                Label = descriptors[FieldId.IconLabel].pszLabel
            };
            // When the version value from systemInfo is above 70, the username field is hidden;
            // otherwise it shows on the selected tile. It is not editable in either case.
            if ((int) systemInfo.GetWindowsVersion() > 70)
            {
                fields[FieldId.Username] = new CredentialProviderField
                {
                    FieldType = descriptors[FieldId.Username].cpft,
                    State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN,
                    InteractiveState = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE,
                    Label = descriptors[FieldId.Username].pszLabel
                };
            }
            else
            {
                fields[FieldId.Username] = new CredentialProviderField
                {
                    FieldType = descriptors[FieldId.Username].cpft,
                    State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE,
                    InteractiveState = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE,
                    Label = descriptors[FieldId.Username].pszLabel
                };
            }
            // The password field takes focus when the tile is selected, so the user can type at
            // once.
            fields[FieldId.Password] = new CredentialProviderField
            {
                FieldType = descriptors[FieldId.Password].cpft,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE,
                InteractiveState = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED,
                Label = descriptors[FieldId.Password].pszLabel
            };
            fields[FieldId.SubmitButton] = new CredentialProviderField
            {
                FieldType = descriptors[FieldId.SubmitButton].cpft,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE,
                InteractiveState = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE,
                Label = descriptors[FieldId.SubmitButton].pszLabel
            };
            fields[FieldId.Message] = new CredentialProviderField
            {
                FieldType = descriptors[FieldId.Message].cpft,
                State = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE,
                InteractiveState = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE,
                Label = descriptors[FieldId.Message].pszLabel
            };
        }

        /// <summary>
        /// Callers cannot await this async void method: it returns at the await, and the sink call
        /// runs after Advise has completed the task.
        /// </summary>
        public async void SetFieldState(FieldId field, _CREDENTIAL_PROVIDER_FIELD_STATE state)
        {
            var temp = await Tile.GetCallBackHolster();
            // The null check covers a task that completed with a null result.
            temp?.SetFieldState(Tile, (uint) field, state);
        }

        public async void SetFieldSubmitButton(FieldId submit, FieldId adjacency)
        {
            var temp = await Tile.GetCallBackHolster();
            temp?.SetFieldSubmitButton(Tile, (uint) submit, (uint)adjacency);
        }

        public async void SetFieldInteractiveState(FieldId field, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE interactiveState)
        {
            var temp = await Tile.GetCallBackHolster();
            temp?.SetFieldInteractiveState(Tile, (uint) field, interactiveState);
        }

        public async void SetMessage(string message)
        {
            var temp = await Tile.GetCallBackHolster();
            // Targets field id 5 by number; passing the tile tells LogonUI which credential
            // changed.
            temp?.SetFieldString(Tile, 5u, message);
        }
    }
}
