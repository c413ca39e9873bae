/*
 * Links the stored entity, both ways, with every stored entity of the same type in another domain
 * whose traits include all the given entity's traits. The matching runs under the store lock.
 */
using System;
using System.Linq;
using System.Reflection;
using MinoTia.HL7.ITS.Extension.EIS;
using MinoTia.Tracing;

namespace MinoTia.EIS
{
    public static class AutomaticLink
    {
        // Links the entity with each held entity of its type in another domain that agrees with it on every trait it carries.
        public static void Link(Entity entity)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // All over an empty list is true, so without this return an entity with no traits
                // would link with every same-type entity in other domains.
                if (entity.TraitList == null || entity.TraitList.Count == 0)
                    return;
                lock (EntityStore.Lock)
                {
                    // Throws the does-not-exist fault if the entity was never created. Matching
                    // uses the traits passed in, not the stored ones.
                    StoredEntity stored = EntityStore.Find(entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier);
                    foreach (StoredEntity other in EntityStore.Entities.Values)
                    {
                        // The domain test also keeps the entity from matching itself. The Contains
                        // test keeps a pair from being linked twice, and the other entity may
                        // carry extra traits.
                        if (other.Entity.EntityTypeIdentifier == entity.EntityTypeIdentifier && other.Entity.DomainIdentifier != entity.DomainIdentifier && !stored.Links.Contains(other)
                            && entity.TraitList.All(trait => other.Entity.TraitList.Any(held => held.TraitIdentifier == trait.TraitIdentifier && held.Value == trait.Value)))
                        {
                            stored.Links.Add(other);
                            other.Links.Add(stored);
                        }
                    }
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
    }
}
