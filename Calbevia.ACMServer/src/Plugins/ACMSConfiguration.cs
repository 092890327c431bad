using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Serializable configuration of one access control system: the server type, the server and
    /// the lists of command, state, event and unit types and of units. The lists are never null.
    /// </summary>
    [DataContract]
    public class ACMSConfiguration
    {
        private IEnumerable<ACMSCommandType> m_commandTypes = Enumerable.Empty<ACMSCommandType>();
        private IEnumerable<ACMSStateType> m_stateTypes = Enumerable.Empty<ACMSStateType>();
        private IEnumerable<ACMSEventType> m_eventTypes = Enumerable.Empty<ACMSEventType>();
        private IEnumerable<ACMSUnitType> m_unitTypes = Enumerable.Empty<ACMSUnitType>();
        private IEnumerable<ACMSUnit> m_units = Enumerable.Empty<ACMSUnit>();

        /// <summary>
        /// An empty configuration stamped now.
        /// </summary>
        public ACMSConfiguration()
            : this(DateTime.UtcNow, null)
        {
        }

        /// <summary>
        /// Sorts the elements by kind; the first server type and the first server are taken.
        /// RequestStart is set to now, and the server that fetched the configuration sets it to the
        /// start of its fetch.
        /// </summary>
        public ACMSConfiguration(DateTime timestamp, IEnumerable<ACMSElement> elements)
        {
            var lstElements = elements?.ToList() ?? new List<ACMSElement>();

            Timestamp = timestamp;
            RequestStart = DateTime.UtcNow;
            ServerType = lstElements.OfType<ACMSServerType>().FirstOrDefault();
            Server = lstElements.OfType<ACMSServer>().FirstOrDefault();
            CommandTypes = lstElements.OfType<ACMSCommandType>().ToList();
            StateTypes = lstElements.OfType<ACMSStateType>().ToList();
            EventTypes = lstElements.OfType<ACMSEventType>().ToList();
            UnitTypes = lstElements.OfType<ACMSUnitType>().ToList();
            Units = lstElements.OfType<ACMSUnit>().ToList();
        }

        /// <summary>
        /// UTC time of the snapshot.
        /// </summary>
        [DataMember]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// UTC time at which the fetch of this configuration started.
        /// </summary>
        [DataMember]
        public DateTime RequestStart { get; set; }

        [DataMember]
        public ACMSServerType ServerType { get; set; }

        [DataMember]
        public ACMSServer Server { get; set; }

        [DataMember]
        public IEnumerable<ACMSCommandType> CommandTypes
        {
            get { return m_commandTypes; }
            set { m_commandTypes = value ?? Enumerable.Empty<ACMSCommandType>(); }
        }

        [DataMember]
        public IEnumerable<ACMSStateType> StateTypes
        {
            get { return m_stateTypes; }
            set { m_stateTypes = value ?? Enumerable.Empty<ACMSStateType>(); }
        }

        [DataMember]
        public IEnumerable<ACMSEventType> EventTypes
        {
            get { return m_eventTypes; }
            set { m_eventTypes = value ?? Enumerable.Empty<ACMSEventType>(); }
        }

        [DataMember]
        public IEnumerable<ACMSUnitType> UnitTypes
        {
            get { return m_unitTypes; }
            set { m_unitTypes = value ?? Enumerable.Empty<ACMSUnitType>(); }
        }

        [DataMember]
        public IEnumerable<ACMSUnit> Units
        {
            get { return m_units; }
            set { m_units = value ?? Enumerable.Empty<ACMSUnit>(); }
        }
    }
}
