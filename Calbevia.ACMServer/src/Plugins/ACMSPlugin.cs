using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using VideoOS.Platform.AccessControl.Plugin;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Serializable reference to a plugin of an ACM Server, by id (what the settings file lists).
    /// </summary>
    [DataContract]
    public class ACMSPluginBase
    {
        [DataMember]
        public Guid Id { get; set; }
    }

    /// <summary>
    /// Serializable description of a plugin: its name, version, categories and the property
    /// definitions its systems are configured with.
    /// </summary>
    [DataContract]
    public class ACMSPlugin : ACMSPluginBase
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public IEnumerable<ACMSCategoryInfo> Categories { get; set; }

        [DataMember]
        public IEnumerable<ACMSPropertyDefinition> PropertyDefinitions { get; set; }
    }

    /// <summary>
    /// The ids of the plugin definitions of an ACM Server.
    /// </summary>
    public class ACMSPluginDefinition
    {
        /// <summary>
        /// A name-based Guid (SHA-1, version 5 layout): the same three strings always give the same
        /// Guid, and the strings are compared as given, case included.
        /// </summary>
        public static Guid ComputeUniqueId(string kind, string name, string qualifier)
        {
            using (var sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\0", kind, name, qualifier)));
                byte[] bytes = new byte[16];
                Array.Copy(hash, bytes, bytes.Length);
                // Guid keeps its third group little-endian, so the version nibble is the high
                // nibble of byte 7; the variant bits are the top of byte 8.
                bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
                bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
                return new Guid(bytes);
            }
        }
    }

    /// <summary>
    /// Serializable category that types refer to by id; ACType says which kind of type it groups.
    /// </summary>
    [DataContract]
    public class ACMSCategoryInfo
    {
        /// <summary>
        /// Numbered as ACCategoryInfo.ACTypes: the conversion maps by value.
        /// </summary>
        public enum ACMSTypes
        {
            CommandType = 0,
            EventType = 1,
            StateType = 2
        }

        public ACMSCategoryInfo() { }

        public ACMSCategoryInfo(string id, string name, ACMSTypes acType)
        {
            Id = id;
            Name = name;
            ACType = acType;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ACMSTypes ACType { get; set; }
    }

    /// <summary>
    /// Serializable description of a property that a system is configured with.
    /// </summary>
    [DataContract]
    public class ACMSPropertyDefinition
    {
        public ACMSPropertyDefinition() { }

        public ACMSPropertyDefinition(string key, string displayName, string defaultValue, ACPropertyImportance importance, bool requireReconnect,
            string toolTip, ACPropertyValueType valueType, IEnumerable<ACMSProperty> valueTypeProperties)
        {
            Key = key;
            DisplayName = displayName;
            DefaultValue = defaultValue;
            Importance = importance;
            RequireReconnect = requireReconnect;
            ToolTip = toolTip;
            ValueType = valueType;
            ValueTypeProperties = valueTypeProperties;
        }

        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string DefaultValue { get; set; }

        [DataMember]
        public ACPropertyImportance Importance { get; set; }

        [DataMember]
        public bool RequireReconnect { get; set; }

        [DataMember]
        public string ToolTip { get; set; }

        [DataMember]
        public ACPropertyValueType ValueType { get; set; }

        [DataMember]
        public IEnumerable<ACMSProperty> ValueTypeProperties { get; set; }
    }

    /// <summary>
    /// Serializable command the operator can start outside the VMS, listed by label in order.
    /// </summary>
    [DataContract]
    public class ACMSExternalCommand
    {
        public ACMSExternalCommand() { }

        public ACMSExternalCommand(string label, string command, ACExternalCommandType type, int order)
        {
            Label = label;
            Command = command;
            Type = type;
            Order = order;
        }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string Command { get; set; }

        [DataMember]
        public ACExternalCommandType Type { get; set; }

        [DataMember]
        public int Order { get; set; }
    }
}
