/*
 * Replays entity changes announced by another service against the local store. The static
 * constructor creates three shared managers and makes sure DTOCache is loaded. It also reads the
 * ReceiveIndicator setting. Notification reads the message body and, only when receiving is
 * enabled, queues ReceiveWorker on the thread pool. ReceiveWorker first drops traits not assigned
 * to the entity's type. It then applies the operation locally and re-publishes it through
 * Notification.Notify, so local subscribers hear of it too. Create falls back to update when the
 * identifier already exists, and update falls back to create when the entity is missing. Any other
 * failure ends the worker silently.
 */
using MinoTia.EIS;
using MinoTia.EIS.Cache;
using MinoTia.EIS.FaultContracts;
using MinoTia.EIS.ServiceGenericImplementation;
using MinoTia.EIS.ServiceHL7Implementation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Transactions;
using Minotia.Configuration;
using MinoTia.HL7.ITS.Extension.EIS;
using MinoTia.Tracing;
using System.Reflection;

namespace MinoTia.EIS
{
    public class Receive : INotification
    {
        /// <summary>
        /// Stays false unless the setting parses as a bool, so a missing or unreadable value
        /// disables receiving.
        /// </summary>
        private static bool receiveIndicator;
        /// <summary>
        /// These managers are created once and shared by every worker thread.
        /// </summary>
        private static ServiceHL7Implementation.EntityManagementImpl managerHL7;
        private static ServiceGenericImplementation.EntityManagementImpl managerGeneric;
        private static ServiceGenericImplementation.AdministrationImpl managerAdm;

