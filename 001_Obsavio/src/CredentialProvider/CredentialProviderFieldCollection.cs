/*
 * Adds FieldId-keyed access and small lookups to a uint-keyed dictionary of fields.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obsavio.CredentialProvider
{
    public class CredentialProviderFieldCollection : Dictionary<uint, CredentialProviderField>
    {
        /// <summary>
        /// Casts the FieldId to uint, so this and the inherited uint indexer reach the same
        /// entries.
        /// </summary>
        public CredentialProviderField this[FieldId id]
        {
            get { return base[(uint)id]; }
            set { base[(uint)id] = value; }
        }

        public uint? GetKeyFor(CredentialProviderField field)
        {
            // Matches by reference, not by value. It returns null when the field object is not in
            // the collection.
            return (from t in this where ReferenceEquals(field, t.Value) select new uint?(t.Key)).FirstOrDefault();
        }

        public bool AnyOf(System.Func<CredentialProviderField, bool> pred)
        {
            // Returns false on an empty collection.
            return Values.Any(pred);
        }

        public CredentialProviderField FirstOf(System.Func<CredentialProviderField, bool> pred)
        {
            // Throws InvalidOperationException when no field matches, unlike GetKeyFor.
            return Values.First(pred);
        }
    }
}
