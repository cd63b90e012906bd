// Stand-in for Windows' LogonUI, the host that loads the credential provider (not rebuilt here).
// It makes the provider's calls that LogonUI makes for one sign-in and prints them as a text logon
// screen would. Usage: mono LogonUI.exe PASSWORD
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CredentialProvider.Interop;

namespace LogonUI
{
    /// <summary>
    /// The host's events sinks: print each call the provider makes.
    /// </summary>
    class EventsSink : ICredentialProviderEvents, ICredentialProviderCredentialEvents
    {
        /// <summary>
        /// Every sink call here only prints and returns 0 (S_OK), whereas LogonUI updates the
        /// tile's fields on these calls.
        /// </summary>
        private static int Print(string call)
        {
            Console.WriteLine("  event: " + call);
            return 0;
        }

        public int CredentialsChanged(uint upAdviseContext) => Print($"CredentialsChanged({upAdviseContext})");
        public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldId, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs) => Print($"SetFieldState({dwFieldId}, {cpfs})");
        public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldId, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis) => Print($"SetFieldInteractiveState({dwFieldId}, {cpfis})");
        public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldId, string psz) => Print($"SetFieldString({dwFieldId}, \"{psz}\")");
        public int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldId, int bChecked, string pszLabel) => Print($"SetFieldCheckbox({dwFieldId}, {bChecked}, \"{pszLabel}\")");
        public int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldId, IntPtr hbmp) => Print($"SetFieldBitmap({dwFieldId})");
        public int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldId, uint dwSelectedItem) => Print($"SetFieldComboBoxSelectedItem({dwFieldId}, {dwSelectedItem})");
        public int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldId, uint dwItem) => Print($"DeleteFieldComboBoxItem({dwFieldId}, {dwItem})");
        public int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldId, string pszItem) => Print($"AppendFieldComboBoxItem({dwFieldId}, \"{pszItem}\")");
        public int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldId, uint dwAdjacentTo) => Print($"SetFieldSubmitButton({dwFieldId}, {dwAdjacentTo})");
        public int OnCreatingWindow(out IntPtr phwndOwner)
        {
            // No owner window is given here, unlike LogonUI, which passes its own window handle.
            phwndOwner = IntPtr.Zero;
            return Print("OnCreatingWindow");
        }
    }

    static class Program
    {
        // The CLSID under which the provider is registered in the Credential Providers key.
        private static readonly Guid ProviderClsid = new Guid("6ABA4AFD-A265-44D1-968A-BBC3CB2F27B9");

        [DllImport("libc")]
        private static extern void _exit(int status);

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: LogonUI.exe PASSWORD");
                return 1;
            }

            // There is no COM here: the class is found in the provider's assembly by its CLSID.
            var providerClass = typeof(ICredentialProvider).Assembly.GetTypes().First(t => t.GUID == ProviderClsid);
            var provider = (ICredentialProvider) Activator.CreateInstance(providerClass);
            var sink = new EventsSink();
            Console.WriteLine($"Provider {providerClass.FullName}");
            Console.WriteLine($"SetUsageScenario(CPUS_LOGON): {provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0):X}");
            provider.Advise(sink, 1);

            provider.GetFieldDescriptorCount(out var fieldCount);
            Console.WriteLine($"Fields: {fieldCount}");
            var slot = Marshal.AllocCoTaskMem(IntPtr.Size);
            for (uint i = 0; i < fieldCount; i++)
            {
                provider.GetFieldDescriptorAt(i, slot);
                var descriptorPtr = Marshal.ReadIntPtr(slot);
                var descriptor = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(descriptorPtr);
                Console.WriteLine($"  {descriptor.dwFieldID}: {descriptor.cpft} \"{descriptor.pszLabel}\"");
                Marshal.DestroyStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(descriptorPtr);
                Marshal.FreeCoTaskMem(descriptorPtr);
            }

            provider.GetCredentialCount(out var credentialCount, out var defaultCredential, out var autoLogon);
            Console.WriteLine($"Credentials: {credentialCount} (default {defaultCredential}, auto logon {autoLogon})");
            if (credentialCount == 0)
                return 1;
            for (uint i = 0; i < credentialCount; i++)
            {
                provider.GetCredentialAt(i, out var listed);
                ((ICredentialProviderCredential2) listed).GetUserSid(out var sid);
                Console.WriteLine($"  {i}: user SID {sid}");
            }

            provider.GetCredentialAt(0, out var credential);
            credential.Advise(sink);
            credential.SetSelected(out var autoLogonOnSelect);
            Console.WriteLine($"Tile 0 selected (auto logon {autoLogonOnSelect})");
            // Field ids are taken to equal descriptor indexes here, while LogonUI uses each
            // descriptor's dwFieldID.
            for (uint id = 0; id < fieldCount; id++)
            {
                credential.GetFieldState(id, out var state, out var interactive);
                var line = new StringBuilder($"  {id}: {state}, {interactive}");
                if (credential.GetStringValue(id, out var text) == 0)
                    line.Append($", text \"{text}\"");
                if (credential.GetComboBoxValueCount(id, out var items, out var selected) == 0)
                {
                    credential.GetComboBoxValueAt(id, selected, out var item);
                    line.Append($", {items} item(s), selected \"{item}\"");
                }
                if (credential.GetSubmitButtonValue(id, out var adjacentTo) == 0)
                    line.Append($", next to field {adjacentTo}");
                if (credential.GetBitmapValue(id, slot) == 0)
                {
                    using (var bitmap = Image.FromHbitmap(Marshal.ReadIntPtr(slot)))
                        line.Append($", bitmap {bitmap.Width}x{bitmap.Height}");
                }
                Console.WriteLine(line);
            }
            Marshal.FreeCoTaskMem(slot);

            // Field 3 gets the password straight from the command line, where LogonUI passes in
            // what the user types.
            credential.SetStringValue(3, args[0]);
            var hr = credential.GetSerialization(out var response, out var serialization, out var status, out var icon);
            Console.WriteLine($"GetSerialization: {hr:X}, {response}, status \"{status}\" ({icon})");
            Console.WriteLine($"  provider {serialization.clsidCredentialProvider}, authentication package {serialization.ulAuthenticationPackage}, {serialization.cbSerialization} bytes");
            // The serialization is decoded and printed here, whereas LogonUI hands it to LSA
            // without reading it.
            if (serialization.cbSerialization >= 8)
            {
                var packed = new byte[serialization.cbSerialization];
                Marshal.Copy(serialization.rgbSerialization, packed, 0, packed.Length);
                int userBytes = BitConverter.ToInt32(packed, 0);
                var user = Encoding.Unicode.GetString(packed, 8, userBytes);
                var password = Encoding.Unicode.GetString(packed, 8 + userBytes, BitConverter.ToInt32(packed, 4));
                Console.WriteLine($"  packed user \"{user}\", password \"{password}\"");
                Marshal.FreeCoTaskMem(serialization.rgbSerialization);
            }

            // A fixed success status is reported here, where LogonUI passes the status that the
            // logon attempt returned.
            credential.ReportResult(0, 0, out var resultText, out var resultIcon);
            Console.WriteLine($"ReportResult(0, 0): status \"{resultText}\" ({resultIcon})");
            credential.UnAdvise();
            provider.UnAdvise();
            // The provider's WCF client goes on retrying on pool threads, and Mono's shutdown can
            // abort (or hang) while its first connect runs there: the process ends at once instead.
            _exit(0);
            return 0;
        }
    }
}