        static Receive()
        {
            receiveIndicator = false;
            managerHL7 = new ServiceHL7Implementation.EntityManagementImpl();
            managerGeneric = new ServiceGenericImplementation.EntityManagementImpl();
            managerAdm = new ServiceGenericImplementation.AdministrationImpl();
            DateTime startTime = DateTime.UtcNow;
            if (MinoTia.Tracing.IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // Loaded here because RemoveUnknownTraits queries the cache's trait assignment
                // table on every received message.
                if (!DTOCache.IsLoaded)
                    DTOCache.LoadCache();
                string indicator = ConfigurationManager.ServiceAppSettings["ReceiveIndicator"];
                if (indicator != null)
                {
                    bool resultParse = bool.TryParse(indicator, out receiveIndicator);
                    if (!resultParse)
                        receiveIndicator = false;
                }
            }
            finally
            {
                if (MinoTia.Tracing.IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
        public void Notification(Message message)
        {
            DateTime startTime = DateTime.UtcNow;
            if (MinoTia.Tracing.IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // The body is read before the flag is checked, so a malformed body is swallowed by
                // the catch below whether or not receiving is on.
                EntityNotification notificationInfo = message.GetBody<EntityNotification>();
                if (receiveIndicator)
                {
                    // The sender's call returns without waiting for the local writes.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ReceiveWorker), notificationInfo);
                }
            }
            catch
            {
                //隐藏异常 不影响客户端
            }
            finally
            {
                if (MinoTia.Tracing.IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        internal void ReceiveWorker(object notified)
        {
            DateTime startTime = DateTime.UtcNow;
            if (MinoTia.Tracing.IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                EntityNotification notificationInfo = notified as EntityNotification;
                //去除不存在的特性
                notificationInfo.entity = RemoveUnknownTraits(notificationInfo.entity);

                // Matched exactly. Any value other than the five cases falls through, and nothing
                // is written or re-published.
                string operation = notificationInfo.operation;
                switch (operation)
                {
                    //原子服务模式
                    //call localservice core
                    case "create":
                        try
                        {
                            // The skeleton carries only the three identifiers and an empty trait
                            // list, so CreateEntity just establishes the entity and
                            // UpdateTraitValues then applies the received traits.
                            Entity entityStart = new Entity();
                            entityStart.DomainIdentifier = notificationInfo.entity.DomainIdentifier;
                            entityStart.EntityTypeIdentifier = notificationInfo.entity.EntityTypeIdentifier;
                            entityStart.Identifier = notificationInfo.entity.Identifier;
                            entityStart.TraitList = new List<IdentifierValuePair>();
                            // CreateEntity gets a time one day before the event: an occuringTime
                            // of noon on the 5th passes noon on the 4th. UpdateTraitValues gets
                            // the event time itself.
                            DateTime queryDateTime = notificationInfo.occuringTime.AddDays(-1);
                            TransactionOptions op = new TransactionOptions();
                            op.IsolationLevel = IsolationLevel.ReadCommitted;
                            // Both writes share one ReadCommitted scope. If either throws,
                            // Complete is never reached and disposing the scope rolls both back.
                            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, op))
                            {
                                //guarantee entity exists
                                managerHL7.CreateEntity(entityStart, queryDateTime, null);
                                //update the entity informaiton
                                managerHL7.UpdateTraitValues(notificationInfo.entity, notificationInfo.occuringTime, notificationInfo.transactionId);
                                scope.Complete();
                            }
                            //自动关联
                            AutomaticLink.Link(notificationInfo.entity);
                            // Runs only after the commit and the automatic linking succeed; if
                            // linking throws, the general catch returns without re-publishing.
                            MinoTia.EIS.Notification.Notify(notificationInfo.entity, notificationInfo.occuringTime, operation, notificationInfo.transactionId);

                        }
                        catch (FaultException<IdentifierMustBeUnique>)
                        {
                            // The entity already exists locally, so the event is applied as an
                            // update without a transaction scope and re-published as "update";
                            // automatic linking is skipped on this path.
                            try
                            {
                                managerHL7.UpdateTraitValues(notificationInfo.entity, notificationInfo.occuringTime, notificationInfo.transactionId);
                                MinoTia.EIS.Notification.Notify(notificationInfo.entity, notificationInfo.occuringTime, "update", notificationInfo.transactionId);
                            }
                            catch { return; }
                        }
                        catch
                        {
                            // Any other failure abandons the event without re-publishing.
                            return;
                        }
                        break;

                    case "update":
                        try
                        {

                            managerHL7.UpdateTraitValues(notificationInfo.entity, notificationInfo.occuringTime, notificationInfo.transactionId);
                            MinoTia.EIS.Notification.Notify(notificationInfo.entity, notificationInfo.occuringTime, operation, notificationInfo.transactionId);

                        }
                        catch (FaultException<EntityIdentifierDoesNotExist>)
                        {
                            // The entity is missing locally, so it is created and then updated, as
                            // in the create case, and re-published as "create".
                            try
                            {
                                Entity entityStart = new Entity();
                                entityStart.DomainIdentifier = notificationInfo.entity.DomainIdentifier;
                                entityStart.EntityTypeIdentifier = notificationInfo.entity.EntityTypeIdentifier;
                                entityStart.Identifier = notificationInfo.entity.Identifier;
                                entityStart.TraitList = new List<IdentifierValuePair>();
                                DateTime queryDateTime = notificationInfo.occuringTime.AddDays(-1);
                                TransactionOptions op = new TransactionOptions();
                                // A scope that joins an ambient transaction must use the same
                                // isolation level, so the ambient level is reused; with no ambient
                                // transaction ReadCommitted is used as in the create case.
                                if (Transaction.Current != null && Transaction.Current.IsolationLevel != IsolationLevel.ReadCommitted)
                                {
                                    op.IsolationLevel = Transaction.Current.IsolationLevel;
                                }
                                else
                                {
                                    op.IsolationLevel = IsolationLevel.ReadCommitted;
                                }
                                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, op))
                                {
                                    //guarantee entity exists
                                    managerHL7.CreateEntity(entityStart, queryDateTime, null);
                                    //update the entity informaiton
                                    managerHL7.UpdateTraitValues(notificationInfo.entity, notificationInfo.occuringTime, notificationInfo.transactionId);
                                    scope.Complete();
                                }
                                //自动关联
                                AutomaticLink.Link(notificationInfo.entity);
                                MinoTia.EIS.Notification.Notify(notificationInfo.entity, notificationInfo.occuringTime, "create", notificationInfo.transactionId);
                            }
                            catch
                            {
                                return;
                            }
                        }
                        catch { return; }
                        break;

                    case "inactivate":
                        try
                        {
                            // Only the three identifiers and the time reach the manager. The
                            // received entity is still passed on to Notify, which re-reads only
                            // for "update".
                            managerGeneric.InactivateEntity(notificationInfo.entity.DomainIdentifier, notificationInfo.entity.EntityTypeIdentifier, notificationInfo.entity.Identifier, notificationInfo.occuringTime, notificationInfo.transactionId);
                            MinoTia.EIS.Notification.Notify(notificationInfo.entity, notificationInfo.occuringTime, "inactivate", notificationInfo.transactionId);
                        }
                        catch { return; }
                        break;

                    case "activate":
                        try
                        {
                            // Mirrors inactivate through the same manager, and re-publishes only
                            // if the activation succeeds.
                            managerGeneric.ActivateEntity(notificationInfo.entity.DomainIdentifier, notificationInfo.entity.EntityTypeIdentifier, notificationInfo.entity.Identifier, notificationInfo.occuringTime, notificationInfo.transactionId);
                            MinoTia.EIS.Notification.Notify(notificationInfo.entity, notificationInfo.occuringTime, "activate", notificationInfo.transactionId);
                        }
                        catch { return; }
                        break;

                    case "delete":
                        try
                        {
                            // Purges by identifiers through the administration manager, and
                            // subscribers then receive the entity as it arrived.
                            managerAdm.PurgeEntity(notificationInfo.entity.DomainIdentifier, notificationInfo.entity.EntityTypeIdentifier, notificationInfo.entity.Identifier);
                            MinoTia.EIS.Notification.Notify(notificationInfo.entity, notificationInfo.occuringTime, "delete", notificationInfo.transactionId);
                        }
                        catch { return; }
                        break;
                }
            }
            finally
            {
                if (MinoTia.Tracing.IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
        /// <summary>
        /// Works on the list in place and returns the same entity. A null trait list is left as it
        /// is.
        /// </summary>
        private Entity RemoveUnknownTraits(Entity entity)
        {
            DateTime startTime = DateTime.UtcNow;
            if (MinoTia.Tracing.IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                //判断特性是否合法
                if (entity.TraitList != null)
                {
                    for (int i = 0; i < entity.TraitList.Count; i++)
                    {
                        IdentifierValuePair trait = entity.TraitList[i];
                        // A trait is kept only if the table has a row for both the entity type and
                        // the trait. For example, traits [A, B] on type P with only (P, A)
                        // assigned leave [A].
                        if (DTOCache.TraitAssignmentDS.TRAIT_ASSIGNMENT.Select("ENTITY_TYPE_IDENTIFIER = '" + EscapeFilterValue(entity.EntityTypeIdentifier) + "' AND TRAIT_IDENTIFIER ='" + EscapeFilterValue(trait.TraitIdentifier) + "'").Length == 0)
                        {
                            entity.TraitList.Remove(trait);
                            // Stepping back re-checks the element that moved into this slot.
                            // Removing index 1 of [A, B, C] shifts C to index 1, which would
                            // otherwise be skipped.
                            i--;
                        }
                    }
                }
                return entity;
            }
            finally
            {
                if (MinoTia.Tracing.IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Doubles single quotes so a value stays inside its quoted literal in the filter
        /// expression: a'b becomes a''b. Null is returned as null, which concatenates as an empty
        /// string.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
