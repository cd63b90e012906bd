/*
 * Declares the credential provider enums, structs and COM interfaces, so managed code can
 * implement the provider and its credentials and call back into the host's event sinks. Every
 * method uses PreserveSig, so each returns its HRESULT as an int and a failure never becomes an
 * exception. Enum values and struct layouts must match the native definitions exactly, because
 * they cross the COM boundary as raw integers and sequential memory.
 */
using System;
using System.Runtime.InteropServices;

namespace CredentialProvider.Interop
{
    // The credential provider COM types of the Windows SDK (credentialprovider.h). LogonUI calls the
    // interfaces by slot, so each one lists all its methods in the SDK's order.

    public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO
    {
        /// <summary>
        /// These numbers travel as plain integers through SetUsageScenario, so they must stay
        /// exactly as the SDK defines them.
        /// </summary>
        CPUS_INVALID = 0,
        CPUS_LOGON = 1,
        CPUS_UNLOCK_WORKSTATION = 2,
        CPUS_CHANGE_PASSWORD = 3,
        CPUS_CREDUI = 4,
        CPUS_PLAP = 5
    }

    public enum _CREDENTIAL_PROVIDER_FIELD_TYPE
    {
        /// <summary>
        /// Each field descriptor's cpft picks one of these, and the host then calls the matching
        /// getter for that field, such as GetStringValue for text or GetBitmapValue for
        /// CPFT_TILE_IMAGE.
        /// </summary>
        CPFT_INVALID = 0,
        CPFT_LARGE_TEXT = 1,
        CPFT_SMALL_TEXT = 2,
        CPFT_COMMAND_LINK = 3,
        CPFT_EDIT_TEXT = 4,
        CPFT_PASSWORD_TEXT = 5,
        CPFT_TILE_IMAGE = 6,
        CPFT_CHECKBOX = 7,
        CPFT_COMBOBOX = 8,
        CPFT_SUBMIT_BUTTON = 9
    }

    public enum _CREDENTIAL_PROVIDER_FIELD_STATE
    {
        /// <summary>
        /// CPFS_DISPLAY_IN_BOTH is the two display flags combined: selected (1) | deselected (2) =
        /// 3.
        /// </summary>
        CPFS_HIDDEN = 0,
        CPFS_DISPLAY_IN_SELECTED_TILE = 1,
        CPFS_DISPLAY_IN_DESELECTED_TILE = 2,
        CPFS_DISPLAY_IN_BOTH = 3
    }

    public enum _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE
    {
        /// <summary>
        /// CPFIS_FOCUSED gives the field keyboard focus when its tile is selected, while CPFIS_NONE
        /// leaves it plainly editable.
        /// </summary>
        CPFIS_NONE = 0,
        CPFIS_READONLY = 1,
        CPFIS_DISABLED = 2,
        CPFIS_FOCUSED = 3
    }

    public enum _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE
    {
        /// <summary>
        /// Only CPGSR_RETURN_CREDENTIAL_FINISHED hands a filled serialization to the host for
        /// logon; the NOT_FINISHED value lets the user keep editing.
        /// </summary>
        CPGSR_NO_CREDENTIAL_NOT_FINISHED = 0,
        CPGSR_NO_CREDENTIAL_FINISHED = 1,
        CPGSR_RETURN_CREDENTIAL_FINISHED = 2,
        CPGSR_RETURN_NO_CREDENTIAL_FINISHED = 3
    }

