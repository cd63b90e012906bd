namespace Obsavio.CredentialProvider.Interop
{
    /// <summary>
    /// The HRESULT values that the provider hands back to the host.
    /// </summary>
    public static class HResults
    {
        public const int S_OK = 0;
        public const int E_NOTIMPL = unchecked((int) 0x80004001);
        public const int E_INVALIDARG = unchecked((int) 0x80070057);
    }
}
