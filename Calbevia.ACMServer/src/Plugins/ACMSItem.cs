/*
 * Serializable base for items that carry an identifier, a display name and a sequence of
 * ACMSProperty values; all three are data members, and the parameterized constructor assigns them
 * directly.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    [DataContract]
    public abstract class ACMSItem
    {
        public ACMSItem() { }

        public ACMSItem(string id, string name, IEnumerable<ACMSProperty> properties)
        {
            Id = id;
            Name = name;
            Properties = properties;
        }
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public IEnumerable<ACMSProperty> Properties { get; set; }
    }
}
