// Stands in for Microsoft WSE 3.0 (Microsoft.Web.Services3), which can't be had here: only the
// members that this project's code calls, written from those callers.
using System;
using System.Xml;

namespace Microsoft.Web.Services3
{
	/// <summary>
	/// SOAP 1.1 names.
	/// </summary>
	public static class Soap
	{
		public const string NamespaceURI = "http://schemas.xmlsoap.org/soap/envelope/";
	}
}

namespace Microsoft.Web.Services3.Security
{
	/// <summary>
	/// WS-Security names, and the elements that tokens write in its namespace.
	/// </summary>
	public static class WSSecurity
	{
		public const string NamespaceURI = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

		public static XmlElement CreateElement(XmlDocument document, string localName)
		{
			return document.CreateElement("wsse", localName, NamespaceURI);
		}
	}

	/// <summary>
	/// WS-Trust 1.3 names.
	/// </summary>
	public static class WSTrust
	{
		public const string NamespaceURI = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";
		public const string Issue = NamespaceURI + "/Issue";
		public const string Validate = NamespaceURI + "/Validate";
		public const string StatusTokenType = NamespaceURI + "/RSTR/Status";
		public const string StatusValid = NamespaceURI + "/status/valid";
		public const string StatusInvalid = NamespaceURI + "/status/invalid";
	}
}

namespace Microsoft.Web.Services3.Security.Cryptography
{
	public abstract class KeyAlgorithm
	{
	}
}

namespace Microsoft.Web.Services3.Design
{
	public class AppliesTo
	{
	}
}

namespace Microsoft.Web.Services3.Addressing
{
	/// <summary>
	/// The address that a message is sent to.
	/// </summary>
	public class EndpointReference
	{
		public EndpointReference(Uri address)
		{
			TransportAddress = address;
		}

		public Uri TransportAddress { get; }

		public static implicit operator EndpointReference(Uri address)
		{
			return new EndpointReference(address);
		}
	}
}
