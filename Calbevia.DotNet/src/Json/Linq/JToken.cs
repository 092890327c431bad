using System;

namespace Calbevia.DotNet.Json.Linq
{
    /// <summary>
    /// A JSON value read or built by the library, over a Newtonsoft.Json token.
    /// </summary>
    public class JToken
    {
        #region Constructors

        internal JToken( Newtonsoft.Json.Linq.JToken token )
        {
            Token = token;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The Newtonsoft.Json token this value wraps.
        /// </summary>
        internal Newtonsoft.Json.Linq.JToken Token { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Deserializes this value into an object of the given type with the given serializer, so
        /// that its settings (such as decryption of [JsonEncrypt] members) apply.
        /// </summary>
        public object ToObject( Type objectType, JsonSerializer jsonSerializer )
        {
            return ( Token.ToObject( objectType, jsonSerializer.Serializer ) );
        }

        #endregion
    }
}
