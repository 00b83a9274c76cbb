// Stands in for the Security Token Service (STS) that SampleStsClient talks to, a sign-in server
// that can't be had here. It answers WS-Trust 1.3 Issue and Validate requests over HTTP, issuing
// TestCustomXmlTokens, and hosts the token plug-in to read the ones it is sent.
using System;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using com.eldavex.Security.Tokens.TestCustomXmlToken;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;

namespace Stubs
{
	public class StsServer
	{
		public const string DefaultUrl = "http://localhost:8711/sts/";

		private readonly HttpListener listener = new HttpListener();

		public StsServer(string url)
		{
			listener.Prefixes.Add(url);
		}

		/// <summary>
		/// Starts listening; requests are answered on a background thread until Stop.
		/// </summary>
		public void Start()
		{
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Close();
		}

		public static void Main(string[] args)
		{
			string url = (args.Length > 0) ? args[0] : DefaultUrl;
			new StsServer(url).Start();
			Console.WriteLine("STS stand-in listening on " + url);
			Thread.Sleep(Timeout.Infinite);
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					// the listener was stopped
					return;
				}
				Answer(context);
			}
		}

		private static void Answer(HttpListenerContext context)
		{
			string path = context.Request.Url.PathAndQuery;
			string body;
			try
			{
				XmlDocument request = new XmlDocument();
				request.Load(context.Request.InputStream);
				body = Respond(request, path);
			}
			catch (Exception e)
			{
				Console.WriteLine(path + " refused: " + e.Message);
				context.Response.StatusCode = 500;
				body = "<s:Fault><faultcode>s:Client</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></s:Fault>";
			}
			byte[] bytes = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"" + Soap.NamespaceURI + "\"><s:Body>" + body + "</s:Body></s:Envelope>");
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		/// <summary>
		/// The body of the answer to a request: a wst:RequestSecurityTokenResponse. Throws when
		/// the request is refused.
		/// </summary>
		private static string Respond(XmlDocument request, string path)
		{
			XmlNamespaceManager ns = new XmlNamespaceManager(request.NameTable);
			ns.AddNamespace("s", Soap.NamespaceURI);
			ns.AddNamespace("wst", WSTrust.NamespaceURI);
			ns.AddNamespace("wsse", WSSecurity.NamespaceURI);
			XmlNode rst = request.SelectSingleNode("/s:Envelope/s:Body/wst:RequestSecurityToken", ns);
			if (rst == null)
			{
				throw new Exception("No wst:RequestSecurityToken");
			}
			XmlElement tokenElement = request.SelectSingleNode("/s:Envelope/s:Header/wsse:Security/*[not(self::wsse:SecurityTokenReference)]"
				+ " | /s:Envelope/s:Header/wsse:Security/wsse:SecurityTokenReference/wsse:Embedded/*", ns) as XmlElement;
			SecurityToken token = (tokenElement != null) ? ReadToken(tokenElement) : null;
			string requestType = rst.SelectSingleNode("wst:RequestType", ns)?.InnerText;

			if (requestType == WSTrust.Validate)
			{
				bool valid = (token is TestCustomXmlToken) && token.IsCurrent;
				Console.WriteLine(path + " Validate " + (valid ? "valid" : "invalid"));
				return Response(WSTrust.StatusTokenType, "<wst:Status><wst:Code>" + (valid ? WSTrust.StatusValid : WSTrust.StatusInvalid) + "</wst:Code></wst:Status>");
			}
			if (requestType != WSTrust.Issue)
			{
				throw new Exception("Unsupported request type " + requestType);
			}
			if (token == null)
			{
				throw new Exception("No sending token");
			}
			string tokenType = rst.SelectSingleNode("wst:TokenType", ns)?.InnerText;
			if (tokenType != null && tokenType != TestCustomXmlToken.TOKEN_TYPE)
			{
				throw new Exception("Unsupported token type " + tokenType);
			}
			string user = UserOf(token);
			Console.WriteLine(path + " Issue " + user);
			return Response(TestCustomXmlToken.TOKEN_TYPE, "<wst:RequestedSecurityToken>"
				+ new TestCustomXmlToken(user).GetXml(new XmlDocument()).OuterXml + "</wst:RequestedSecurityToken>");
		}

		private static string Response(string tokenType, string content)
		{
			return "<wst:RequestSecurityTokenResponse xmlns:wst=\"" + WSTrust.NamespaceURI + "\"><wst:TokenType>"
				+ tokenType + "</wst:TokenType>" + content + "</wst:RequestSecurityTokenResponse>";
		}

		private static SecurityToken ReadToken(XmlElement element)
		{
			string valueType = element.GetAttribute("ValueType");
			if (element.LocalName == "TestCustomXmlToken")
			{
				return new TestCustomXmlTokenManager().LoadTokenFromXml(element);
			}
			if (element.LocalName == "UsernameToken")
			{
				return new UsernameToken(element);
			}
			if (valueType == X509SecurityToken.X509v3)
			{
				return new X509SecurityToken(element);
			}
			if (valueType == KerberosToken.GssKerberosV5ApReq)
			{
				return new KerberosToken(element);
			}
			throw new Exception("Unsupported sending token " + element.Name);
		}

		/// <summary>
		/// The user of a sending token: a certificate's subject simple name (CN), else the name
		/// that the token carries.
		/// </summary>
		private static string UserOf(SecurityToken token)
		{
			if (token is TestCustomXmlToken)
			{
				return ((TestCustomXmlToken)token).UserName;
			}
			if (token is X509SecurityToken)
			{
				return ((X509SecurityToken)token).Certificate.GetNameInfo(X509NameType.SimpleName, false);
			}
			return token.Identity.Name;
		}
	}
}
