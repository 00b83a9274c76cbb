/*
 * xUnit tests that build token XML from attribute and child-element fragments, load it through
 * TestCustomXmlTokenManager, and check the user name, id, token type and IsCurrent. One test also
 * writes a token out with GetXml, reads it back through the XML constructor and compares the two
 * with Equals.
 */
using System;
using System.Xml;
using com.eldavex.Security.Tokens.TestCustomXmlToken;
using Xunit;

namespace Tests
{
	public class TestCustomXmlTokenTests
	{
		private static TestCustomXmlToken Load(string attributes, string children)
		{
			XmlDocument doc = new XmlDocument();
			// The wsu prefix is declared so callers can pass wsu:Id in attributes. Fragments are
			// joined without escaping, so they must already be well-formed XML.
			doc.LoadXml("<tst:TestCustomXmlToken xmlns:tst='http://www.test.com/tokens/TestCustomXmlToken' "
				+ "xmlns:wsu='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd' "
				+ attributes + ">" + children + "</tst:TestCustomXmlToken>");
			return (TestCustomXmlToken)new TestCustomXmlTokenManager().LoadTokenFromXml(doc.DocumentElement);
		}

		private static string LifeTime(DateTime created, DateTime expires)
		{
			// Times are written with a trailing Z, so callers pass values based on
			// DateTime.UtcNow.
			return "<tst:CreatedAt>" + XmlConvert.ToString(created, "yyyy-MM-ddTHH:mm:ssZ") + "</tst:CreatedAt>"
				+ "<tst:ExpiresAt>" + XmlConvert.ToString(expires, "yyyy-MM-ddTHH:mm:ssZ") + "</tst:ExpiresAt>";
		}

		[Fact]
		public void ManagerLoadsTokenFromXml()
		{
			TestCustomXmlToken token = Load("UserID='alice' wsu:Id='tok-1'",
				LifeTime(DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddHours(1)));

			Assert.Equal("alice", token.UserName);
			Assert.Equal("tok-1", token.Id);
			Assert.Equal(TestCustomXmlToken.TOKEN_TYPE, token.TokenType);
			Assert.True(token.IsCurrent);
		}

		[Fact]
		public void ExpiredOrNotYetValidTokenIsNotCurrent()
		{
			// This window ended an hour ago.
			Assert.False(Load("UserID='alice'", LifeTime(DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddHours(-1))).IsCurrent);
			// This window starts an hour from now.
			Assert.False(Load("UserID='alice'", LifeTime(DateTime.UtcNow.AddHours(1), DateTime.UtcNow.AddHours(2))).IsCurrent);
		}

		[Fact]
		public void TokenWithoutUserIdIsUnknownUser()
		{
			// With no UserID attribute and no lifetime elements, the user name is "UnknownUser".
			Assert.Equal("UnknownUser", Load("", "").UserName);
		}

		[Fact]
		public void GetXmlReadBackGivesEqualToken()
		{
			TestCustomXmlToken token = new TestCustomXmlToken("bob");
			TestCustomXmlToken read = new TestCustomXmlToken(token.GetXml(new XmlDocument()));

			Assert.True(token.Equals(read));
			Assert.Equal("bob", read.UserName);
			Assert.True(read.IsCurrent);
			Assert.False(token.Equals(new TestCustomXmlToken("carol")));
		}
	}
}
