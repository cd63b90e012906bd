/*
 * Data contract for credential data exchanged over WCF: a username, a password and an InRange
 * flag.
 */
using System;
using System.Runtime.Serialization;

namespace Obsavio.WCF
{
    [DataContract(Namespace =WcfDefs.NAMESPACE, Name = "CredProvData")]
    class CredProvData
    {
        /// <summary>
        /// Explicit member names fix the wire names, so renaming the properties keeps the contract.
        /// </summary>
        [DataMember(Name = "Username")]
        public String Username { get; set; }

        [DataMember(Name = "Password")]
        public String Password { get; set; }

        [DataMember(Name = "InRange")]
        public bool InRange { get; set; }
    }
}
