// Stands in for Microsoft WSE 3.0 (Microsoft.Web.Services3), which can't be had here: only the
// members that this project's code calls, written from those callers.
using System;
using System.Configuration;
using System.Security.Principal;
using System.Xml;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Security.Cryptography;

namespace Microsoft.Web.Services3.Security.Tokens
{
	/// <summary>
	/// A security token that reads and writes itself as XML.
	/// </summary>
	public abstract class SecurityToken
	{
		protected SecurityToken(string tokenType)
		{
			TokenType = tokenType;
		}

		public string TokenType { get; }

		public string Id { get; set; }

		/// <summary>
		/// The identity that the token carries; none unless a token has one.
		/// </summary>
		public virtual IIdentity Identity
		{
			get { return null; }
		}

		public virtual bool Equals(SecurityToken token)
		{
			return ReferenceEquals(this, token);
		}

		public abstract void LoadXml(XmlElement element);

		public abstract XmlElement GetXml(XmlDocument document);

		public virtual bool IsCurrent
		{
			get { return true; }
		}

		public virtual bool SupportsDataEncryption
		{
			get { return false; }
		}

		public virtual bool SupportsDigitalSignature
		{
			get { return false; }
		}

		public virtual KeyAlgorithm Key
		{
			get { return null; }
		}
	}

	/// <summary>
	/// Loads the tokens of one token type.
	/// </summary>
	public abstract class SecurityTokenManager
	{
		/// <summary>
		/// appSettings entry naming the manager types (assembly-qualified, separated by ';').
		/// </summary>
		private const string ManagersAppSetting = "securityTokenManagers";

		public abstract string TokenType { get; }

		public abstract SecurityToken LoadTokenFromXml(XmlElement element);

		/// <summary>
		/// The manager that the application's config file names for tokenType, or null.
		/// </summary>
		public static SecurityTokenManager GetSecurityTokenManagerByTokenType(string tokenType)
		{
			string typeNames = ConfigurationManager.AppSettings[ManagersAppSetting];
			if (typeNames == null)
			{
				return null;
			}
			foreach (string typeName in typeNames.Split(';'))
			{
				SecurityTokenManager manager = (SecurityTokenManager)Activator.CreateInstance(Type.GetType(typeName.Trim(), true));
				if (manager.TokenType == tokenType)
				{
					return manager;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// A token that an STS issues.
	/// </summary>
	public interface IIssuedToken
	{
		LifeTime LifeTime { get; set; }
		RequestedProofToken ProofToken { get; set; }
		SecurityTokenCollection SupportingTokens { get; set; }
		EndpointReference TokenIssuer { get; set; }
		SecurityToken BaseToken { get; set; }
		AppliesTo AppliesTo { get; set; }
	}

	public class LifeTime
	{
		public LifeTime(DateTime created, int seconds)
			: this(created, created.AddSeconds(seconds))
		{
		}

		public LifeTime(DateTime created, DateTime expires)
		{
			Created = created;
			Expires = expires;
		}

		public DateTime Created { get; }

		public DateTime Expires { get; }
	}

	public class RequestedProofToken
	{
	}

	public class SecurityTokenCollection
	{
	}
}
