/*
 * Creates, merges and reads entities in the local store from HL7 Entity contracts. Every call
 * locks the store and copies entities on the way in or out, so the store never holds or hands out
 * a caller's objects. An unknown or duplicate key becomes a typed fault.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS.Extension.EIS;
using MinoTia.Tracing;

namespace MinoTia.EIS.ServiceHL7Implementation
{
    public class EntityManagementImpl
    {
        public void CreateEntity(Entity entity, DateTime occuringTime, string transactionId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                lock (EntityStore.Lock)
                {
                    string key = EntityStore.Key(entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier);
                    // The check and the Add sit in one lock, so two creates of the same key cannot
                    // both pass. A new entity starts active with no links.
                    if (EntityStore.Entities.ContainsKey(key))
                        throw new FaultException<IdentifierMustBeUnique>(new IdentifierMustBeUnique(), entity.Identifier + " exists already");
                    EntityStore.Entities.Add(key, new StoredEntity { Entity = EntityStore.Copy(entity) });
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        public void UpdateTraitValues(Entity entity, DateTime occuringTime, string transactionId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                lock (EntityStore.Lock)
                {
                    Entity stored = EntityStore.Find(entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier).Entity;
                    // Traits are merged: a held identifier takes the new value, an unknown one is
                    // appended, and the others stay. Held Name=Eli, Gender=M updated with
                    // BirthDate=1990-01-02, Gender=F gives Name=Eli, Gender=F,
                    // BirthDate=1990-01-02. If the input repeats an identifier, the later value
                    // wins.
                    foreach (IdentifierValuePair trait in EntityStore.Copy(entity).TraitList)
                    {
                        IdentifierValuePair held = stored.TraitList.Find(t => t.TraitIdentifier == trait.TraitIdentifier);
                        if (held == null)
                            stored.TraitList.Add(trait);
                        else
                            held.Value = trait.Value;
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

    public class QueryFunctionsImpl
    {
        public Entity GetInformationForEntity(string domainIdentifier, string entityTypeIdentifier, string identifier)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                lock (EntityStore.Lock)
                {
                    // The copy carries no Active flag or links, and inactive entities are returned
                    // too. The lock is released before the trace in finally runs.
                    return EntityStore.Copy(EntityStore.Find(domainIdentifier, entityTypeIdentifier, identifier).Entity);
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
