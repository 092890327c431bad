using System;
using System.Globalization;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Calbevia.DotNet.Json.Linq
{
    /// <summary>
    /// A JSON object read from text or built from an object by the library's serializer, over a
    /// Newtonsoft.Json JObject. The comments that the serializer writes for [Description] members
    /// are kept with their properties and written again by ToString; comments in parsed text are
    /// skipped.
    /// </summary>
    public class JObject : JToken
    {
        #region Constructors

        internal JObject( Newtonsoft.Json.Linq.JObject obj )
            : base( obj )
        {
        }

        #endregion

        #region Properties

        private Newtonsoft.Json.Linq.JObject Object => (Newtonsoft.Json.Linq.JObject)Token;

        #endregion

        #region Methods

        /// <summary>
        /// Parses JSON object text; comments in it are skipped.
        /// </summary>
        public static JObject Parse( string json )
        {
            return ( new JObject( Newtonsoft.Json.Linq.JObject.Parse( json ) ) );
        }

        /// <summary>
        /// Builds a JObject from the object's members with the given serializer.
        /// </summary>
        public static JObject FromObject( object o, JsonSerializer jsonSerializer )
        {
            using ( var oWriter = new CommentTokenWriter( ) )
            {
                jsonSerializer.Serializer.Serialize( oWriter, o );

                var oObject = oWriter.Token as Newtonsoft.Json.Linq.JObject;
                if ( null == oObject )
                {
                    throw new ArgumentException( String.Format( "Object serialized to {0}. JObject instance expected.", oWriter.Token?.Type ) );
                }

                return ( new JObject( oObject ) );
            }
        }

        /// <summary>
        /// Gets the member with the given name, or null.
        /// </summary>
        public JProperty Property( string name )
        {
            var oProperty = Object.Property( name );
            return ( null == oProperty ? null : new JProperty( oProperty ) );
        }

        /// <summary>
        /// Writes the object as JSON text, with the members' comments.
        /// </summary>
        public string ToString( Formatting formatting )
        {
            using ( var oStringWriter = new StringWriter( CultureInfo.InvariantCulture ) )
            {
                using ( var oWriter = new CommentTextWriter( oStringWriter ) { Formatting = (Newtonsoft.Json.Formatting)formatting } )
                {
                    Write( oWriter, Object );
                }

                return ( oStringWriter.ToString( ) );
            }
        }

        private static void Write( CommentTextWriter writer, Newtonsoft.Json.Linq.JToken token )
        {
            switch ( token )
            {
                case Newtonsoft.Json.Linq.JObject oObject:
                    writer.WriteStartObject( );
                    foreach ( Newtonsoft.Json.Linq.JProperty oProperty in oObject.Properties( ) )
                    {
                        writer.WritePropertyName( oProperty.Name, oProperty.Annotation<Comment>( )?.Text );
                        Write( writer, oProperty.Value );
                    }
                    writer.WriteEndObject( );
                    break;

                case JArray aoArray:
                    writer.WriteStartArray( );
                    foreach ( Newtonsoft.Json.Linq.JToken oItem in aoArray )
                    {
                        Write( writer, oItem );
                    }
                    writer.WriteEndArray( );
                    break;

                default:
                    token.WriteTo( writer );
                    break;
            }
        }

        #endregion

        #region Private Classes

        /// <summary>
        /// A comment kept as an annotation on the property that it comes before.
        /// </summary>
        private sealed class Comment
        {
            public string Text;
        }

        /// <summary>
        /// Builds tokens like JTokenWriter, and keeps each comment with the property written next.
        /// </summary>
        private sealed class CommentTokenWriter : JTokenWriter
        {
            private string m_strComment;

            public override void WriteComment( string text )
            {
                m_strComment = text;
            }

            public override void WritePropertyName( string name )
            {
                base.WritePropertyName( name );

                if ( null != m_strComment )
                {
                    CurrentToken.AddAnnotation( new Comment( ) { Text = m_strComment } );
                    m_strComment = null;
                }
            }
        }

        /// <summary>
        /// Writes JSON text with a comment on its own line before a property when indented, or
        /// right after the property's name when not.
        /// </summary>
        private sealed class CommentTextWriter : JsonTextWriter
        {
            private string m_strComment;

            public CommentTextWriter( TextWriter textWriter )
                : base( textWriter )
            {
            }

            public void WritePropertyName( string name, string comment )
            {
                m_strComment = comment;

                WritePropertyName( name );

                if ( null != m_strComment )
                {
                    WriteComment( m_strComment );
                    m_strComment = null;
                }
            }

            protected override void WriteIndent( )
            {
                base.WriteIndent( );

                if ( null != m_strComment )
                {
                    WriteRaw( "/*" + m_strComment + "*/" );
                    m_strComment = null;

                    base.WriteIndent( );
                }
            }
        }

        #endregion
    }
}
