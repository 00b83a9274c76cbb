using System.Xml;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Security.Tokens;

namespace com.eldavex.Security.Tokens.TestCustomXmlToken 
{
	/// <summary>
	/// TestCustomXmlTokenManager is a sample Token Plugin written in .NET. It
	/// knows how to load a TestCustomXmlToken.
	/// </summary>
	public class TestCustomXmlTokenManager : SecurityTokenManager
	{

		/// <summary>
		/// Gets the identifier for the SecurityTokenManager 
		/// </summary>
		public override string TokenType
		{
			get { return TestCustomXmlToken.TOKEN_TYPE; }
		}

		/// <summary>
		/// Loads this module's supported types of token from xml. Manager can be written
		/// to be aware of any number of security tokens, but here is only setup to manager
		/// TestCustomXmlTokens
		/// </summary>
		/// <param name="element">XML for token</param>
		/// <returns>SecurityToken that handles token type</returns>
		public override SecurityToken LoadTokenFromXml(XmlElement element)
		{
			return new TestCustomXmlToken(element);
		}

	}
}
