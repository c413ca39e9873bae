/*
 * Sets an entity's active state and purges entities, naming them by domain, type and identifier.
 * Each call works under the store lock. An unknown entity throws the does-not-exist fault and
 * leaves the store unchanged.
 */
using System;
using System.Reflection;
using MinoTia.Tracing;

namespace MinoTia.EIS.ServiceGenericImplementation
{
    public class EntityManagementImpl
    {
        public void InactivateEntity(string domainIdentifier, string entityTypeIdentifier, string identifier, DateTime occuringTime, string transactionId)
        {
            // Exit is traced in finally, so it is written with the elapsed time even when the call
            // throws.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                SetActive(domainIdentifier, entityTypeIdentifier, identifier, false);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        public void ActivateEntity(string domainIdentifier, string entityTypeIdentifier, string identifier, DateTime occuringTime, string transactionId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                SetActive(domainIdentifier, entityTypeIdentifier, identifier, true);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private static void SetActive(string domainIdentifier, string entityTypeIdentifier, string identifier, bool active)
        {
            // The lock keeps this lookup and write from interleaving with other store changes.
            // Dictionary and List are not synchronized. Setting the current state again changes
            // nothing.
            lock (EntityStore.Lock)
            {
                EntityStore.Find(domainIdentifier, entityTypeIdentifier, identifier).Active = active;
            }
        }
    }

    public class AdministrationImpl
    {
        public void PurgeEntity(string domainIdentifier, string entityTypeIdentifier, string identifier)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                lock (EntityStore.Lock)
                {
                    // Find runs first, so an unknown entity throws before anything is removed.
                    StoredEntity stored = EntityStore.Find(domainIdentifier, entityTypeIdentifier, identifier);
                    EntityStore.Entities.Remove(EntityStore.Key(domainIdentifier, entityTypeIdentifier, identifier));
                    // Because links are added in pairs, clearing each partner's back-reference
                    // leaves no stored entity pointing at the purged one. The purged entity keeps
                    // its own list.
                    foreach (StoredEntity linked in stored.Links)
                        linked.Links.Remove(stored);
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
