using System.Collections;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Security.Tokens;

namespace com.eldavex.Security.STS
{
	/// <summary>
	/// STS request data: what a request to the STS holds, and the message sent for it.
	/// </summary>
	public class RequestData
	{
		/// <summary>
		/// "ISSUE" or "VALIDATE"
		/// </summary>
		public string RequestType { get; set; }

		public EndpointReference Endpoint { get; set; }

		public string RequestedTokenType { get; set; }

		public string AppliesTo { get; set; }

		/// <summary>
		/// Sends the token embedded in a wsse:SecurityTokenReference.
		/// </summary>
		public bool EmbeddedToken { get; set; }

		/// <summary>
		/// The token sent in the wsse:Security header, and the one validated; null for none.
		/// </summary>
		public SecurityToken SendingToken { get; set; }

		public IDictionary Claims { get; set; }

		/// <summary>
		/// Added to the endpoint's URL as its query string.
		/// </summary>
		public IDictionary RequestParameters { get; set; }

		public X509Certificate2 ClientCertificate { get; set; }

		public XmlDocument SentMessage { get; set; }
	}
}
