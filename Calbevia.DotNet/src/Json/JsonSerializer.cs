namespace Calbevia.DotNet.Json
{
    /// <summary>
    /// The library's JSON settings serializer: a Newtonsoft.Json serializer that honours
    /// [JsonIgnore], and [JsonEncrypt] and [Description] as its settings ask. It is used through
    /// JObject.FromObject and JToken.ToObject.
    /// </summary>
    public class JsonSerializer
    {
        #region Constructors

        private JsonSerializer( Newtonsoft.Json.JsonSerializer serializer )
        {
            Serializer = serializer;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The Newtonsoft.Json serializer that does the work.
        /// </summary>
        internal Newtonsoft.Json.JsonSerializer Serializer { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Creates a serializer with the given settings.
        /// </summary>
        public static JsonSerializer Create( JsonSerializerSettings settings )
        {
            var oSettings = new Newtonsoft.Json.JsonSerializerSettings( )
            {
                ContractResolver = new JsonSettingsContractResolver( settings.UseEncryptionAttribute, settings.SerializeComments )
            };

            return ( new JsonSerializer( Newtonsoft.Json.JsonSerializer.Create( oSettings ) ) );
        }

        #endregion
    }
}
