/*
 * Exercises the credential provider and its tile in-process, with a recording sink taking the
 * logon host's place for event callbacks. Provider-level tests check return codes for usage
 * scenarios and advice. They also check field descriptors read back through unmanaged memory and
 * the user-list file. Tile tests build a controller for the SYSTEM account and check each field's
 * answers by type. They also unpack the serialized credential and compare the exact sequence of
 * field updates sent when a key enters or leaves range. A tile must be advised with the sink
 * before its updates are recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CredentialProvider.Interop;
using Obsavio.CredentialProvider;
using Obsavio.CredentialProvider.Interop;
using Obsavio.WCF;
using Xunit;
using Provider = Obsavio.CredentialProvider.CredentialProvider;

namespace Security.Tests
{
    public class CredentialProviderTests
    {
        // With MONO_IOMAP=all the provider's C:\ path is read below the working folder.
        private static readonly string UserList = Path.Combine(Environment.CurrentDirectory,
            "C:/Windows/ServiceProfiles/LocalService/AppData/Roaming/Obsavio/usernames.list");

        /// <summary>
        /// This name must resolve through TryMakeWindowsUser; its SID is later expected to be
        /// S-1-5-18.
        /// </summary>
        private const string System = @"NT AUTHORITY\SYSTEM";

        /// <summary>
        /// Plays the host's events sinks and records each call it receives.
        /// </summary>
        private class RecordingSink : ICredentialProviderEvents, ICredentialProviderCredentialEvents
        {
            /// <summary>
            /// Entries keep arrival order, and field ids are cast to FieldId so that expected
            /// strings read as field names.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            private int Record(string call)
            {
                lock (Calls) Calls.Add(call);
                return 0;
            }

            /// <summary>
            /// CredentialsChanged is not recorded, so a count-change notice never appears in Calls.
            /// </summary>
            public int CredentialsChanged(uint upAdviseContext) => 0;
            public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldId, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs) => Record($"State {(FieldId) dwFieldId} {cpfs}");
            public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldId, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis) => Record($"Interactive {(FieldId) dwFieldId} {cpfis}");
            /// <summary>
            /// The value is trimmed before recording, so surrounding spaces in the text sent do not
            /// change the expected entry.
            /// </summary>
            public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldId, string psz) => Record($"String {(FieldId) dwFieldId} {psz.Trim()}");
            public int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldId, int bChecked, string pszLabel) => Record("Checkbox");
            public int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldId, IntPtr hbmp) => Record("Bitmap");
            public int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldId, uint dwSelectedItem) => Record("ComboSelect");
            public int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldId, uint dwItem) => Record("ComboDelete");
            public int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldId, string pszItem) => Record("ComboAppend");
            public int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldId, uint dwAdjacentTo) => Record($"Submit {(FieldId) dwFieldId} {(FieldId) dwAdjacentTo}");
            public int OnCreatingWindow(out IntPtr phwndOwner) { phwndOwner = IntPtr.Zero; return 0; }
        }

        private static ObsavioCredProv MakeController(RecordingSink sink)
        {
            Assert.True(WindowsUser.TryMakeWindowsUser(System, out var user));
            // The test fails at once if the SYSTEM name cannot be resolved; the controller gets
            // fresh descriptors and the given sink.
            return new ObsavioCredProv(user, new CredentialProviderDescriptors(), sink, 7);
        }

        private static (string user, string password, uint package) Serialize(ICredentialProviderCredential tile)
        {
            // Asserts a finished response, a success icon and this provider's class GUID before
            // unpacking the buffer.
            Assert.Equal(0, tile.GetSerialization(out var response, out var serialization, out _, out var icon));
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED, response);
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS, icon);
            Assert.Equal(typeof(Provider).GUID, serialization.clsidCredentialProvider);
            var packed = new byte[serialization.cbSerialization];
            Marshal.Copy(serialization.rgbSerialization, packed, 0, packed.Length);
            // The buffer holds the user byte count at offset 0 and the password byte count at
            // offset 4, followed by UTF-16 user and password. For "NT AUTHORITY\SYSTEM" (19 chars,
            // 38 bytes) and "typed secret" (24 bytes), the user is read from bytes 8–45 and the
            // password from 46–69.
            int userBytes = BitConverter.ToInt32(packed, 0);
            return (Encoding.Unicode.GetString(packed, 8, userBytes),
                    Encoding.Unicode.GetString(packed, 8 + userBytes, BitConverter.ToInt32(packed, 4)),
                    serialization.ulAuthenticationPackage);
        }

        [Fact]
        public void UsageScenariosAndEventsAdvice()
        {
            ICredentialProvider provider = new Provider();

            // Only logon and unlock are accepted; the other named scenarios give E_NOTIMPL, and a
            // value outside the enum gives E_INVALIDARG.
            Assert.Equal(HResults.S_OK, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0));
            Assert.Equal(HResults.S_OK, provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, 0));
            foreach (var scenario in new[] { _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID })
                Assert.Equal(HResults.E_NOTIMPL, provider.SetUsageScenario(scenario, 0));
            Assert.Equal(HResults.E_INVALIDARG, provider.SetUsageScenario((_CREDENTIAL_PROVIDER_USAGE_SCENARIO) 42, 0));

            var serialization = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            Assert.Equal(HResults.E_NOTIMPL, provider.SetSerialization(ref serialization));
            Assert.Equal(HResults.S_OK, provider.Advise(new RecordingSink(), 3));
            Assert.Equal(HResults.S_OK, provider.UnAdvise());
            // A second UnAdvise with no sink still returns S_OK.
            Assert.Equal(HResults.S_OK, provider.UnAdvise());
        }

        [Fact]
        public void FieldDescriptorsAreWrittenThroughThePointer()
        {
            ICredentialProvider provider = new Provider();
            Assert.Equal(0, provider.GetFieldDescriptorCount(out var count));
            Assert.Equal(6u, count);

            // GetFieldDescriptorAt writes a pointer to a descriptor into this slot, so the test
            // reads the pointer first and then marshals the structure it points to. One slot is
            // reused for every index.
            var slot = Marshal.AllocHGlobal(IntPtr.Size);
            var types = new List<string>();
            for (uint i = 0; i < count; i++)
            {
                Assert.Equal(HResults.S_OK, provider.GetFieldDescriptorAt(i, slot));
                var descriptor = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(Marshal.ReadIntPtr(slot));
                // Each descriptor's id must equal its index, which lets FieldId values double as
                // positions.
                Assert.Equal(i, descriptor.dwFieldID);
                types.Add($"{descriptor.cpft} {descriptor.pszLabel}");
            }
            Assert.Equal(new[] { "CPFT_TILE_IMAGE Obsavio", "CPFT_LARGE_TEXT Obsavio", "CPFT_COMBOBOX Username", "CPFT_PASSWORD_TEXT Password", "CPFT_SUBMIT_BUTTON Submit", "CPFT_SMALL_TEXT Message" }, types);
            // An index equal to the count is the first one out of range.
            Assert.Equal(HResults.E_INVALIDARG, provider.GetFieldDescriptorAt(count, slot));
            Marshal.FreeHGlobal(slot);
        }

        [Fact]
        public void CredentialsAreTheListedUsersReadOnce()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UserList));
            // Of the three names, the one that is not an account is dropped, which leaves the
            // expected count of 2.
            File.WriteAllLines(UserList, new[] { System, "no such account", @"BUILTIN\Administrators" });
            ICredentialProvider provider = new Provider();
            provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0);

            Assert.Equal(0, provider.GetCredentialCount(out var count, out var defaultIndex, out var autoLogon));
            Assert.Equal(2u, count);
            Assert.Equal(0u, defaultIndex);
            Assert.Equal(0, autoLogon);

            // After the file is rewritten to a single name, the count stays 2, so the list is not
            // read again by this provider instance.
            File.WriteAllLines(UserList, new[] { System });
            provider.GetCredentialCount(out count, out _, out _);
            Assert.Equal(2u, count);

            Assert.Equal(0, provider.GetCredentialAt(0, out var credential));
            // Credential 0 is the first name in the file, confirming that file order is kept.
            Assert.Equal(0, ((ICredentialProviderCredential2) credential).GetUserSid(out var sid));
            Assert.Equal("S-1-5-18", sid);
        }

        [Fact]
        public void TileFieldsAnswerByTheirType()
        {
            // Field getters work on an unadvised tile; the sink is never attached here.
            ICredentialProviderCredential tile = MakeController(new RecordingSink()).Tile;

            // The tile image shows in both views and is read-only; the password shows only in the
            // selected tile and takes focus.
            Assert.Equal(0, tile.GetFieldState((uint) FieldId.TileImage, out var state, out var interactive));
            Assert.Equal((_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_READONLY), (state, interactive));
            tile.GetFieldState((uint) FieldId.Password, out state, out interactive);
            Assert.Equal((_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED), (state, interactive));

            // String access is refused for non-text fields, and a value set on the password field
            // is returned unchanged.
            Assert.Equal(HResults.E_NOTIMPL, tile.GetStringValue((uint) FieldId.TileImage, out _));
            Assert.Equal(0, tile.SetStringValue((uint) FieldId.Password, "typed"));
            Assert.Equal(0, tile.GetStringValue((uint) FieldId.Password, out var text));
            Assert.Equal("typed", text);

            var slot = Marshal.AllocHGlobal(IntPtr.Size);
            // Only the tile image supplies a bitmap, and it writes a non-null handle through the
            // slot.
            Assert.Equal(HResults.E_NOTIMPL, tile.GetBitmapValue((uint) FieldId.Password, slot));
            Assert.Equal(0, tile.GetBitmapValue((uint) FieldId.TileImage, slot));
            Assert.NotEqual(IntPtr.Zero, Marshal.ReadIntPtr(slot));
            Marshal.FreeHGlobal(slot);

            Assert.Equal(HResults.E_NOTIMPL, tile.GetCheckboxValue((uint) FieldId.Password, out _, out _));
            Assert.Equal(HResults.E_NOTIMPL, tile.GetSubmitButtonValue((uint) FieldId.Password, out _));
            // The submit button's value reports SubmitButton itself as its adjacent field.
            Assert.Equal(0, tile.GetSubmitButtonValue((uint) FieldId.SubmitButton, out var adjacent));
            Assert.Equal((uint) FieldId.SubmitButton, adjacent);
            Assert.Equal(HResults.E_NOTIMPL, tile.GetComboBoxValueCount((uint) FieldId.Password, out _, out _));
            // The username combo box holds one item, the controller's user, and that item is
            // selected.
            Assert.Equal(0, tile.GetComboBoxValueCount((uint) FieldId.Username, out var items, out var selected));
            Assert.Equal((1u, 0u), (items, selected));
            Assert.Equal(0, tile.GetComboBoxValueAt((uint) FieldId.Username, 0, out var item));
            Assert.Equal(System, item);
            // Selecting the tile does not request automatic logon.
            Assert.Equal(0, tile.SetSelected(out var autoLogon));
            Assert.Equal(0, autoLogon);
        }

        [Fact]
        public void SerializationPacksTheTypedPasswordOrTheOneFromTheService()
        {
            var sink = new RecordingSink();
            var controller = MakeController(sink);
            ICredentialProviderCredential tile = controller.Tile;
            // Advising the tile gives the field updates from UpdateInRange a sink to go to.
            tile.Advise(sink);

            tile.SetStringValue((uint) FieldId.Password, "typed secret");
            Assert.Equal((System, "typed secret", 0u), Serialize(tile));

            // An in-range entry for the tile's user replaces the typed password in the
            // serialization. Going out of range brings back the typed one, which was kept
            // meanwhile.
            controller.UpdateInRange(new[] { new CredProvData { Username = System, Password = "from key", InRange = true } });
            Assert.Equal((System, "from key", 0u), Serialize(tile));

            controller.UpdateInRange(new[] { new CredProvData { Username = System, InRange = false } });
            Assert.Equal((System, "typed secret", 0u), Serialize(tile));

            int loggedIn = 0;
            controller.Tile.OnLoggedIn += (sender, args) => loggedIn++;
            // The handler is attached only after the earlier serializations. A nonzero status
            // leaves the count at 0, and a zero status raises OnLoggedIn once.
            tile.ReportResult(unchecked((int) 0xC000006D), 0, out _, out _);
            Assert.Equal(0, loggedIn);
            tile.ReportResult(0, 0, out _, out _);
            Assert.Equal(1, loggedIn);
        }

        [Fact]
        public void KeyInRangeSwitchesTheTileThroughTheEventsSink()
        {
            var sink = new RecordingSink();
            var controller = MakeController(sink);
            controller.Tile.Advise(sink);

            // An entry naming a different user is ignored, and no sink call is made.
            controller.UpdateInRange(new[] { new CredProvData { Username = @"OTHER\user", Password = "x", InRange = true } });
            Assert.Empty(sink.Calls);

            // Coming into range hides the password and shows the message. It moves the submit
            // button next to the message, focuses it and sets the message text, and the assertion
            // fixes this exact order.
            controller.UpdateInRange(new[] { new CredProvData { Username = System, Password = "from key", InRange = true } });
            Assert.Equal(new[] { "State Password CPFS_HIDDEN", "State Message CPFS_DISPLAY_IN_SELECTED_TILE", "Submit SubmitButton Message", "Interactive SubmitButton CPFIS_FOCUSED", "String Message Login with Obsavio" }, sink.Calls);

            // Clearing the list leaves only the leaving-range calls. These undo the earlier steps
            // in the same order but do not resend the message text.
            sink.Calls.Clear();
            controller.UpdateInRange(new[] { new CredProvData { Username = System, InRange = false } });
            Assert.Equal(new[] { "State Password CPFS_DISPLAY_IN_SELECTED_TILE", "State Message CPFS_HIDDEN", "Submit SubmitButton Password", "Interactive Password CPFIS_FOCUSED" }, sink.Calls);
        }
    }
}
