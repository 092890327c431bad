// Stand-in for the VMS SDK (VideoOS.Platform.dll): a plain replacement written from the MIP plugin's calls only.

using System.Collections.Generic;
using VideoOS.Platform.AccessControl.Plugin;

namespace VideoOS.Platform.AccessControl.Elements
{
    #region Base elements

    /// <summary>
    /// Anything an access control configuration holds: an id, a name, an icon key and properties.
    /// Elements compare by reference; collections are kept as given.
    /// </summary>
    public abstract class ACElement
    {
        protected ACElement(string id, string name, string iconKey, IEnumerable<ACProperty> properties)
        {
            Id = id;
            Name = name;
            IconKey = iconKey;
            Properties = properties;
        }

        public string Id { get; }

        public string Name { get; }

        public string IconKey { get; }

        public IEnumerable<ACProperty> Properties { get; }
    }

    /// <summary>
    /// An element that is an instance of a type.
    /// </summary>
    public abstract class ACInstance : ACElement
    {
        protected ACInstance(string id, string name, string iconKey, IEnumerable<ACProperty> properties, string instanceTypeId)
            : base(id, name, iconKey, properties)
        {
            InstanceTypeId = instanceTypeId;
        }

        public string InstanceTypeId { get; }
    }

    /// <summary>
    /// An instance that commands can be run on and that has states.
    /// </summary>
    public abstract class ACOperationableInstance : ACInstance
    {
        protected ACOperationableInstance(string id, string name, string iconKey, IEnumerable<ACProperty> properties, string instanceTypeId, IEnumerable<string> unsupportedCommandTypeIds)
            : base(id, name, iconKey, properties, instanceTypeId)
        {
            UnsupportedCommandTypeIds = unsupportedCommandTypeIds;
        }

        public IEnumerable<string> UnsupportedCommandTypeIds { get; }
    }

    /// <summary>
    /// A type element; Categories holds category ids.
    /// </summary>
    public abstract class ACType : ACElement
    {
        protected ACType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories)
            : base(id, name, iconKey, properties)
        {
            Categories = categories;
        }

        public IEnumerable<string> Categories { get; }
    }

    /// <summary>
    /// The type of an operationable instance: the state, command and event types it has.
    /// </summary>
    public abstract class ACOperationableType : ACType
    {
        protected ACOperationableType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories,
            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties, categories)
        {
            StateTypeIds = stateTypeIds;
            CommandTypeIds = commandTypeIds;
            EventTypeIds = eventTypeIds;
        }

        public IEnumerable<string> StateTypeIds { get; }

        public IEnumerable<string> CommandTypeIds { get; }

        public IEnumerable<string> EventTypeIds { get; }
    }

    #endregion

    #region Instances

    /// <summary>
    /// The access control server itself.
    /// </summary>
    public class ACServer : ACOperationableInstance
    {
        public ACServer(string id, string name, string iconKey, IEnumerable<ACProperty> properties, string instanceTypeId, IEnumerable<string> unsupportedCommandTypeIds)
            : base(id, name, iconKey, properties, instanceTypeId, unsupportedCommandTypeIds)
        {
        }
    }

    /// <summary>
    /// A unit (door, reader, input...) below the server or another unit.
    /// </summary>
    public class ACUnit : ACOperationableInstance
    {
        public ACUnit(string id, string name, string iconKey, IEnumerable<ACProperty> properties, string instanceTypeId, string parentUnitId, IEnumerable<string> unsupportedCommandTypeIds)
            : base(id, name, iconKey, properties, instanceTypeId, unsupportedCommandTypeIds)
        {
            ParentUnitId = parentUnitId;
        }

        public string ParentUnitId { get; }
    }

    #endregion

    #region Types

    public class ACCommandType : ACType
    {
        public ACCommandType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories, int order)
            : base(id, name, iconKey, properties, categories)
        {
            Order = order;
        }

        public int Order { get; }
    }

    public class ACEventType : ACType
    {
        public ACEventType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories)
            : base(id, name, iconKey, properties, categories)
        {
        }

        /// <summary>
        /// Event types start enabled.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
    }

    public class ACStateType : ACType
    {
        public ACStateType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories)
            : base(id, name, iconKey, properties, categories)
        {
        }
    }

    public class ACUnitType : ACOperationableType
    {
        public ACUnitType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories,
            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties, categories, stateTypeIds, commandTypeIds, eventTypeIds)
        {
        }
    }

    public class ACServerType : ACOperationableType
    {
        public ACServerType(string id, string name, string iconKey, IEnumerable<ACProperty> properties, IEnumerable<string> categories,
            IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
            : base(id, name, iconKey, properties, categories, stateTypeIds, commandTypeIds, eventTypeIds)
        {
        }
    }

    #endregion
}
