using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Serializable key/value setting of a plugin, system or element.
    /// </summary>
    [DataContract]
    public class ACMSProperty
    {
        public ACMSProperty() { }

        public ACMSProperty(string key, string value)
        {
            Key = key;
            Value = value;
        }

        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
