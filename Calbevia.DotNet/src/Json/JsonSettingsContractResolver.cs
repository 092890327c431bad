/*
 * Adjusts how Newtonsoft.Json resolves members for the library's serializer. CreateProperty runs
 * once per member: it hides [JsonIgnore] members and, when encryption is on, gives [JsonEncrypt]
 * members the shared EncryptConverter. CreateObjectContract builds on properties that
 * CreateProperty has already adjusted, and when comments are on it may install a CommentConverter
 * that writes the whole object itself. Both switches are readonly, so a resolver keeps one
 * behaviour for its lifetime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;

using Calbevia.DotNet.Encryption;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Calbevia.DotNet.Json
{
    /// <summary>
    /// Newtonsoft.Json contract resolver behind the library's JsonSerializer: leaves out members
    /// marked with the library's [JsonIgnore], encrypts [JsonEncrypt] members and writes each
    /// member's [Description] as a comment before it, as the settings ask. Everything else,
    /// [DataContract] types included, resolves as in Newtonsoft.Json.
    /// </summary>
    internal class JsonSettingsContractResolver : DefaultContractResolver
    {
        #region Constants

        /// <summary>
        /// The one passphrase of the library for [JsonEncrypt] members, so that every program that
        /// uses the library reads what another one wrote.
        /// </summary>
        private const string c_strPassphrase = "Calbevia.DotNet.Json.JsonEncrypt";

        #endregion

        #region Fields

        /// <summary>
        /// One stateless converter instance serves every [JsonEncrypt] member of every resolver.
        /// </summary>
        private static readonly JsonConverter s_oEncryptConverter = new EncryptConverter( );

        private readonly bool m_fUseEncryption;
        private readonly bool m_fSerializeComments;

        #endregion

        #region Constructors

        public JsonSettingsContractResolver( bool fUseEncryption, bool fSerializeComments )
        {
            m_fUseEncryption = fUseEncryption;
            m_fSerializeComments = fSerializeComments;
        }

        #endregion

        #region Methods

        protected override JsonProperty CreateProperty( MemberInfo member, MemberSerialization memberSerialization )
        {
            JsonProperty oProperty = base.CreateProperty( member, memberSerialization );

            // Ignored drops the member from writing and reading alike.
            if ( member.IsDefined( typeof( JsonIgnoreAttribute ), true ) )
            {
                oProperty.Ignored = true;
            }

            // With the switch off the attribute has no effect, and the member is written and read
            // as plain text.
            if ( m_fUseEncryption && member.IsDefined( typeof( JsonEncryptAttribute ), true ) )
            {
                oProperty.Converter = s_oEncryptConverter;
            }

            return ( oProperty );
        }

        protected override JsonObjectContract CreateObjectContract( Type objectType )
        {
            JsonObjectContract oContract = base.CreateObjectContract( objectType );

            // A type that already has its own converter keeps it, so its custom output is not
            // replaced.
            if ( m_fSerializeComments && ( null == oContract.Converter ) )
            {
                var dictComments = new Dictionary<JsonProperty, string>( );
                foreach ( JsonProperty oProperty in oContract.Properties )
                {
                    // The null-conditionals cover a property with no attribute provider and a
                    // member with no [Description]; only the first [Description] found is used.
                    var oDescription = oProperty.AttributeProvider?.GetAttributes( typeof( DescriptionAttribute ), true ).OfType<DescriptionAttribute>( ).FirstOrDefault( );
                    if ( !String.IsNullOrEmpty( oDescription?.Description ) )
                    {
                        dictComments[ oProperty ] = oDescription.Description;
                    }
                }

                // A type with no described members keeps Newtonsoft's default writing.
                if ( dictComments.Count > 0 )
                {
                    // This contract's properties already carry the Ignored flags and encrypt
                    // converters that CreateProperty set, which CommentConverter relies on.
                    oContract.Converter = new CommentConverter( oContract, dictComments );
                }
            }

            return ( oContract );
        }

        #endregion

        #region Private Classes

        /// <summary>
        /// Writes a string member encrypted with the library's passphrase and reads it back
        /// decrypted.
        /// </summary>
        private sealed class EncryptConverter : JsonConverter
        {
            public override bool CanConvert( Type objectType )
            {
                return ( typeof( string ) == objectType );
            }

            public override void WriteJson( JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer )
            {
                // Null is kept as a JSON null rather than encrypted, so ReadJson can map it
                // straight back.
                if ( null == value )
                {
                    writer.WriteNull( );
                }
                else
                {
                    // Decrypt in ReadJson needs the same encoding and passphrase to reverse this
                    // value.
                    writer.WriteValue( OldSymmetricEncryption.Encrypt( Encoding.UTF8, (string)value, c_strPassphrase ) );
                }
            }

            public override object ReadJson( JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer )
            {
                if ( JsonToken.Null == reader.TokenType )
                {
                    return ( null );
                }

                return ( OldSymmetricEncryption.Decrypt( Encoding.UTF8, (string)reader.Value, c_strPassphrase ) );
            }
        }

        /// <summary>
        /// Writes an object member by member as Newtonsoft.Json does, with each member's
        /// description as a comment before its name. Reading is left to Newtonsoft.Json.
        /// </summary>
        private sealed class CommentConverter : JsonConverter
        {
            private readonly JsonObjectContract m_oContract;
            private readonly Dictionary<JsonProperty, string> m_dictComments;

            public CommentConverter( JsonObjectContract contract, Dictionary<JsonProperty, string> dictComments )
            {
                m_oContract = contract;
                m_dictComments = dictComments;
            }

            /// <summary>
            /// With CanRead false, Newtonsoft reads these types with its normal object handling, so
            /// the comments matter only on write.
            /// </summary>
            public override bool CanRead => false;

            public override bool CanConvert( Type objectType )
            {
                return ( m_oContract.UnderlyingType.IsAssignableFrom( objectType ) );
            }

            public override object ReadJson( JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer )
            {
                throw new NotSupportedException( );
            }

            public override void WriteJson( JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer )
            {
                writer.WriteStartObject( );

                foreach ( JsonProperty oProperty in m_oContract.Properties )
                {
                    // Skips ignored members, members it cannot read, and members whose
                    // ShouldSerialize returns false for this object.
                    if ( oProperty.Ignored || !oProperty.Readable || ( ( null != oProperty.ShouldSerialize ) && !oProperty.ShouldSerialize( value ) ) )
                    {
                        continue;
                    }

                    object oValue = oProperty.ValueProvider.GetValue( value );
                    // A per-property NullValueHandling overrides the serializer's; for example, a
                    // null member under Ignore is left out entirely, comment included.
                    if ( ( null == oValue ) && ( NullValueHandling.Ignore == ( oProperty.NullValueHandling ?? serializer.NullValueHandling ) ) )
                    {
                        continue;
                    }

                    string strComment;
                    if ( m_dictComments.TryGetValue( oProperty, out strComment ) )
                    {
                        writer.WriteComment( strComment );
                    }

                    writer.WritePropertyName( oProperty.PropertyName );

                    // Nulls are written here, so neither a property converter nor nested
                    // serialization ever receives null.
                    if ( null == oValue )
                    {
                        writer.WriteNull( );
                    }
                    else if ( null != oProperty.Converter )
                    {
                        // The property's own converter, such as EncryptConverter, is called
                        // directly, because this converter writes the members in place of
                        // Newtonsoft.
                        oProperty.Converter.WriteJson( writer, oValue, serializer );
                    }
                    else
                    {
                        // Nested values go back through the serializer, so their own contracts,
                        // CommentConverter included, apply at every depth.
                        serializer.Serialize( writer, oValue );
                    }
                }

                writer.WriteEndObject( );
            }
        }

        #endregion
    }
}
