using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using com.eldavex.Security.STS.Client;
using com.eldavex.Security.Tokens.TestCustomXmlToken;
using Microsoft.Web.Services3.Security.Tokens;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// The STS stand-in, listening inside the test process at the App.config's stsServerUrl, and the
	/// certificate CN=SampleStsClient in the CurrentUser My store.
	/// </summary>
	public sealed class StsFixture : IDisposable
	{
		private readonly StsServer server = new StsServer(StsServer.DefaultUrl);

		public StsFixture()
		{
			X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			// The certificate must be in CurrentUser/My so that lookups by subject name
			// SampleStsClient in the X509 tests find it.
			store.Add(new X509Certificate2(Path.Combine(SampleStsClientTests.BaseDirectory, "SampleStsClient.cer")));
			store.Close();
			server.Start();
		}

		public void Dispose()
		{
			server.Stop();
		}
	}

	/// <summary>
	/// SampleStsClient.exe run as a user runs it, through its Main.
	/// </summary>
	public class SampleStsClientTests : IClassFixture<StsFixture>
	{
		public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

		private const string X509 = "<storeLocation>CurrentUser</storeLocation><storeName>My</storeName><subjectName>SampleStsClient</subjectName>";

		/// <summary>
		/// Stdin is set to empty text so any console read gets end of input instead of blocking;
		/// Out is restored and output captured in finally, so both happen even when the program
		/// throws. The return value is the program's exit code.
		/// </summary>
		private static int Run(out string output, params string[] args)
		{
			TextWriter stdout = Console.Out;
			StringWriter writer = new StringWriter();
			Console.SetOut(writer);
			Console.SetIn(new StringReader(""));
			try
			{
				return AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(BaseDirectory, "SampleStsClient.exe"), args);
			}
			finally
			{
				Console.SetOut(stdout);
				output = writer.ToString();
			}
		}

		private static string Sample(string name)
		{
			return Path.Combine(BaseDirectory, "samples", name);
		}

		/// <summary>
		/// The endpoint is always "DEF" with empty requestedTokenType and appliesTo; more is
		/// inserted just before &lt;/params&gt;, e.g. Input("ISSUE", "UID",
		/// "&lt;userName&gt;bob&lt;/userName&gt;") writes a UID issue request for bob.
		/// </summary>
		private static string Input(string requestType, string sendingTokenType, string auxiliaryData, string more = "")
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, "<params><requestType>" + requestType + "</requestType><endpoint>DEF</endpoint>"
				+ "<requestedTokenType/><appliesTo/><sendingTokenType>" + sendingTokenType + "</sendingTokenType>"
				+ "<sendingTokenAuxiliaryData>" + auxiliaryData + "</sendingTokenAuxiliaryData>" + more + "</params>");
			return path;
		}

		/// <summary>
		/// The Kerberos row expects null, which is replaced by Environment.UserName below because
		/// the Kerberos token carries the current OS user.
		/// </summary>
		[Theory]
		[InlineData("USERNAME", "<userName>alice</userName><userPassword>pw</userPassword>", "alice")]
		[InlineData("UID", "<userName>bob</userName>", "bob")]
		[InlineData("KERBEROS", "<targetPrincipal>host/sts</targetPrincipal>", null)]
		[InlineData("X509", X509, "SampleStsClient")]
		[InlineData("TEST_CUSTOM", "<userName>carol</userName>", "carol")]
		public void StandardIssueReturnsTokenOfSendingUser(string sendingTokenType, string auxiliaryData, string user)
		{
			string output;
			Assert.Equal(0, Run(out output, Input("ISSUE", sendingTokenType, auxiliaryData)));

			Assert.Contains("===== Returned Security Token", output);
			Assert.Contains("TokenType: '" + TestCustomXmlToken.TOKEN_TYPE + "'", output);
			Assert.Contains("UserID=\"" + (user ?? Environment.UserName) + "\"", output);
		}

		[Fact]
		public void StandardValidateReportsStatus()
		{
			string output;
			Assert.Equal(0, Run(out output, Sample("validate-testcustom.xml")));

			// Matches the status header, its run of '=', whitespace, then True as a separate word.
			Assert.Matches(@"===== Returned Validate Status =+\s+True\s", output);
		}

		[Fact]
		public void EnhancedIssueWithX509ReturnsTokenOfCertificate()
		{
			string output;
			// The tests named Enhanced pass "e" as the first argument, before the parameter file.
			Assert.Equal(0, Run(out output, "e", Input("ISSUE", "X509", X509)));

			Assert.Contains("TokenType: '" + TestCustomXmlToken.TOKEN_TYPE + "'", output);
			Assert.Contains("UserID=\"SampleStsClient\"", output);
		}

		[Fact]
		public void EnhancedValidateReportsValid()
		{
			string output;
			Assert.Equal(0, Run(out output, "e", Sample("validate-testcustom.xml")));

			Assert.Contains("Token Valid: 'True'", output);
		}

		[Fact]
		public void TlsAuthenticationGoesThroughInBothClients()
		{
			string input = Sample("issue-x509-tls.xml");
			// The same file is run once without and once with the leading "e".
			foreach (string[] args in new[] { new[] { input }, new[] { "e", input } })
			{
				string output;
				Assert.Equal(0, Run(out output, args));

				Assert.Contains("TLS Authentication", output);
				Assert.Contains("UserID=\"SampleStsClient\"", output);
			}
		}

		[Fact]
		public void ClaimsParametersAndEmbeddedTokenReachTheSts()
		{
			string output;
			Assert.Equal(0, Run(out output, Sample("issue-username.xml")));

			Assert.Contains("<wst:Claims><Claim Name=\"role\">admin</Claim></wst:Claims>", output);
			Assert.Contains("<wsse:SecurityTokenReference><wsse:Embedded><wsse:UsernameToken>", output);
			// This line comes from the server's own log, which shows that the request parameter
			// reached the URL and that the embedded UsernameToken was read as alice.
			Assert.Contains("/sts/?dept=sales Issue alice", output);
		}

		[Fact]
		public void ErrorsAreReported()
		{
			string output;
			// No arguments gives exit code -1 with a usage message.
			Assert.Equal(-1, Run(out output));
			Assert.Contains("Invalid format of command line arguments.", output);

			// Lowercase "issue" is rejected before anything is sent, with exit code -2.
			Assert.Equal(-2, Run(out output, Input("issue", "UID", "<userName>bob</userName>")));
			Assert.Contains("****** Exception Raised ******", output);
			Assert.Contains("Invalid value in element <requestType>", output);

			// A NULL sending token reaches the server, which refuses it with a fault; the client
			// reports it as a web exception that includes the fault body.
			Assert.Equal(-2, Run(out output, Input("ISSUE", "NULL", "")));
			Assert.Contains("Web Exception Occured: ", output);
			Assert.Contains("<faultstring>No sending token</faultstring>", output);
		}

		[Fact]
		public void ExpiredTokenIsNotValid()
		{
			TestCustomXmlToken token = new TestCustomXmlToken("alice");
			// The lifetime ended an hour ago, and the server reports valid only for a current
			// TestCustomXmlToken, so this one is invalid while a fresh token is valid.
			token.LifeTime = new LifeTime(DateTime.Now.AddHours(-2), DateTime.Now.AddHours(-1));
			// Only the endpoint is set, so no token type, AppliesTo or client certificate is sent;
			// the Uri converts to an EndpointReference implicitly.
			STSClient client = new STSClient(new STSClientConfiguration { stsEndpoint = new Uri(StsServer.DefaultUrl) });

			Assert.False(client.ValidateToken(token));
			Assert.True(client.ValidateToken(new TestCustomXmlToken("alice")));
		}
	}
}