    public enum _CREDENTIAL_PROVIDER_STATUS_ICON
    {
        /// <summary>
        /// The icon is shown beside the optional status text that GetSerialization and ReportResult
        /// return.
        /// </summary>
        CPSI_NONE = 0,
        CPSI_ERROR = 1,
        CPSI_WARNING = 2,
        CPSI_SUCCESS = 3
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
    {
        /// <summary>
        /// dwFieldID is the id the host passes back to the credential's field methods.
        /// </summary>
        public uint dwFieldID;
        public _CREDENTIAL_PROVIDER_FIELD_TYPE cpft;
        /// <summary>
        /// Marshalled to native memory, the label becomes a pointer to a UTF-16 copy, which
        /// Marshal.DestroyStructure releases.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pszLabel;
        /// <summary>
        /// guidFieldType sits after the pointer, so the layout matches the native struct only while
        /// the sequential order is kept.
        /// </summary>
        public Guid guidFieldType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
    {
        /// <summary>
        /// ulAuthenticationPackage is the id that LsaLookupAuthenticationPackage returns.
        /// </summary>
        public uint ulAuthenticationPackage;
        public Guid clsidCredentialProvider;
        public uint cbSerialization;
        /// <summary>
        /// rgbSerialization points to cbSerialization bytes, such as a buffer packed by
        /// CredPackAuthenticationBuffer; as COM out memory it comes from CoTaskMemAlloc, so the
        /// receiver can free it.
        /// </summary>
        public IntPtr rgbSerialization;
    }

    [ComImport, Guid("d27c3481-5a1c-45b2-8aaa-c20ebbe8229e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProvider
    {
        [PreserveSig] int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags);
        [PreserveSig] int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs);
        /// <summary>
        /// upAdviseContext is handed back unchanged in CredentialsChanged, so the host can tell
        /// which provider raised it.
        /// </summary>
        [PreserveSig] int Advise(ICredentialProviderEvents pcpe, uint upAdviseContext);
        [PreserveSig] int UnAdvise();
        [PreserveSig] int GetFieldDescriptorCount(out uint pdwCount);
        /// <summary>
        /// The host passes the address of a pointer slot as a raw IntPtr; the provider allocates a
        /// descriptor with CoTaskMemAlloc and writes its address into that slot, and the caller
        /// frees it.
        /// </summary>
        [PreserveSig] int GetFieldDescriptorAt(uint dwIndex, [Out] IntPtr ppcpfd);
        /// <summary>
        /// pbAutoLogonWithDefault is a Win32 BOOL, hence an int; nonzero asks the host to log on
        /// with the default credential at once.
        /// </summary>
        [PreserveSig] int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault);
        [PreserveSig] int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc);
    }

