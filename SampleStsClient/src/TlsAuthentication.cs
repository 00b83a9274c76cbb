using System.Security.Cryptography.X509Certificates;

namespace com.eldavex.Security.STS.Authentication
{
	/// <summary>
	/// TLS client-certificate authentication: the certificate goes with the HTTP request.
	/// </summary>
	public class TlsAuthentication
	{
		public TlsAuthentication(X509Certificate2 certificate)
		{
			Certificate = certificate;
		}

		public X509Certificate2 Certificate { get; }
	}
}
