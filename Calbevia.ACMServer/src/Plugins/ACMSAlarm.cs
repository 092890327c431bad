using System;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Serializable VMS alarm raised for an access control event, with its state and last update.
    /// </summary>
    [DataContract]
    public class ACMSAlarm
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string ExternalEventId { get; set; }

        [DataMember]
        public string ExternalEventTypeId { get; set; }

        [DataMember]
        public string ExternalSourceId { get; set; }

        [DataMember]
        public int StateId { get; set; }

        [DataMember]
        public string StateName { get; set; }

        [DataMember]
        public ACMSAlarmUpdate Update { get; set; }
    }

    /// <summary>
    /// Serializable update of an alarm: who set which state when, with a comment.
    /// </summary>
    [DataContract]
    public class ACMSAlarmUpdate
    {
        [DataMember]
        public string Comment { get; set; }

        [DataMember]
        public string Operator { get; set; }

        [DataMember]
        public int StateId { get; set; }

        [DataMember]
        public string StateName { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }
    }
}