    [ComImport, Guid("34201e5a-a787-41a3-a5a4-bd6dcf2a854e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderEvents
    {
        /// <summary>
        /// The provider calls this on the host's sink to make the host enumerate the credentials
        /// again.
        /// </summary>
        [PreserveSig] int CredentialsChanged(uint upAdviseContext);
    }

    [ComImport, Guid("63913a93-40c1-481a-818d-4072ff8c70cc"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredential
    {
        [PreserveSig] int Advise(ICredentialProviderCredentialEvents pcpce);
        [PreserveSig] int UnAdvise();
        /// <summary>
        /// A nonzero pbAutoLogon makes the host call GetSerialization right away instead of waiting
        /// for submit.
        /// </summary>
        [PreserveSig] int SetSelected(out int pbAutoLogon);
        [PreserveSig] int SetDeselected();
        [PreserveSig] int GetFieldState(uint dwFieldId, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);
        [PreserveSig] int GetStringValue(uint dwFieldId, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
        /// <summary>
        /// phbmp is the address of an HBITMAP slot, passed as a raw nint; the credential writes the
        /// bitmap handle into it, and the caller owns that handle.
        /// </summary>
        [PreserveSig] int GetBitmapValue(uint dwFieldId, nint phbmp);
        [PreserveSig] int GetCheckboxValue(uint dwFieldId, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);
        /// <summary>
        /// pdwAdjacentTo is the field id that the submit button is drawn next to.
        /// </summary>
        [PreserveSig] int GetSubmitButtonValue(uint dwFieldId, out uint pdwAdjacentTo);
        [PreserveSig] int GetComboBoxValueCount(uint dwFieldId, out uint pcItems, out uint pdwSelectedItem);
        [PreserveSig] int GetComboBoxValueAt(uint dwFieldId, uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);
        [PreserveSig] int SetStringValue(uint dwFieldId, [MarshalAs(UnmanagedType.LPWStr)] string psz);
        [PreserveSig] int SetCheckboxValue(uint dwFieldId, int bChecked);
        [PreserveSig] int SetComboBoxSelectedValue(uint dwFieldId, uint dwSelectedItem);
        [PreserveSig] int CommandLinkClicked(uint dwFieldId);
        /// <summary>
        /// Returns the response kind, the packed credential, and an optional status text and icon
        /// for the host to show.
        /// </summary>
        [PreserveSig] int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
        /// <summary>
        /// ntsStatus and ntsSubstatus are the NTSTATUS codes of the logon attempt, where 0 is
        /// STATUS_SUCCESS.
        /// </summary>
        [PreserveSig] int ReportResult(int ntsStatus, int ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
    }

    [ComImport, Guid("fd672c54-40ea-4d6e-9b49-cfb1a7507bd7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredential2 : ICredentialProviderCredential
    {
        /// <summary>
        /// Every inherited method is declared again with new, in the same order, because COM
        /// interop builds a derived interface's vtable from its own declarations; without them
        /// GetUserSid would take the first slot.
        /// </summary>
        [PreserveSig] new int Advise(ICredentialProviderCredentialEvents pcpce);
        [PreserveSig] new int UnAdvise();
        [PreserveSig] new int SetSelected(out int pbAutoLogon);
        [PreserveSig] new int SetDeselected();
        [PreserveSig] new int GetFieldState(uint dwFieldId, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);
        [PreserveSig] new int GetStringValue(uint dwFieldId, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
        [PreserveSig] new int GetBitmapValue(uint dwFieldId, nint phbmp);
        [PreserveSig] new int GetCheckboxValue(uint dwFieldId, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);
        [PreserveSig] new int GetSubmitButtonValue(uint dwFieldId, out uint pdwAdjacentTo);
        [PreserveSig] new int GetComboBoxValueCount(uint dwFieldId, out uint pcItems, out uint pdwSelectedItem);
        [PreserveSig] new int GetComboBoxValueAt(uint dwFieldId, uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);
        [PreserveSig] new int SetStringValue(uint dwFieldId, [MarshalAs(UnmanagedType.LPWStr)] string psz);
        [PreserveSig] new int SetCheckboxValue(uint dwFieldId, int bChecked);
        [PreserveSig] new int SetComboBoxSelectedValue(uint dwFieldId, uint dwSelectedItem);
        [PreserveSig] new int CommandLinkClicked(uint dwFieldId);
        [PreserveSig] new int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
        [PreserveSig] new int ReportResult(int ntsStatus, int ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
        /// <summary>
        /// Returns the string SID of the tile's user, which the host can ask only of credentials
        /// that implement this interface.
        /// </summary>
        [PreserveSig] int GetUserSid([MarshalAs(UnmanagedType.LPWStr)] out string sid);
    }

    [ComImport, Guid("fa6fa76b-66b7-4b11-95f1-86171118e816"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredentialEvents
    {
        /// <summary>
        /// Each callback takes the credential itself as pcpc, so the host knows which tile to
        /// update.
        /// </summary>
        [PreserveSig] int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldId, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs);
        [PreserveSig] int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldId, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis);
        [PreserveSig] int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldId, [MarshalAs(UnmanagedType.LPWStr)] string psz);
        [PreserveSig] int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldId, int bChecked, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);
        [PreserveSig] int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldId, IntPtr hbmp);
        [PreserveSig] int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldId, uint dwSelectedItem);
        [PreserveSig] int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldId, uint dwItem);
        [PreserveSig] int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldId, [MarshalAs(UnmanagedType.LPWStr)] string pszItem);
        [PreserveSig] int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldId, uint dwAdjacentTo);
        /// <summary>
        /// Asks the host for a window to own any dialog the credential shows.
        /// </summary>
        [PreserveSig] int OnCreatingWindow(out IntPtr phwndOwner);
    }
}
