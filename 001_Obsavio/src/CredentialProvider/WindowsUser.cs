/*
 * Parses a logon name into domain and user, resolves it to a SID, and holds the password to use at
 * logon. Construction fails when the name cannot be resolved, and TryMakeWindowsUser turns that
 * failure into a false result.
 */
using System;
using System.Security.Principal;

namespace Obsavio.CredentialProvider
{
    public class WindowsUser
    {
        public string Username { get; }
        public string Password { get; set; }
        public string Domain { get; }
        public string UserSid { get; }
        public bool DomainUser { get; }

        public string FullyQualifiedName => Domain +"\\"+ Username;

        public bool IsValid => UserSid != "";

        private WindowsUser(string username)
        {
            // "DOMAIN\name" gives Domain DOMAIN and Username name, and only the first two parts
            // are kept. A plain name gets Domain ".".
            if (username.Contains("\\"))
            {
                DomainUser = true;
                Domain = username.Split('\\')[0];
                Username = username.Split('\\')[1];
            } else
            {
                DomainUser = false;
                Username = username;
                Domain = ".";
            }

            var NTAccount = new NTAccount(FullyQualifiedName);
            // Translate throws when the account cannot be mapped, which is how an unknown name
            // makes construction fail.
            var SID = (SecurityIdentifier)NTAccount.Translate(typeof(SecurityIdentifier));
            
            UserSid = SID.ToString();
            // Empty means no stored password, so GetSerialization uses the typed one instead.
            Password = "";
        }

        public static bool TryMakeWindowsUser(string username, out WindowsUser user)
        {
            try
            {
                user = new WindowsUser(username);
                return true;
            }
            catch (Exception)
            {
                user = null;
                return false;
            }
        }
    }
}
