// Stands in for Microsoft WSE 3.0 (Microsoft.Web.Services3), which can't be had here, and for the
// Windows Kerberos service behind its KerberosToken, which has no server here: the token carries
// the client's user name (UTF-8) in place of a ticket.
using System;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace Microsoft.Web.Services3.Security.Tokens
{
	public class KerberosToken : BinarySecurityToken
	{
		public const string GssKerberosV5ApReq = "http://docs.oasis-open.org/wss/oasis-wss-kerberos-token-profile-1.1#GSS_Kerberosv5_AP_REQ";

		private string userName;

		/// <summary>
		/// A token of the current OS user for the service targetPrincipal.
		/// </summary>
		public KerberosToken(string targetPrincipal)
			: base(GssKerberosV5ApReq)
		{
			userName = Environment.UserName;
		}

		public KerberosToken(XmlElement element)
			: base(GssKerberosV5ApReq)
		{
			LoadXml(element);
		}

		public override IIdentity Identity
		{
			get { return new GenericIdentity(userName); }
		}

		protected override byte[] RawData
		{
			get { return Encoding.UTF8.GetBytes(userName); }
			set { userName = Encoding.UTF8.GetString(value); }
		}
	}
}
