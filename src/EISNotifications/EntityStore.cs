/*
 * Holds the local entities in a static dictionary keyed by domain, type and identifier, together
 * with the lock that readers and writers take around it. Find turns a missing key into a typed WCF
 * fault. Copy makes deep copies, so stored entities share no objects with callers.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS.Extension.EIS;

namespace MinoTia.EIS
{
    // An entity of the local EIS, with its state and the entities it is linked with.
    internal class StoredEntity
    {
        internal Entity Entity;
        internal bool Active = true;
        /// <summary>
        /// Links are kept in pairs: whoever adds one side adds the other. Purging relies on this to
        /// clear back-references.
        /// </summary>
        internal List<StoredEntity> Links = new List<StoredEntity>();
    }

    // The local EIS's entities, held in this process's memory; callers hold Lock while they use them.
    internal static class EntityStore
    {
        internal static readonly object Lock = new object();
        internal static readonly Dictionary<string, StoredEntity> Entities = new Dictionary<string, StoredEntity>();

        internal static string Key(string domainIdentifier, string entityTypeIdentifier, string identifier)
        {
            // The newline separator keeps ("AB","C",x) and ("A","BC",x) apart, which plain
            // concatenation would merge into one key.
            return domainIdentifier + "\n" + entityTypeIdentifier + "\n" + identifier;
        }

        internal static StoredEntity Find(string domainIdentifier, string entityTypeIdentifier, string identifier)
        {
            StoredEntity stored;
            if (!Entities.TryGetValue(Key(domainIdentifier, entityTypeIdentifier, identifier), out stored))
                throw new FaultException<EntityIdentifierDoesNotExist>(new EntityIdentifierDoesNotExist(), identifier + " does not exist");
            return stored;
        }

        internal static Entity Copy(Entity entity)
        {
            Entity copy = new Entity();
            copy.DomainIdentifier = entity.DomainIdentifier;
            copy.EntityTypeIdentifier = entity.EntityTypeIdentifier;
            copy.Identifier = entity.Identifier;
            // A null trait list becomes an empty one, so a copy always has a list that matching
            // and merging can search.
            copy.TraitList = (entity.TraitList ?? new List<IdentifierValuePair>()).Select(trait => new IdentifierValuePair { TraitIdentifier = trait.TraitIdentifier, Value = trait.Value }).ToList();
            return copy;
        }
    }
}
