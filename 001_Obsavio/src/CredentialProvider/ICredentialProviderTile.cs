using System;
using System.Threading.Tasks;
using CredentialProvider.Interop;

namespace Obsavio.CredentialProvider
{
    /// <summary>
    /// What a tile offers its controller beside the COM credential interfaces.
    /// </summary>
    public interface ICredentialProviderTile
    {
        event EventHandler<EventArgs> OnLoggedIn;

        Task<ICredentialProviderCredentialEvents> GetCallBackHolster();
    }
}
