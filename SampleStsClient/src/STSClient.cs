/*
 * Issues and validates tokens by turning each call into a RequestData built from the shared
 * configuration and passing it to CustomXmlSecTokenServiceClient. The IssueToken overloads wrap a
 * certificate or a user name and password in a token and all end in IssueToken(SecurityToken);
 * ValidateToken goes through the same Send path. The configuration is kept by reference, so later
 * changes to its fields affect later calls.
 */
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Security.Tokens;
using com.eldavex.Security.STS.Authentication;

namespace com.eldavex.Security.STS.Client
{
	/// <summary>
	/// Settings of an STSClient.
	/// </summary>
	public class STSClientConfiguration
	{
		public EndpointReference stsEndpoint;
		public string appliesTo;
		public string outTokenType;
		public bool embeddedToken;
		public X509Certificate2 clientCertificate;
		/// <summary>
		/// Sent as the endpoint URL's query string; clientCertificate, separately, enables TLS
		/// client authentication.
		/// </summary>
		public IDictionary requestParameters;
	}

	/// <summary>
	/// Issues and validates tokens at the STS that its configuration names.
	/// </summary>
	public class STSClient
	{
		private readonly STSClientConfiguration configuration;

		public STSClient(STSClientConfiguration configuration)
		{
			this.configuration = configuration;
		}

		public SecurityToken IssueToken(X509Certificate2 certificate)
		{
			return IssueToken(new X509SecurityToken(certificate));
		}

		public SecurityToken IssueToken(string userName)
		{
			// Sends a UsernameToken whose password is null.
			return IssueToken(userName, null);
		}

		public SecurityToken IssueToken(string userName, string password)
		{
			return IssueToken(new UsernameToken(userName, password, PasswordOption.SendPlainText));
		}

		/// <summary>
		/// The token that the STS issues for the sending token, or null.
		/// </summary>
		public SecurityToken IssueToken(SecurityToken token)
		{
			// Null when the answer has no response, no RequestedSecurityToken, or no token could
			// be loaded from it; HTTP errors still throw.
			return Send("ISSUE", token)?.RequestedSecurityToken?.SecurityToken;
		}

		public bool ValidateToken(SecurityToken token)
		{
			WstStatus status = CustomXmlSecTokenServiceClient.GetValidateStatus(Send("VALIDATE", token));
			// A response without a status counts as not valid rather than raising an error.
			return (status != null) && status.IsStatusValid;
		}

		private RequestSecurityTokenResponse Send(string requestType, SecurityToken token)
		{
			RequestData reqData = new RequestData
			{
				RequestType = requestType,
				Endpoint = configuration.stsEndpoint,
				RequestedTokenType = configuration.outTokenType,
				AppliesTo = configuration.appliesTo,
				EmbeddedToken = configuration.embeddedToken,
				SendingToken = token,
				RequestParameters = configuration.requestParameters
			};
			// A fresh TlsAuthentication per request when a client certificate is configured;
			// otherwise null, so no certificate goes with the request.
			object authObject = (configuration.clientCertificate != null) ? new TlsAuthentication(configuration.clientCertificate) : null;
			return CustomXmlSecTokenServiceClient.ProcessSecurityToken(reqData, authObject);
		}
	}
}
