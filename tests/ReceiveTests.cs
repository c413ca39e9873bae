/*
 * Drives Receive with change notifications and checks both the local store and what a subscriber
 * is told. The static constructor serves the subscriber address over HTTP and queues each
 * notification it gets, and Told polls that queue for up to 20 seconds. The store and the queue
 * are static and never cleared, so each test uses its own identifiers and looks notifications up
 * by identifier and operation. The last test runs the host as a separate process and posts a raw
 * SOAP message to it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using MinoTia.EIS.FaultContracts;
using MinoTia.HL7.ITS.Extension.EIS;
using Xunit;

namespace MinoTia.EIS.Tests
{
    public class ReceiveTests
    {
        /// <summary>
        /// Concurrent because the listener thread adds items while test threads read them.
        /// </summary>
        private static readonly ConcurrentQueue<EntityNotification> told = new ConcurrentQueue<EntityNotification>();

        // The subscriber that App.config names: keeps each notification that it is sent.
        static ReceiveTests()
        {
            HttpListener subscriber = new HttpListener();
            subscriber.Prefixes.Add("http://127.0.0.1:8091/subscriber/");
            subscriber.Start();
            // A background thread, so the endless loop does not keep the test process alive.
            // GetContext blocks until a request arrives.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = subscriber.GetContext();
                    // Read as SOAP 1.2 with WS-Addressing 1.0, the version that Build uses.
                    Message message = Message.CreateMessage(XmlReader.Create(context.Request.InputStream), int.MaxValue, MessageVersion.Soap12WSAddressing10);
                    told.Enqueue(message.GetBody<EntityNotification>());
                    // An empty 202 reply ends the sender's request.
                    context.Response.StatusCode = 202;
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        private static Entity Patient(string domain, string identifier, params string[] traits)
        {
            Entity entity = new Entity { DomainIdentifier = domain, EntityTypeIdentifier = "Patient", Identifier = identifier };
            // Traits come as identifier, value pairs: ("Name","Cai","Gender","M") gives Name=Cai
            // and Gender=M. Integer division drops an odd last argument, and no traits gives an
            // empty list.
            entity.TraitList = Enumerable.Range(0, traits.Length / 2).Select(i => new IdentifierValuePair { TraitIdentifier = traits[2 * i], Value = traits[2 * i + 1] }).ToList();
            return entity;
        }

        private static void Hold(Entity entity)
        {
            // Puts the entity straight into the store, with no notification and no linking. A
            // second Hold of the same key throws.
            new ServiceHL7Implementation.EntityManagementImpl().CreateEntity(entity, DateTime.UtcNow, null);
        }

        // A message as Notification.cs builds it
        private static Message Build(string operation, Entity entity)
        {
            return Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "http://entity.notify.changes", new EntityNotification(entity, operation, DateTime.UtcNow, "t"));
        }

        private static void Send(string operation, Entity entity)
        {
            // Calls the service in process, without HTTP.
            new Receive().Notification(Build(operation, entity));
        }

        private static EntityNotification Told(string identifier, string operation)
        {
            EntityNotification found = null;
            // The lambda stores the match in found. On timeout the assertion fails with the
            // operation and identifier.
            Assert.True(SpinWait.SpinUntil(() => (found = told.FirstOrDefault(n => n.entity.Identifier == identifier && n.operation == operation)) != null, TimeSpan.FromSeconds(20)), operation + " " + identifier);
            return found;
        }

        private static string[] Traits(Entity entity)
        {
            // Keeps list order, so assertions check the order of traits too.
            return entity.TraitList.Select(t => t.TraitIdentifier + "=" + t.Value).ToArray();
        }

        private static StoredEntity Held(string identifier)
        {
            // Looks only in HospitalA and throws the does-not-exist fault when the entity is
            // absent.
            lock (EntityStore.Lock)
                return EntityStore.Find("HospitalA", "Patient", identifier);
        }

        [Fact]
        public void CreateStoresKnownTraitsLinksAndTellsCreate()
        {
            Hold(Patient("HospitalB", "c1-b", "Name", "Cai", "Gender", "M"));
            Send("create", Patient("HospitalA", "c1", "Name", "Cai", "ShoeSize", "44"));
            // ShoeSize is expected to be dropped from both the notification and the store. c1 is
            // expected to be linked to c1-b, which agrees on Name.
            Assert.Equal(new[] { "Name=Cai" }, Traits(Told("c1", "create").entity));
            Assert.Equal(new[] { "Name=Cai" }, Traits(Held("c1").Entity));
            Assert.Equal("c1-b", Held("c1").Links.Single().Entity.Identifier);
        }

        [Fact]
        public void CreateOfHeldEntityUpdatesItAndTellsUpdate()
        {
            Hold(Patient("HospitalA", "c2", "Name", "Dee", "Gender", "F"));
            Send("create", Patient("HospitalA", "c2", "Name", "Dora"));
            // A create for a held entity is expected to merge like an update: Name changes, Gender
            // stays, and subscribers are told update.
            Assert.Equal(new[] { "Name=Dora", "Gender=F" }, Traits(Told("c2", "update").entity));
        }

        [Fact]
        public void UpdateSetsTraitsAndTellsTheEntityAsHeld()
        {
            Hold(Patient("HospitalA", "u1", "Name", "Eli", "Gender", "M"));
            Send("update", Patient("HospitalA", "u1", "BirthDate", "1990-01-02", "Gender", "F"));
            // The told entity is the merged one: Gender is replaced in place and BirthDate is
            // appended.
            Assert.Equal(new[] { "Name=Eli", "Gender=F", "BirthDate=1990-01-02" }, Traits(Told("u1", "update").entity));
        }

        [Fact]
        public void UpdateOfMissingEntityCreatesLinksAndTellsCreate()
        {
            Hold(Patient("HospitalB", "u2-b", "Name", "Fay"));
            Send("update", Patient("HospitalA", "u2", "Name", "Fay"));
            // An update for an entity that is not held is expected to create it, link it and tell
            // create.
            Assert.Equal(new[] { "Name=Fay" }, Traits(Told("u2", "create").entity));
            Assert.Equal("u2-b", Held("u2").Links.Single().Entity.Identifier);
        }

        [Fact]
        public void InactivateAndActivateSetTheStateAndTell()
        {
            Hold(Patient("HospitalA", "s1"));
            Send("inactivate", Patient("HospitalA", "s1"));
            // Each notification is awaited before the flag is read.
            Told("s1", "inactivate");
            Assert.False(Held("s1").Active);
            Send("activate", Patient("HospitalA", "s1"));
            Told("s1", "activate");
            Assert.True(Held("s1").Active);
        }

        [Fact]
        public void DeletePurgesAndTells()
        {
            Hold(Patient("HospitalA", "d1"));
            Send("delete", Patient("HospitalA", "d1"));
            Told("d1", "delete");
            Assert.Throws<FaultException<EntityIdentifierDoesNotExist>>(() => Held("d1"));
        }

        [Fact]
        public void NotifyOfUpdateSendsTheEntityAsHeldOrAsGivenWhenNotHeld()
        {
            Hold(Patient("HospitalA", "n1", "Name", "Hal", "Gender", "M"));
            Notification.Notify(Patient("HospitalA", "n1", "Name", "Hal"), DateTime.UtcNow, "update", "t");
            Notification.Notify(Patient("HospitalA", "n2", "Name", "Ida"), DateTime.UtcNow, "update", "t");
            // For held n1 the stored traits go out, Gender=M included. n2 is not held, so its
            // given traits go out.
            Assert.Equal(new[] { "Name=Hal", "Gender=M" }, Traits(Told("n1", "update").entity));
            Assert.Equal(new[] { "Name=Ida" }, Traits(Told("n2", "update").entity));
        }

        [Fact]
        public void LinkJoinsOnlyTheSameTypeInOtherDomainsAgreeingOnEveryTrait()
        {
            Hold(Patient("HospitalA", "l1", "Name", "Jo", "Gender", "F"));
            Hold(Patient("HospitalB", "l1-b", "Name", "Jo", "Gender", "F", "BirthDate", "2000-01-01"));
            Hold(Patient("HospitalA", "l1-a", "Name", "Jo", "Gender", "F"));
            Hold(Patient("HospitalC", "l1-c", "Name", "Jo", "Gender", "M"));
            Entity doctor = Patient("HospitalD", "l1-d", "Name", "Jo", "Gender", "F");
            doctor.EntityTypeIdentifier = "Doctor";
            Hold(doctor);
            Hold(Patient("HospitalA", "l2"));
            // Only l1-b qualifies: l1-a shares the domain, l1-c differs on Gender, and l1-d is a
            // Doctor. l1-b's extra BirthDate does not matter. l2 has no traits, so Link returns
            // before matching.
            AutomaticLink.Link(Patient("HospitalA", "l1", "Name", "Jo", "Gender", "F"));
            AutomaticLink.Link(Patient("HospitalA", "l2"));
            Assert.Equal(new[] { "l1-b" }, Held("l1").Links.Select(l => l.Entity.Identifier));
            Assert.Empty(Held("l2").Links);
        }

        [Fact]
        public void HostAppliesAPostedCreateAndPassesItOn()
        {
            Process host = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EISNotifications.Host.exe")) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            try
            {
                // The host's first line ends with the first endpoint's address, which is taken as
                // the last space-separated word.
                string address = host.StandardOutput.ReadLine().Split(' ').Last();
                StringWriter body = new StringWriter();
                using (XmlWriter writer = XmlWriter.Create(body))
                    Build("create", Patient("HospitalA", "h1", "Name", "Kim", "ShoeSize", "40")).WriteMessage(writer);
                WebClient client = new WebClient();
                // The SOAP 1.2 media type, matching the message version that Build uses.
                client.Headers[HttpRequestHeader.ContentType] = "application/soap+xml; charset=utf-8";
                client.UploadString(address, body.ToString());
                Assert.Equal(new[] { "Name=Kim" }, Traits(Told("h1", "create").entity));
                // Enter makes the host close. If it has not exited within 20 seconds, the finally
                // block kills it.
                host.StandardInput.WriteLine();
                Assert.True(host.WaitForExit(20000));
            }
            finally
            {
                if (!host.HasExited)
                    host.Kill();
            }
        }
    }
}
