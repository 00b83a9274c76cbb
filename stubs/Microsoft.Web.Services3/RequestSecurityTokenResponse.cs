// Stands in for Microsoft WSE 3.0 (Microsoft.Web.Services3), which can't be had here: only the
// members that this project's code calls, written from those callers.
using System.Xml;

namespace Microsoft.Web.Services3.Security.Tokens
{
	/// <summary>
	/// A wst:RequestSecurityTokenResponse, as the STS answered it.
	/// </summary>
	public class RequestSecurityTokenResponse
	{
		public RequestSecurityTokenResponse(XmlElement element)
		{
			Element = element;
			XmlElement requested = element["RequestedSecurityToken", WSTrust.NamespaceURI];
			if (requested != null)
			{
				RequestedSecurityToken = new RequestedSecurityToken(requested, element["TokenType", WSTrust.NamespaceURI]?.InnerText);
			}
		}

		/// <summary>
		/// The element that the response was read from.
		/// </summary>
		public XmlElement Element { get; }

		public RequestedSecurityToken RequestedSecurityToken { get; }
	}

	public class RequestedSecurityToken
	{
		/// <summary>
		/// The token is loaded by the configured manager for tokenType; none where there is none.
		/// </summary>
		internal RequestedSecurityToken(XmlElement element, string tokenType)
		{
			SecurityTokenManager manager = SecurityTokenManager.GetSecurityTokenManagerByTokenType(tokenType);
			XmlElement token = element.SelectSingleNode("*") as XmlElement;
			if (manager != null && token != null)
			{
				SecurityToken = manager.LoadTokenFromXml(token);
			}
		}

		public SecurityToken SecurityToken { get; }
	}
}
