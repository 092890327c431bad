namespace Calbevia.DotNet.Json
{
    /// <summary>
    /// Options of the library's JSON settings serializer.
    /// </summary>
    public class JsonSerializerSettings
    {
        /// <summary>
        /// When true, members marked [JsonEncrypt] are written encrypted and read back decrypted.
        /// A file must be read with the same value it was written with.
        /// </summary>
        public bool UseEncryptionAttribute { get; set; }

        /// <summary>
        /// When true, the [Description] text of each member is written as a JSON comment before
        /// it. Comments are always skipped on read.
        /// </summary>
        public bool SerializeComments { get; set; }
    }
}
