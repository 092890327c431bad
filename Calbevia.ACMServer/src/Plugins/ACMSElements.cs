/*
 * Holds the serializable elements that describe an access control system's model: the types of the
 * server and of units, the command, state and event types they list, and the server and unit
 * instances. Elements link to each other only by string ids. An instance names its type through
 * InstanceTypeId, a unit names its parent through ParentUnitId, and an operationable type lists
 * the ids of its state, command and event types. ACMSConfiguration receives the elements mixed in
 * one sequence and sorts them by runtime class, so each concrete class here fills one of its slots
 * or lists.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Serializable configuration element: an item with an icon key. The common base of the
    /// server, unit and type elements that an ACMSConfiguration holds.
    /// </summary>
    [DataContract]
    public abstract class ACMSElement : ACMSItem
    {
        public ACMSElement() { }

        /// <summary>
        /// Id, name and properties go to ACMSItem; only the icon key is kept at this level.
        /// </summary>
        public ACMSElement(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties)
            : base(id, name, properties)
        {
            IconKey = iconKey;
        }

        [DataMember]
        public string IconKey { get; set; }
    }

    /// <summary>
    /// The type of an operationable instance (the server or a unit): its category ids and the
    /// state, command and event types it has.
    /// </summary>
    [DataContract]
    public abstract class ACMSOperationableType : ACMSElement
    {
        public ACMSOperationableType() { }

        public ACMSOperationableType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories,
            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties)
        {
            // The four lists keep the caller's references, with no copy and no null check, so
            // later changes to a caller's list show through here.
            Categories = categories;
            StateTypeIds = stateTypeIds;
            CommandTypeIds = commandTypeIds;
            EventTypeIds = eventTypeIds;
        }

        [DataMember]
        public IEnumerable<string> Categories { get; set; }

        /// <summary>
        /// Matched by id against ACMSStateType.Id; nothing here checks that each id exists in the
        /// configuration.
        /// </summary>
        [DataMember]
        public IEnumerable<string> StateTypeIds { get; set; }

        /// <summary>
        /// Ids of ACMSCommandType elements, unchecked in the same way.
        /// </summary>
        [DataMember]
        public IEnumerable<string> CommandTypeIds { get; set; }

        /// <summary>
        /// Ids of ACMSEventType elements, the same ids that ACMSEvent.EventTypeId carries.
        /// </summary>
        [DataMember]
        public IEnumerable<string> EventTypeIds { get; set; }
    }

    /// <summary>
    /// The type of the access control server.
    /// </summary>
    [DataContract]
    public class ACMSServerType : ACMSOperationableType
    {
        public ACMSServerType() { }

        /// <summary>
        /// Adds no members; the separate class lets ACMSConfiguration pick the server type apart
        /// from unit types with OfType.
        /// </summary>
        public ACMSServerType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories,
            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties, categories, stateTypeIds, commandTypeIds, eventTypeIds)
        {
        }
    }

    /// <summary>
    /// The type of a unit (door, reader, input...).
    /// </summary>
    [DataContract]
    public class ACMSUnitType : ACMSOperationableType
    {
        public ACMSUnitType() { }

        /// <summary>
        /// ACMSConfiguration collects every element of this class into UnitTypes, whereas it keeps
        /// only the first server type.
        /// </summary>
        public ACMSUnitType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories,
            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties, categories, stateTypeIds, commandTypeIds, eventTypeIds)
        {
        }
    }

    /// <summary>
    /// The access control server instance, of the server type named by InstanceTypeId.
    /// </summary>
    [DataContract]
    public class ACMSServer : ACMSElement
    {
        public ACMSServer() { }

        public ACMSServer(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, string instanceTypeId, IEnumerable<string> unsupportedCommandTypeIds)
            : base(id, name, iconKey, properties)
        {
            // Names an ACMSServerType by its Id. The configuration keeps only the first ACMSServer
            // in its input.
            InstanceTypeId = instanceTypeId;
            UnsupportedCommandTypeIds = unsupportedCommandTypeIds;
        }

        [DataMember]
        public string InstanceTypeId { get; set; }

        /// <summary>
        /// Command type ids held apart from the type's CommandTypeIds; the two lists are not
        /// compared with each other here.
        /// </summary>
        [DataMember]
        public IEnumerable<string> UnsupportedCommandTypeIds { get; set; }
    }

    /// <summary>
    /// A unit instance, of the unit type named by InstanceTypeId, below the server or the unit
    /// named by ParentUnitId.
    /// </summary>
    [DataContract]
    public class ACMSUnit : ACMSElement
    {
        public ACMSUnit() { }

        public ACMSUnit(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, string instanceTypeId, string parentUnitId, IEnumerable<string> unsupportedCommandTypeIds)
            : base(id, name, iconKey, properties)
        {
            // Names an ACMSUnitType by its Id.
            InstanceTypeId = instanceTypeId;
            ParentUnitId = parentUnitId;
            UnsupportedCommandTypeIds = unsupportedCommandTypeIds;
        }

        [DataMember]
        public string InstanceTypeId { get; set; }

        /// <summary>
        /// Nothing here checks that this id resolves to an element in the configuration.
        /// </summary>
        [DataMember]
        public string ParentUnitId { get; set; }

        [DataMember]
        public IEnumerable<string> UnsupportedCommandTypeIds { get; set; }
    }

    [DataContract]
    public class ACMSCommandType : ACMSElement
    {
        public ACMSCommandType() { }

        public ACMSCommandType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories, int order)
            : base(id, name, iconKey, properties)
        {
            Categories = categories;
            Order = order;
        }

        /// <summary>
        /// Unlike the operationable types, command, event and state types hold only category ids,
        /// not lists of other type ids.
        /// </summary>
        [DataMember]
        public IEnumerable<string> Categories { get; set; }

        /// <summary>
        /// Kept as given, with no range check.
        /// </summary>
        [DataMember]
        public int Order { get; set; }
    }

    [DataContract]
    public class ACMSEventType : ACMSElement
    {
        public ACMSEventType() { }

        /// <summary>
        /// The ids of event types are what ACMSEvent.EventTypeId refers to.
        /// </summary>
        public ACMSEventType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories)
            : base(id, name, iconKey, properties)
        {
            Categories = categories;
        }

        [DataMember]
        public IEnumerable<string> Categories { get; set; }

        /// <summary>
        /// Event types start enabled.
        /// </summary>
        [DataMember]
        public bool IsEnabled { get; set; } = true;
    }

    [DataContract]
    public class ACMSStateType : ACMSElement
    {
        public ACMSStateType() { }

        /// <summary>
        /// The ids of state types are what ACMSState.StateTypeIds and
        /// ACMSOperationableType.StateTypeIds refer to.
        /// </summary>
        public ACMSStateType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories)
            : base(id, name, iconKey, properties)
        {
            Categories = categories;
        }

        [DataMember]
        public IEnumerable<string> Categories { get; set; }
    }
}
