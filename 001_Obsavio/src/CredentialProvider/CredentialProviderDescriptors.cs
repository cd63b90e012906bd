/*
 * Holds the fixed field layout shared by every credential tile, keyed by FieldId: tile image,
 * title text, username combo box, password box, submit button and message text.
 * GetFieldDescriptorCount and GetFieldDescriptorAt read it by index, so it holds six entries.
 */
using System.Collections.Generic;
using CredentialProvider.Interop;

namespace Obsavio.CredentialProvider
{
    public class CredentialProviderDescriptors
    {
        private readonly Dictionary<FieldId, _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> desc;       
        /// <summary>
        /// The setter stamps dwFieldID with the key before storing, so a descriptor's id always
        /// matches the slot it is stored under, whatever id the caller put in.
        /// </summary>
        public _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR this[FieldId id] { get { return desc[id]; } set { value.dwFieldID = (uint)id; desc[id] = value; } }

        public int Count => desc.Count;

        public CredentialProviderDescriptors()
        {
            desc = new Dictionary<FieldId, _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>();
            // Each assignment goes through the indexer, which is what fills in dwFieldID; the
            // initializers set only the field type and label.
            this[FieldId.TileImage] = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE,
                pszLabel = "Obsavio"
            };

            this[FieldId.IconLabel] = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT,
                pszLabel = "Obsavio"
            };

            this[FieldId.Username] = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX,
                pszLabel = "Username"
            };

            this[FieldId.Password] = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT,
                pszLabel = "Password"
            };

            this[FieldId.SubmitButton] = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON,
                pszLabel = "Submit"
            };

            this[FieldId.Message] = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                pszLabel = "Message"
            };
        }
    }
}
