/*
 * Holds the state of one field on a tile. FieldType and Label read and write straight through to
 * the wrapped descriptor, while Value and the display states live beside it.
 */
using CredentialProvider.Interop;

namespace Obsavio.CredentialProvider
{
    public class CredentialProviderField
    {
        /// <summary>
        /// Public so callers can pass the descriptor as a whole; the FieldType and Label properties
        /// are views onto this value.
        /// </summary>
        public _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR Descriptor;
        public string Value { get; set; }
        public _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType { get { return Descriptor.cpft;  } set { Descriptor.cpft = value; } }
        public _CREDENTIAL_PROVIDER_FIELD_STATE State { get; set; }
        public _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE InteractiveState { get; set; }
        public string Label { get { return Descriptor.pszLabel;} set { Descriptor.pszLabel = value; } }

        public CredentialProviderField()
        {
            Descriptor = default(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR);
            // Starts empty rather than null, so callers can read Value before anything is set.
            Value = string.Empty;
        }
    }
}
