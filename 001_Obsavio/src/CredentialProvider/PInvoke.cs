/*
 * Declares the native calls the provider uses to pack a user name and password into a logon buffer
 * and to look up an authentication package over an untrusted LSA connection, plus the ANSI string
 * struct that lookup takes.
 */
using System;
using System.Runtime.InteropServices;

namespace Obsavio.CredentialProvider
{
    internal static class PInvoke
    {
        /// <summary>
        /// Called with a null or too small buffer, it fails and writes the needed size into
        /// pcbPackedCredentials; SetLastError lets the caller read why.
        /// </summary>
        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredPackAuthenticationBuffer(int dwFlags, string pszUserName, string pszPassword, IntPtr pPackedCredentials, ref int pcbPackedCredentials);

        [DllImport("secur32.dll")]
        public static extern uint LsaConnectUntrusted(out IntPtr lsaHandle);

        [DllImport("secur32.dll")]
        public static extern uint LsaLookupAuthenticationPackage(IntPtr lsaHandle, ref LSA_STRING packageName, out uint authenticationPackage);

        [DllImport("secur32.dll")]
        public static extern uint LsaDeregisterLogonProcess(IntPtr lsaHandle);

        [StructLayout(LayoutKind.Sequential)]
        public struct LSA_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// An ANSI LSA_STRING whose buffer lives until Dispose.
        /// </summary>
        public sealed class LsaStringWrapper : IDisposable
        {
            public LSA_STRING _string;

            public LsaStringWrapper(string value)
            {
                // Length counts bytes with no terminator, so it equals the character count only
                // while each character converts to one ANSI byte.
                _string.Length = (ushort) value.Length;
                _string.MaximumLength = (ushort) value.Length;
                _string.Buffer = Marshal.StringToHGlobalAnsi(value);
            }

            public void Dispose()
            {
                Marshal.FreeHGlobal(_string.Buffer);
                _string.Buffer = IntPtr.Zero;
            }
        }
    }
}
