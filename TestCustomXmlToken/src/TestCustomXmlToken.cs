using System;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security.Tokens;
using Microsoft.Web.Services3.Security.Cryptography;

namespace com.eldavex.Security.Tokens.TestCustomXmlToken 
{
	/// <summary>
	/// TestCustomXmlToken is intended as a sample .NET based token plugin
	/// module for PingFederate.  It is a very simple plugin, but shows all
	/// the basic functionality that is necessary.  It may be used to provide
	/// help when developing your own token plugin for PingFederate.  The
	/// user's "UserName" is carried in the token's UserID attribute.
	/// </summary>
	[System.Security.Permissions.SecurityPermission(
		System.Security.Permissions.SecurityAction.Demand,
		Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
	public class TestCustomXmlToken : SecurityToken, IIssuedToken
    {

        #region Private Data Members

        private const string PREFIX              = "tst";

        private const string ELEMENT_NAME_TOKEN  = "TestCustomXmlToken";

        private const string ELEMENT_NAME_CREATED_AT = "CreatedAt";

        private const string ELEMENT_NAME_EXPIRES_AT = "ExpiresAt";

        private const string ATTR_NAME_ID        = "UserID";

        private const string NAMESPACE_URI       = "http://www.test.com/tokens/TestCustomXmlToken";

        public const string TOKEN_TYPE			 = "urn:pingid:custom:test";

        private const string UNKNOWN_USER        = "UnknownUser";

        private const string WSU_NAMESPACE_URI   = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

        private const string UTC_DATETIME_FORMAT = "yyyy-MM-ddTHH:mm:ssZ";

        private LifeTime _lifeTime = new LifeTime(System.DateTime.Now, 28800);
        private string userName = null;
        #endregion

        #region Constructors
		public TestCustomXmlToken(string userName) 
			: base(TOKEN_TYPE) 
		{
			this.userName = userName;
		}
        
		public TestCustomXmlToken(XmlElement element) 
			: base(TOKEN_TYPE)
		{
			LoadXml(element);
		}

        #endregion

        #region Private Methods
		private void AddAttr( XmlDocument document, XmlElement element, string attrName, string attrValue )
		{
			XmlAttribute newAttribute = document.CreateAttribute( attrName );
			newAttribute.InnerText = attrValue;
			element.Attributes.Append( newAttribute );
		}
        #endregion

        #region Overridden Public Methods
		
		/// <summary>
		/// Determines whether the specified Object is equal to the current Object.
		/// </summary>
		/// <param name="token">SecurityToken to compare</param>
		/// <returns>true if the specified <see cref="System.Object">Object</see> is equal to the current
		/// <see cref="System.Object">Object</see>; otherwise, false</returns>
		public override bool Equals(SecurityToken token)
		{
			return
				(null != token) &&
				(TokenType == token.TokenType) &&
                (GetHashCode() == token.GetHashCode());
		}

		/// <summary>
		/// Loads the token's state from the XML element
		/// </summary>
		/// <param name="element">XmlElement containing the XML to load</param>
		public override void LoadXml (XmlElement element)
		{
			if (null == element) throw new ArgumentNullException("element");
            // reset lifetime
			_lifeTime = null;
			DateTime created = DateTime.MinValue;
			DateTime expires = DateTime.MaxValue;
			switch ( element.LocalName )
			{
                case ELEMENT_NAME_TOKEN:
                    Id = element.GetAttribute( "Id", WSU_NAMESPACE_URI );
					foreach (XmlNode tmpNode in element.ChildNodes)
                    {
                        switch ( tmpNode.LocalName )
                        {
                            case ELEMENT_NAME_CREATED_AT:
                                created = System.Convert.ToDateTime( tmpNode.InnerXml, CultureInfo.InvariantCulture );
                                break;
                            case ELEMENT_NAME_EXPIRES_AT:
                                expires = System.Convert.ToDateTime( tmpNode.InnerXml, CultureInfo.InvariantCulture );
                                break;
                            default:
                                break;
                        }
                    }
					break;
				default:
					break;
			}
            if (created != System.DateTime.MinValue || expires != System.DateTime.MaxValue)
            {
                _lifeTime = new LifeTime( created, expires );
            }
			if ( element.HasAttribute( ATTR_NAME_ID ))
			{
				userName = element.GetAttribute( ATTR_NAME_ID );
			}
			else
			{
				userName = UNKNOWN_USER;
			}
		}

		/// <summary>
		/// Returns token's state as XML
		/// </summary>
		/// <param name="document">Parent XmlDocument</param>
		/// <returns>XmlElement containing the token's XML</returns>
		public override XmlElement GetXml (XmlDocument document)
		{
			if (document == null)
				throw new ArgumentNullException("document");

			XmlElement root = document.CreateElement (PREFIX, ELEMENT_NAME_TOKEN, NAMESPACE_URI);

			if (Id != null && Id.Length != 0)
			{
				XmlAttribute idAttribute = document.CreateAttribute( "wsu", "Id", WSU_NAMESPACE_URI );
				idAttribute.InnerText = Id;
			   root.Attributes.Append( idAttribute );
			}			

			// Add UserName
			AddAttr( document, root, ATTR_NAME_ID, 
				( (null != userName) && (userName.Trim().Length > 0) ) ? userName : UNKNOWN_USER );

            // add LifeTime elements
            if (null != _lifeTime && _lifeTime.Created != System.DateTime.MinValue)
            {
                XmlElement createdAt = document.CreateElement( PREFIX, ELEMENT_NAME_CREATED_AT,
                    NAMESPACE_URI );
                createdAt.InnerText = XmlConvert.ToString( _lifeTime.Created.ToUniversalTime(), UTC_DATETIME_FORMAT );
                root.AppendChild( createdAt );
            }
            if (null != _lifeTime && _lifeTime.Expires != System.DateTime.MinValue )
            {
                XmlElement expiresAt = document.CreateElement( PREFIX, ELEMENT_NAME_EXPIRES_AT,
                    NAMESPACE_URI );
                expiresAt.InnerText = XmlConvert.ToString( _lifeTime.Expires.ToUniversalTime(), UTC_DATETIME_FORMAT );
                root.AppendChild( expiresAt );
            }

			return root;
		}

		/// <summary>
		/// Serves as a hash function for a particular type. GetHashCode is suitable for
		/// use in data structures such as a hash table.
		/// </summary>
		public override int GetHashCode()
		{
			int hashCode = 0;
			if (null != userName)
			{
				hashCode = userName.GetHashCode();
			}

			return hashCode;
		}
        #endregion

        #region Overridden Props
		/// <summary>
		/// Get flags identifying if a token has expired
		/// </summary>
		public override bool IsCurrent 
        {
			get
			{
				if (null == _lifeTime)
				{
					return true;
				}
				DateTime now = DateTime.UtcNow;
				if (_lifeTime.Created != DateTime.MinValue && now < _lifeTime.Created.ToUniversalTime())
				{
					return false;
				}
				if (_lifeTime.Expires != DateTime.MinValue && _lifeTime.Expires != DateTime.MaxValue
					&& now > _lifeTime.Expires.ToUniversalTime())
				{
					return false;
				}
				return true;
			}
		}

		/// <exclude />
		public override bool SupportsDataEncryption
		{
			get { return false; }
		}

		/// <exclude />
		public override bool SupportsDigitalSignature
		{
			get { return false; }
		}

		/// <exclude />
		public override KeyAlgorithm Key
		{
			get { return null; }
		}
        #endregion

        #region IIssuedToken Implementation
        /// <summary>
        /// Gets or sets the lifetime associated with this token.
        /// </summary>
        public virtual LifeTime LifeTime
        {
            get { return _lifeTime; }
            set { _lifeTime = value; }
        }
        /// <exclude />
        public RequestedProofToken ProofToken
        {
            get { return null; }
            set { }
        }

        /// <exclude />
        public SecurityTokenCollection SupportingTokens
        {
            get { return null; }
            set { }
        }

        /// <exclude />
        public EndpointReference TokenIssuer
        {
            get { return null; }
            set { }
        }

        /// <exclude />
        public SecurityToken BaseToken
        {
            get { return null; }
            set { }
        }

        /// <exclude />
        public AppliesTo AppliesTo
        {
            get { return null; }
            set { }
        }
		#endregion

        #region Public Props
		public string UserName
		{
			get { return userName; }
		}
        #endregion
	}
}
