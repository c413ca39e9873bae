/*
 * Publishes local entity changes to remote subscribers in the background. The static constructor
 * reads the NotificationIndicator setting once, and Notify does nothing unless it is true. Notify
 * also does nothing for a null entity. For "update" it first re-reads the stored entity. It then
 * attaches the current service configuration and queues NotifyWorker on the thread pool.
 * NotifyWorker wraps the payload in a SOAP 1.2 WS-Addressing message and sends it through
 * NotificationManagerService, swallowing any error.
 */
using MinoTia.WSEventing;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Minotia.Configuration;
using MinoTia.HL7.ITS.Extension.EIS;
using MinoTia.Tracing;
using System.Reflection;

namespace MinoTia.EIS
{
    public class Notification
    {
        /// <summary>
        /// Stays false unless the setting parses as a bool, so "True" turns notifications on and
        /// "yes" or a missing key leaves them off.
        /// </summary>
        private static bool notificationInd;
        /// <summary>
        /// A single query service is created once and shared by every Notify call.
        /// </summary>
        private static MinoTia.EIS.ServiceHL7Implementation.QueryFunctionsImpl service;
        static Notification()
        {
            service = new ServiceHL7Implementation.QueryFunctionsImpl();

            DateTime startTime = DateTime.UtcNow;
            if (MinoTia.Tracing.IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {

                string indicator = ConfigurationManager.ServiceAppSettings["NotificationIndicator"];
                notificationInd = false;
                if (indicator != null)
                {
                    bool resultParse = bool.TryParse(indicator, out notificationInd);
                    if (!resultParse)
                        notificationInd = false;
                }
            }
            finally
            {
                if (MinoTia.Tracing.IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
        public static void Notify(Entity entity, DateTime occuringTime, string operation, string transactionId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (MinoTia.Tracing.IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                if (!notificationInd)
                    return;
                if (entity == null)
                    return;
                if (operation == "update")
                {
                    try
                    {
                        // Replaces the caller's entity with its stored form, so subscribers
                        // receive the full record; if the lookup throws, the entity passed in is
                        // sent unchanged.
                        entity = service.GetInformationForEntity(entity.DomainIdentifier, entity.EntityTypeIdentifier, entity.Identifier);
                    }
                    catch { }
                }
                EntityNotification info = new EntityNotification(entity, operation, occuringTime, transactionId);
                // The configuration is read here on the caller's thread and carried in the
                // payload, because the worker builds its sender from it later on a pool thread.
                info.Configuration = ConfigurationManager.GetCurrentServiceConfiguration();
                // Queuing returns at once, so a slow or failing delivery never delays or fails the
                // caller.
                ThreadPool.QueueUserWorkItem(new WaitCallback(NotifyWorker), info);
            }
            finally
            {
                if (MinoTia.Tracing.IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private static void NotifyWorker(Object state)
        {
            DateTime startTime = DateTime.UtcNow;
            if (MinoTia.Tracing.IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                EntityNotification content = state as EntityNotification;
                try
                {

                    NotificationManagerService notify = new NotificationManagerService(content.Configuration);
                    Message message = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "http://entity.notify.changes", content);
                    // Any failure while building or sending is swallowed, so each notification is
                    // attempted once with no retry.
                    notify.FireSubscription(message);
                }
                catch
                {
                }
            }
            finally
            {
                if (MinoTia.Tracing.IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
    }
}
