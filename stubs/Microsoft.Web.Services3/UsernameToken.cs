// Stands in for Microsoft WSE 3.0 (Microsoft.Web.Services3), which can't be had here: only the
// members that this project's code calls, written from those callers.
using System.Security.Principal;
using System.Xml;

namespace Microsoft.Web.Services3.Security.Tokens
{
	public enum PasswordOption
	{
		SendPlainText
	}

	/// <summary>
	/// A wsse:UsernameToken: a user name and, when there is one, a password sent as plain text.
	/// </summary>
	public class UsernameToken : SecurityToken
	{
		public const string UsernameTokenType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#UsernameToken";

		private const string PasswordTextType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText";

		private string userName;

		public UsernameToken(string userName, string password, PasswordOption passwordOption)
			: base(UsernameTokenType)
		{
			this.userName = userName;
			Password = password;
		}

		public UsernameToken(XmlElement element)
			: base(UsernameTokenType)
		{
			LoadXml(element);
		}

		public string Password { get; private set; }

		public override IIdentity Identity
		{
			get { return new GenericIdentity(userName); }
		}

		public override void LoadXml(XmlElement element)
		{
			userName = element["Username", WSSecurity.NamespaceURI].InnerText;
			Password = element["Password", WSSecurity.NamespaceURI]?.InnerText;
		}

		public override XmlElement GetXml(XmlDocument document)
		{
			XmlElement root = WSSecurity.CreateElement(document, "UsernameToken");
			root.AppendChild(WSSecurity.CreateElement(document, "Username")).InnerText = userName;
			if (Password != null)
			{
				XmlElement password = WSSecurity.CreateElement(document, "Password");
				password.SetAttribute("Type", PasswordTextType);
				password.InnerText = Password;
				root.AppendChild(password);
			}
			return root;
		}
	}
}
