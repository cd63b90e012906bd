/*
 * Implements one Windows logon credential tile over COM. LogonUI reads each field's state and
 * value through the getters, writes typed text back through SetStringValue, and finally calls
 * GetSerialization to get a packed username and password. Field data lives in a
 * CredentialProviderFieldCollection that is shared with the code that created the tile, so state
 * set there and input stored here are visible to both. Advise stores the event sink LogonUI passes
 * in and completes the task returned by GetCallBackHolster, so other code can wait for the sink
 * before pushing field changes; UnAdvise drops it again. ReportResult raises OnLoggedIn when the
 * logon status is zero.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CredentialProvider.Interop;
using Obsavio.Utilities;
using Obsavio.WCF;

namespace Obsavio.CredentialProvider
{
    [ComVisible(true)]
    [Guid("6ABA4AFD-FEED-4DFE-BEEF-BBC3CB2F27B9")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class CredentialProviderTile : ICredentialProviderTile, ICredentialProviderCredential2, ICredentialProviderCredential
    {
        /// <summary>
        /// Completed by Advise with the event sink and handed out through GetCallBackHolster, so
        /// callers can wait until a sink exists.
        /// </summary>
        private readonly ResettableTaskCompletionSource<ICredentialProviderCredentialEvents> getCallbackHolsterSource;
        private readonly WindowsUser user;
        private readonly CredentialProviderFieldCollection fields;
        /// <summary>
        /// Holds the sink LogonUI gave in Advise; it is null before Advise and after UnAdvise.
        /// </summary>
        private ICredentialProviderCredentialEvents callbackHolster;

        /// <summary>
        /// Optional; when it is set, GetSerialization reports the exceptions it catches through it.
        /// </summary>
        internal ICredProvService CredProvService { get; set; }

        public event EventHandler<EventArgs> OnLoggedIn;

        public CredentialProviderTile(WindowsUser user, CredentialProviderFieldCollection fields)
        {
            getCallbackHolsterSource = new ResettableTaskCompletionSource<ICredentialProviderCredentialEvents>();
            this.user = user;
            this.fields = fields;
        }

        public Task<ICredentialProviderCredentialEvents> GetCallBackHolster()
        {
            return getCallbackHolsterSource.Task;
        }

        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            Logger.LogMethodCall();
            // A null sink is ignored, so the task stays pending and anyone awaiting
            // GetCallBackHolster keeps waiting.
            if (pcpce != null)
            {
                callbackHolster = pcpce;
                // Completing the source releases callers awaiting GetCallBackHolster, such as the
                // UI manager's field setters.
                getCallbackHolsterSource.TrySetResult(callbackHolster);
                // Takes an extra COM reference on the sink so it stays alive after this call
                // returns; UnAdvise releases one.
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpce));
            }
            Logger.LogMethodLeave();
            return 0;
        }

        public int UnAdvise()
        {
            Logger.LogMethodCall();
            // The source is reset only when a sink is held, so an UnAdvise without a prior Advise
            // changes nothing.
            if (callbackHolster != null)
            {
                Marshal.Release(Marshal.GetIUnknownForObject(callbackHolster));
                getCallbackHolsterSource.Reset();
                callbackHolster = null;
            }
            return 0;
        }

        public int SetSelected(out int pbAutoLogon)
        {
            Logger.LogMethodCall();
            // 0 tells LogonUI not to log on automatically when the tile is selected, so the user
            // has to submit.
            pbAutoLogon = 0;
            return 0;
        }

        public int SetDeselected()
        {
            Logger.LogMethodCall();
            return 0;
        }

        public int GetFieldState(uint dwFieldId, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            Logger.LogMethodCall(dwFieldId);
            // State is read straight from the shared collection, so the values the UI manager set
            // at construction are what LogonUI sees.
            var temp = fields[dwFieldId];
            pcpfis = temp.InteractiveState;
            pcpfs = temp.State;
            Logger.LogMethodLeave($"Field {(FieldId) dwFieldId} is {pcpfs} and {pcpfis}");
            return 0;
        }

        public int GetStringValue(uint dwFieldId, out string ppsz)
        {
            Logger.LogMethodCall(dwFieldId);
            // Only text field types qualify. Asking with another field's id, such as the tile
            // image, yields E_NOTIMPL and an empty string.
            var selector = FieldSearchFunctionGenerator(dwFieldId, new[]
            {
                _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT,
                _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT
            });
            int result;
            if (!fields.AnyOf(selector))
            {
                ppsz = string.Empty;
                // 0x80004001 is the COM E_NOTIMPL HRESULT.
                result = unchecked((int) 0x80004001);
            }
            else
            {
                var field = fields.FirstOf(selector);
                // Returns whatever SetStringValue last stored, so the password field echoes the
                // typed text back.
                ppsz = field.Value;
                result = 0;
            }
            Logger.LogMethodLeave($"{result}");
            return result;
        }

        public int GetBitmapValue(uint dwFieldId, nint phbmp)
        {
            Logger.LogMethodCall(dwFieldId, phbmp);
            var selector = FieldSearchFunctionGenerator(dwFieldId, new[]
            {
                _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE
            });
            int hresult;
            if (!fields.AnyOf(selector))
            {
                hresult = unchecked((int) 0x80004001);
            }
            else
            {
                // Writes a new bitmap handle, made from the embedded tile image resource, into the
                // caller's output slot.
                Marshal.WriteIntPtr(phbmp, Resources.tileimage_bmp.GetHbitmap());
                Logger.LogMethodLeave();
                hresult = 0;
            }
            Logger.LogMethodLeave(hresult);
            return hresult;
        }

        public int GetCheckboxValue(uint dwFieldId, out int pbChecked, out string ppszLabel)
        {
            Logger.LogMethodCall(dwFieldId);
            var fieldSelector = FieldSearchFunctionGenerator(dwFieldId, new[]
            {
                _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_CHECKBOX
            });
            int hResult;
            if (!fields.AnyOf(fieldSelector))
            {
                pbChecked = 0;
                ppszLabel = string.Empty;
                hResult = unchecked((int) 0x80004001);
            }
            else
            {
                var field = fields.FirstOf(fieldSelector);
                // The label comes from the matched field; the checked state is reported as 0 on
                // both paths.
                pbChecked = 0;
                ppszLabel = field.Label;
                hResult = unchecked((int) 0x80004001);
            }
            Logger.LogMethodLeave(hResult);
            return hResult;
        }

        public int GetSubmitButtonValue(uint dwFieldId, out uint pdwAdjacentTo)
        {
            Logger.LogMethodCall(dwFieldId);
            var selector = FieldSearchFunctionGenerator(dwFieldId, new[]
            {
                _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON
            });
            if (!fields.AnyOf(selector))
            {
                pdwAdjacentTo = 0;
                return unchecked((int) 0x80004001);
            }

            var field = fields.FirstOf(selector);
            // The adjacency reported is the key the collection holds for the matched field itself.
            var key = fields.GetKeyFor(field);
            if (!key.HasValue)
            {
                pdwAdjacentTo = 0;
                return unchecked((int) 0x80004001);
            }

            pdwAdjacentTo = key.Value;
            return 0;
        }

        public int GetComboBoxValueCount(uint dwFieldId, out uint pcItems, out uint pdwSelectedItem)
        {
            Logger.LogMethodCall(dwFieldId);
            var selector = FieldSearchFunctionGenerator(dwFieldId, new[]
            {
                _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX
            });
            int hResult;
            if (!fields.AnyOf(selector))
            {
                pcItems = 0;
                pdwSelectedItem = 0;
                hResult = unchecked((int) 0x80004001);
            }
            else
            {
                // The combo box offers exactly one entry, selected at index 0; GetComboBoxValueAt
                // supplies its text.
                pcItems = 1;
                pdwSelectedItem = 0;
                hResult = 0;
            }
            Logger.LogMethodLeave($"{hResult}: Items:{pcItems} and Selected Item:{pdwSelectedItem}");
            return hResult;
        }

        public int GetComboBoxValueAt(uint dwFieldId, uint dwItem, out string ppszItem)
        {
            Logger.LogMethodCall(dwFieldId, dwItem);
            // Every field id and item index gets the same text, which is the user's fully
            // qualified name.
            ppszItem = user.FullyQualifiedName;
            return 0;
        }

        public int SetStringValue(uint dwFieldId, string psz)
        {
            Logger.LogMethodCall(dwFieldId);
            // LogonUI calls this as the user types; GetSerialization falls back to the stored
            // value for the password.
            fields[dwFieldId].Value = psz;
            return 0;
        }

        public int SetCheckboxValue(uint dwFieldId, int bChecked)
        {
            Logger.LogMethodCall();
            return unchecked((int) 0x80004001);
        }

        public int SetComboBoxSelectedValue(uint dwFieldId, uint dwSelectedItem)
        {
            Logger.LogMethodCall();
            return 0;
        }

        public int CommandLinkClicked(uint dwFieldId)
        {
            Logger.LogMethodCall();
            return unchecked((int) 0x80004001);
        }

        public int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Logger.LogMethodCall();
            try
            {
                // Set first as a finished credential; the code after the try overwrites it with no
                // credential.
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                var userName = user.FullyQualifiedName;
                // A password already held by the user object takes priority; the typed password
                // field is used only when that one is empty.
                var password = user.Password == "" ? fields[FieldId.Password].Value : user.Password;
                var packagedCredentialsLength = 0;
                // Buffer sizing takes two calls. The first CredPackAuthenticationBuffer call gets
                // a zero-length buffer, fails, and writes the size it needs into
                // packagedCredentialsLength; the second call packs into a buffer of that size.
                var packagedCredentials = Marshal.AllocCoTaskMem(0);
                if (!PInvoke.CredPackAuthenticationBuffer(0, userName, password, packagedCredentials, ref packagedCredentialsLength))
                {
                    Marshal.FreeCoTaskMem(packagedCredentials);
                    packagedCredentials = Marshal.AllocCoTaskMem(packagedCredentialsLength);
                    if (PInvoke.CredPackAuthenticationBuffer(0, userName, password, packagedCredentials, ref packagedCredentialsLength))
                    {
                        ppszOptionalStatusText = string.Empty;
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;
                        // A fixed CLSID identifies the provider that produced the serialization.
                        pcpcs.clsidCredentialProvider = Guid.Parse("6ABA4AFD-A265-44D1-968A-BBC3CB2F27B9");
                        // The CoTaskMem buffer goes to LogonUI through pcpcs and is not freed
                        // here.
                        pcpcs.rgbSerialization = packagedCredentials;
                        pcpcs.cbSerialization = (uint) packagedCredentialsLength;
                        // The Negotiate package id from LSA tells LogonUI which authentication
                        // package consumes the packed buffer.
                        RetrieveNegotiateAuthPackage(out var digestAuthPackage);
                        pcpcs.ulAuthenticationPackage = digestAuthPackage;
                        return 0;
                    }

                    ppszOptionalStatusText = "Failed to pack credentials";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                    // 0x80004005 is E_FAIL; the status text and error icon are shown to the user.
                    return unchecked((int) 0x80004005);
                }
            }
            catch (Exception e)
            {
                // The exception is reported only when a service is attached; execution then falls
                // to the no-credential result below.
                CredProvService?.SendException("getSerialization", e);
            }

            // Reached after an exception, or when the first pack call succeeds with the empty
            // buffer; LogonUI then gets no credential and E_NOTIMPL.
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            return unchecked((int) 0x80004001);
        }

        public int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Logger.LogMethodCall(ntsStatus, ntsSubstatus);
            // NTSTATUS 0 is STATUS_SUCCESS; any other status raises nothing.
            if (ntsStatus == 0)
            {
                OnLoggedIn?.Invoke(this, new EventArgs());
            }
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            return unchecked((int) 0x80004001);
        }

        public int GetUserSid(out string sid)
        {
            Logger.LogMethodCall();
            sid = user.UserSid;
            // 1 is S_FALSE, returned when the user object has no SID.
            return sid == null ? 1 : 0;
        }

        private int RetrieveNegotiateAuthPackage(out uint authPackage)
        {
            uint status;
            // The lookup overwrites this connect status, so the return value reflects only the
            // lookup.
            status = PInvoke.LsaConnectUntrusted(out var lsaHandle);
            // The wrapper is disposed right after the lookup, which reads its _string structure by
            // reference.
            using(var authenticationPackageStringWrapper = new PInvoke.LsaStringWrapper("Negotiate"))
               status = PInvoke.LsaLookupAuthenticationPackage(lsaHandle, ref authenticationPackageStringWrapper._string, out authPackage);
            // Releases the LSA handle opened above once the package id is known.
            PInvoke.LsaDeregisterLogonProcess(lsaHandle);
            return (int) status;
        }

        private Func<CredentialProviderField, bool> FieldSearchFunctionGenerator(uint dwFieldId, _CREDENTIAL_PROVIDER_FIELD_TYPE[] allowedFieldTypes)
        {
            // Matches only the object stored under dwFieldId, and only if its type is in the
            // allowed list. AnyOf then tells whether that id holds a field of a usable type, and
            // FirstOf fetches it.
            return x => x == fields[dwFieldId] && allowedFieldTypes.Contains(x.FieldType);
        }
    }
}
