using System;

namespace Calbevia.DotNet.Json.Linq
{
    /// <summary>
    /// A named member of a JObject.
    /// </summary>
    public class JProperty
    {
        #region Constructors

        internal JProperty( Newtonsoft.Json.Linq.JProperty property )
        {
            m_oProperty = property;
        }

        #endregion

        #region Fields

        private readonly Newtonsoft.Json.Linq.JProperty m_oProperty;

        #endregion

        #region Properties

        /// <summary>
        /// The member's value.
        /// </summary>
        public JToken Value
        {
            get
            {
                return ( new JToken( m_oProperty.Value ) );
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Converts the member's value to the given type, e.g. the string of a "Version" member.
        /// </summary>
        public object ToObject( Type objectType )
        {
            return ( m_oProperty.Value.ToObject( objectType ) );
        }

        #endregion
    }
}
