/*
 * Builds a SOAP 1.1 envelope that carries a WS-Trust RequestSecurityToken from a RequestData,
 * posts it over HTTP and reads the first RequestSecurityTokenResponse out of the answer.
 * ProcessSecurityToken calls BuildRequest, which creates every element through Append so all nodes
 * belong to one XmlDocument, and Query supplies the URL's query string. GetValidateStatus then
 * reads wst:Status/wst:Code from a response into a WstStatus, which compares the code with the
 * WS-Trust valid-status URI. The built document is stored on the RequestData before the post, so
 * callers can inspect it even when sending throws.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;
using com.eldavex.Security.STS.Authentication;

namespace com.eldavex.Security.STS.Client
{
	/// <summary>
	/// Sends WS-Trust 1.3 requests to the STS over SOAP 1.1 and HTTP.
	/// </summary>
	public static class CustomXmlSecTokenServiceClient
	{
		private const string NAMESPACE_WSP = "http://schemas.xmlsoap.org/ws/2004/09/policy";

		private const string NAMESPACE_WSA = "http://www.w3.org/2005/08/addressing";

		/// <summary>
		/// Posts the request that reqData describes, keeping it in reqData.SentMessage, and
		/// returns the response, or null when the answer holds none. authObject, when it is a
		/// TlsAuthentication, gives the client certificate. A fault from the STS is the
		/// WebException that HttpWebRequest throws.
		/// </summary>
		public static RequestSecurityTokenResponse ProcessSecurityToken(RequestData reqData, object authObject)
		{
			XmlDocument message = BuildRequest(reqData);
			reqData.SentMessage = message;

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(reqData.Endpoint.TransportAddress + Query(reqData.RequestParameters));
			request.Method = "POST";
			request.ContentType = "text/xml; charset=utf-8";
			// Only a TlsAuthentication attaches a certificate; null or any other object sends the
			// request without one.
			TlsAuthentication tls = authObject as TlsAuthentication;
			if (tls != null)
			{
				request.ClientCertificates.Add(tls.Certificate);
			}
			// The request stream is closed before GetResponse is called, which completes the
			// request body.
			using (Stream stream = request.GetRequestStream())
			{
				message.Save(stream);
			}

			using (WebResponse response = request.GetResponse())
			{
				XmlDocument answer = new XmlDocument();
				answer.Load(response.GetResponseStream());
				// Matches by local name and namespace at any depth and takes the first; the
				// XmlNodeList indexer gives null when nothing matched, so an answer without a
				// response yields null instead of throwing.
				XmlElement rstr = answer.GetElementsByTagName("RequestSecurityTokenResponse", WSTrust.NamespaceURI)[0] as XmlElement;
				return (rstr != null) ? new RequestSecurityTokenResponse(rstr) : null;
			}
		}

		/// <summary>
		/// The wst:Status of a Validate response, or null where it has none.
		/// </summary>
		public static WstStatus GetValidateStatus(RequestSecurityTokenResponse rstr)
		{
			// A null response or a missing Status gives null; a Status without Code gives a
			// WstStatus with a null code, which IsStatusValid reports as false.
			XmlElement status = rstr?.Element["Status", WSTrust.NamespaceURI];
			return (status != null) ? new WstStatus(status["Code", WSTrust.NamespaceURI]?.InnerText) : null;
		}

		/// <summary>
		/// Builds "?k1=v1&amp;k2=v2" in the dictionary's enumeration order, escaping each key and
		/// value, e.g. {dept: "sales team"} gives "?dept=sales%20team"; null or empty gives "".
		/// Keys and values must be strings, or the casts throw.
		/// </summary>
		private static string Query(IDictionary parameters)
		{
			StringBuilder query = new StringBuilder();
			if (parameters != null)
			{
				foreach (DictionaryEntry parameter in parameters)
				{
					// The first pair gets '?', each later one '&'.
					query.Append((query.Length == 0) ? '?' : '&');
					query.Append(Uri.EscapeDataString((string)parameter.Key)).Append('=').Append(Uri.EscapeDataString((string)parameter.Value));
				}
			}
			return query.ToString();
		}

		private static XmlDocument BuildRequest(RequestData reqData)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement envelope = (XmlElement)doc.AppendChild(doc.CreateElement("s", "Envelope", Soap.NamespaceURI));
			XmlElement header = Append(envelope, "s", "Header", Soap.NamespaceURI);
			if (reqData.SendingToken != null)
			{
				XmlElement security = Append(header, "wsse", "Security", WSSecurity.NamespaceURI);
				// With EmbeddedToken the variable is moved down to wsse:Embedded, so the token
				// below lands inside the reference instead of directly in wsse:Security; without a
				// SendingToken no Security header is written, only an empty s:Header.
				if (reqData.EmbeddedToken)
				{
					security = Append(Append(security, "wsse", "SecurityTokenReference", WSSecurity.NamespaceURI), "wsse", "Embedded", WSSecurity.NamespaceURI);
				}
				// GetXml is given this document so the token element can be appended here without
				// importing it.
				security.AppendChild(reqData.SendingToken.GetXml(doc));
			}

			XmlElement rst = Append(Append(envelope, "s", "Body", Soap.NamespaceURI), "wst", "RequestSecurityToken", WSTrust.NamespaceURI);
			// Any value other than exactly "VALIDATE", including "validate" or null, sends an
			// Issue request.
			Append(rst, "wst", "RequestType", WSTrust.NamespaceURI).InnerText = (reqData.RequestType == "VALIDATE") ? WSTrust.Validate : WSTrust.Issue;
			if (reqData.RequestedTokenType != null)
			{
				Append(rst, "wst", "TokenType", WSTrust.NamespaceURI).InnerText = reqData.RequestedTokenType;
			}
			if (reqData.AppliesTo != null)
			{
				XmlElement reference = Append(Append(rst, "wsp", "AppliesTo", NAMESPACE_WSP), "wsa", "EndpointReference", NAMESPACE_WSA);
				Append(reference, "wsa", "Address", NAMESPACE_WSA).InnerText = reqData.AppliesTo;
			}
			if (reqData.Claims != null)
			{
				XmlElement claims = Append(rst, "wst", "Claims", WSTrust.NamespaceURI);
				foreach (DictionaryEntry claim in reqData.Claims)
				{
					// Claim elements have no prefix and no namespace; {role: admin} writes <Claim
					// Name="role">admin</Claim>.
					XmlElement element = Append(claims, "", "Claim", "");
					element.SetAttribute("Name", (string)claim.Key);
					element.InnerText = (string)claim.Value;
				}
			}
			return doc;
		}

		/// <summary>
		/// Returns the new child so calls can nest, as when building the Body and
		/// RequestSecurityToken in one line.
		/// </summary>
		private static XmlElement Append(XmlElement parent, string prefix, string localName, string namespaceURI)
		{
			return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(prefix, localName, namespaceURI));
		}
	}

	/// <summary>
	/// The wst:Status that the STS answers a Validate request with.
	/// </summary>
	public class WstStatus
	{
		private readonly string code;

		public WstStatus(string code)
		{
			this.code = code;
		}

		public bool IsStatusValid
		{
			// True only for an exact match; a null code is never valid.
			get { return code == WSTrust.StatusValid; }
		}
	}
}
