// Stand-in for MinoTia.HL7.ITS.Extension.EIS, the maker's data contracts of the EIS: an entity with its
// traits, and the notification of a change that EIS nodes send one another.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.Serialization;

namespace MinoTia.HL7.ITS.Extension.EIS
{
    [DataContract]
    public class Entity
    {
        [DataMember] public string DomainIdentifier { get; set; }
        [DataMember] public string EntityTypeIdentifier { get; set; }
        [DataMember] public string Identifier { get; set; }
        [DataMember] public List<IdentifierValuePair> TraitList { get; set; }
    }

    [DataContract]
    public class IdentifierValuePair
    {
        [DataMember] public string TraitIdentifier { get; set; }
        [DataMember] public string Value { get; set; }
    }

    [DataContract]
    public class EntityNotification
    {
        [DataMember] public Entity entity;
        [DataMember] public string operation;
        [DataMember] public DateTime occuringTime;
        [DataMember] public string transactionId;

        // the sending service's settings, for its event source; not sent
        public NameValueCollection Configuration;

        public EntityNotification(Entity entity, string operation, DateTime occuringTime, string transactionId)
        {
            this.entity = entity;
            this.operation = operation;
            this.occuringTime = occuringTime;
            this.transactionId = transactionId;
        }
    }
}
