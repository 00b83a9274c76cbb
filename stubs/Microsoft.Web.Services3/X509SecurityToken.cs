// Stands in for Microsoft WSE 3.0 (Microsoft.Web.Services3), which can't be had here: only the
// members that this project's code calls, written from those callers.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Microsoft.Web.Services3.Security.Tokens
{
	/// <summary>
	/// A token sent as a wsse:BinarySecurityToken whose ValueType is its token type.
	/// </summary>
	public abstract class BinarySecurityToken : SecurityToken
	{
		protected BinarySecurityToken(string valueType)
			: base(valueType)
		{
		}

		protected abstract byte[] RawData { get; set; }

		public override void LoadXml(XmlElement element)
		{
			RawData = Convert.FromBase64String(element.InnerText);
		}

		public override XmlElement GetXml(XmlDocument document)
		{
			XmlElement root = WSSecurity.CreateElement(document, "BinarySecurityToken");
			root.SetAttribute("ValueType", TokenType);
			root.InnerText = Convert.ToBase64String(RawData);
			return root;
		}
	}

	/// <summary>
	/// An X.509 v3 certificate, sent as its DER bytes.
	/// </summary>
	public class X509SecurityToken : BinarySecurityToken
	{
		public const string X509v3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";

		public X509SecurityToken(X509Certificate2 certificate)
			: base(X509v3)
		{
			Certificate = certificate;
		}

		public X509SecurityToken(XmlElement element)
			: base(X509v3)
		{
			LoadXml(element);
		}

		public X509Certificate2 Certificate { get; private set; }

		protected override byte[] RawData
		{
			get { return Certificate.RawData; }
			set { Certificate = new X509Certificate2(value); }
		}
	}
}
