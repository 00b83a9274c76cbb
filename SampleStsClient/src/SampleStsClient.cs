/*
 * Reads an XML parameter file that describes a request to a security token service, builds the
 * token to send and optional TLS client authentication, sends the request, and prints the returned
 * token to the console. Main picks either the plain client or, when the first argument is "e", the
 * EnhancedStsClient subclass, then calls Run with the file path. Run calls Load first; Load fills
 * the shared reqData field and, through ProcessAuthenticationGroup, the authObject field, and only
 * then does Run pass both to the service client. Each Process* method reads child elements through
 * ReadStringElement and hands the values to a Get* method, which checks them and builds the token.
 * Failures are caught and printed by Error, which walks the chain of inner exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Services.Protocols;
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;
using Microsoft.Web.Services3.Addressing;
using System.Xml;

using com.eldavex.Security.STS;
using com.eldavex.Security.STS.Client;
using com.eldavex.Security.STS.Authentication;

namespace com.eldavex.Demo.SampleStsClient
{
	/// <summary>
	/// Client of the Security Token Service
	/// </summary>
		public class SampleStsClient
		{
			/// <summary>
			/// STS request data information
			/// </summary>
			protected RequestData reqData = null;

            /// <summary>
            /// Object containing authentication information for a Client Certificate.
            /// </summary>
            private object authObject = null;

			#region Constants for reading input file

			// elements
			private const string	ROOT_ELEMENT					= "params";

			/// <summary>
			/// Element names are looked up with the XmlElement indexer, so they must match the
			/// input file exactly, including case.
			/// </summary>
			private const string		ELEMENT_REQ_TYPE				= "requestType";
			private const string		ELEMENT_ENDPOINT				= "endpoint";
			private const string		ELEMENT_REQUESTED_TOKEN_TYPE	= "requestedTokenType";
			private const string		ELEMENT_SENDING_TOKEN_TYPE		= "sendingTokenType";
			private const string		ELEMENT_APPLIES_TO				= "appliesTo";
			private const string		ELEMENT_USE_EMBEDDED_TOKEN		= "useEmbeddedToken";
			private const string		ELEMENT_SENDING_TOKEN_AUXILARY_DATA	= "sendingTokenAuxiliaryData";

			private const	string	ELEMENT_AUTH_GROUP			= "AuthenticateObjects";
			private const   string	ELEMENT_WSSE_AUTH			= "WSSEAuthentication"; 
			private const   string	ELEMENT_TLS_AUTH			= "TLSAuthentication"; 
			private const	string	ELEMENT_CERTIFICATE_FILE	= "CertificateFile";
			private const	string	ELEMENT_CERTIFICATE_PASSWORD= "CertificatePassword";
 
			private const string		ELEMENT_CLAIMS					= "claims";
			private const string		ELEMENT_CLAIM_NAME				= "claim";

            private const string        ELEMENT_REQUEST_PARAMETERS      = "requestParameters";
            private const string        ELEMENT_REQUEST_PARAMETER_NAME  = "parameter";
			
			// attributes
			private const string		ATTR_NAME						= "name";
			
			// default or null values
			private const string		DEF_VALUE_FLAG					= "DEF";
			/// <summary>
			/// A null default flag means the comparison in ReadStringElement never matches
			/// non-empty text, so elements read with it have no "DEF" shortcut.
			/// </summary>
			private const string		DEF_VALUE_IN_TOKEN_TYPE			= null;
			private const string		DEF_VALUE_USE_EMBEDDED_TOKEN	= "False";

			// specific
			private const string		ELEMENT_UN_TOKEN_USER_NAME		= "userName";
			private const string		ELEMENT_UN_TOKEN_USER_PASSWORD	= "userPassword";
			
			private const string		ELEMENT_KERB_TOKEN_TARGET_PRINCIPAL	= "targetPrincipal";
			
			private const string		ELEMENT_X509_TOKEN_STORE_LOCATION		= "storeLocation";
			private const string		ELEMENT_X509_TOKEN_STORE_NAME			= "storeName";
			private const string		ELEMENT_X509_TOKEN_SUBJECT_NAME			= "subjectName";
			
			/// <summary>
			/// Store location and store name values from the file are upper-cased before being
			/// compared with these constants, so the file may use any case.
			/// </summary>
			private const string		VALUE_X509_STORE_LOCATION_CURRENT_USER	= "CURRENTUSER";
			private const string		VALUE_X509_STORE_LOCATION_LOCAL_MACHINE	= "LOCALMACHINE";
			
			private const string		VALUE_X509_STORE_NAME_CA			= "CA";
			private const string		VALUE_X509_STORE_NAME_MY			= "MY";
			private const string		VALUE_X509_STORE_NAME_ADDRESS_BOOK	= "ADDRESSBOOK";
			private const string		VALUE_X509_STORE_NAME_ROOT			= "ROOT";
			private const string		VALUE_X509_STORE_NAME_TRUST			= "TRUST";
			private const string		VALUE_X509_STORE_NAME_DISALLOWED	= "DISALLOWED";
			

			private const string		ELEMENT_TSTCUST_TOKEN_USER_NAME		= "userName";

			private const string		ELEMENT_WSSE_AUTH_TOKEN_TYPE		= "authTokenType";
			private const string		ELEMENT_AUTH_WSSE_NAME				= "authName";
			private const string		ELEMENT_AUTH_WSSE_PASSWORD			= "authPassword";
			private const string		AUTH_WSSE_TYPE_UID					= "UID";
			
			/// <summary>
			/// These are compared with the upper-cased &lt;sendingTokenType&gt; text in Load, so
			/// "username" and "USERNAME" select the same branch.
			/// </summary>
			private const string		USER_TOKEN_TYPE_UID				= "UID";
			private const string		USER_TOKEN_TYPE_USERNAME		= "USERNAME";
			private const string		USER_TOKEN_TYPE_KERBEROS		= "KERBEROS";
			private const string		USER_TOKEN_TYPE_X509			= "X509";
			private const string		USER_TOKEN_TYPE_TEST_CUSTOM		= "TEST_CUSTOM";
			private const string		USER_TOKEN_TYPE_NULL			= "NULL";

			#endregion

			/// <summary>
			/// Returns the text of a child element, dstDefValue, or throws. When the element is
			/// missing, isNullable=false returns dstDefValue and isNullable=true throws. When the
			/// text is blank, isNullable=true returns dstDefValue and isNullable=false throws.
			/// Otherwise, text that trims and upper-cases to elementDefValue returns dstDefValue.
			/// Example: for &lt;requestType&gt; read with isNullable true, flag "DEF" and default
			/// "ISSUE", the text " def " becomes "DEF" and yields "ISSUE", while "VALIDATE" is
			/// returned as it stands.
			/// </summary>
			private string ReadStringElement(XmlElement parent, string elementName, bool isNullable, string elementDefValue, 
											string dstDefValue)
			{
				XmlElement elem = parent[elementName];

				if (elem == null)
				{
					if (!isNullable)
					{
						// address empty element
						return dstDefValue;
					}
					else
					{
						throw new Exception("SampleStsClient.Load: Invalid fomat of XML file. Element <" + elementName + "> is not found.");
					}
				}
				else
				{
					// Any other value is returned untrimmed, so callers that compare it exactly
					// see surrounding whitespace.
					string strValue = elem.InnerText;

					// check empty value of element in <...><.../></...> or <...></...>
					if (strValue == null || strValue.Trim().Length == 0)
					{
						if (isNullable)
						{
							// address empty element
							return dstDefValue;
						}
						else
						{
							throw new Exception("SampleStsClient.Load: Invalid fomat of XML file. Element <" + elementName + "> contains empty value.");
						}
					}
					else
					{
						if (strValue.Trim().ToUpper() == elementDefValue)
						{
							// address default element
							return dstDefValue;
						}
						else
						{
							return strValue;
						}
					}
				}
			}
			/// <summary>
			/// Returns null when the key is absent from the application's configuration file.
			/// </summary>
			private string GetAppSettingValue(string key)
			{
				return ConfigurationManager.AppSettings[key];
			}

			/// <summary>
			/// Loads input file
			/// </summary>
			/// <param name="filePath">Path to input XML file</param>
			protected void Load(string filePath)
			{
				// Parses the file once and fills reqData step by step. Anything invalid throws
				// before a request is sent, and reqData may then be only partly filled.
				if (filePath == null || filePath.Trim().Length == 0)
				{
					throw new Exception("SampleStsClient.Load: File path with input parameters of STS Client is not specified.");
				}

				// load root element <params>
				XmlDocument doc = new XmlDocument();
				// Setting XmlResolver to null stops the reader from fetching external DTDs or
				// entities named in the file.
				XmlTextReader textReader = new XmlTextReader(filePath);
				textReader.XmlResolver = null;
				doc.Load(textReader);
				textReader.Close();

				// The root must be a top-level <params> element, because the XPath is relative to
				// the document node.
				XmlElement ePARAMS = doc.SelectSingleNode(ROOT_ELEMENT) as XmlElement;
				if (ePARAMS == null)
					{
					throw new Exception("SampleStsClient.Load: Invalid fomat of XML file. Element <params> is not found.");
				}

				// load Request Type
				reqData = new RequestData();

				// A missing <requestType> throws. "DEF" or a blank value gives "ISSUE". Any other
				// text must be exactly "ISSUE" or "VALIDATE", since the check below compares
				// case-sensitively.
				reqData.RequestType			= ReadStringElement(ePARAMS,ELEMENT_REQ_TYPE, true, DEF_VALUE_FLAG,"ISSUE");
				if (!(reqData.RequestType == "ISSUE" || reqData.RequestType == "VALIDATE"))
					{
					throw new Exception("SampleStsClient.Load: Invalid value in element <requestType>.");
				}

				// load Endpoint
				string endpoint				= ReadStringElement(ePARAMS,ELEMENT_ENDPOINT, true, DEF_VALUE_FLAG, GetAppSettingValue("stsServerUrl"));
				// "DEF" or a blank value takes the stsServerUrl app setting, and the text must
				// then parse as an absolute URI.
				reqData.Endpoint			= new Uri(endpoint);

				// load requested token type
				reqData.RequestedTokenType	= ReadStringElement(ePARAMS,ELEMENT_REQUESTED_TOKEN_TYPE, 
																true, DEF_VALUE_IN_TOKEN_TYPE, DEF_VALUE_IN_TOKEN_TYPE);

				// load 'AppliesTo'
				reqData.AppliesTo			= ReadStringElement(ePARAMS,ELEMENT_APPLIES_TO, true, DEF_VALUE_FLAG, null);

				// load 'UseEmbeddedToken' element
				string useEmbeddedToken		= ReadStringElement(ePARAMS,ELEMENT_USE_EMBEDDED_TOKEN, false, DEF_VALUE_FLAG, DEF_VALUE_USE_EMBEDDED_TOKEN);
				// A missing <useEmbeddedToken> gives "False". Otherwise Boolean.Parse accepts
				// "true" or "false" in any case and throws on anything else.
				reqData.EmbeddedToken		= Boolean.Parse(useEmbeddedToken);

				// load Sending Token Type
				string tokenSendingType		= ReadStringElement(ePARAMS,ELEMENT_SENDING_TOKEN_TYPE, false, DEF_VALUE_IN_TOKEN_TYPE, DEF_VALUE_IN_TOKEN_TYPE);

				// make a note
				Console.WriteLine(String.Format(
@"RequestType         {0}
Endpoint:           {1}
RequestedTokenType: {2}
SendingTokenType:   {3}
AppliesTo:          {4}
==========================================
",
							reqData.RequestType, reqData.Endpoint.TransportAddress,
							(reqData.RequestedTokenType != null) ? reqData.RequestedTokenType : "-",
							tokenSendingType,
							(reqData.AppliesTo != null) ? reqData.AppliesTo : USER_TOKEN_TYPE_NULL));

				// read depended <sendingTokenAuxiliaryData> element
				switch (tokenSendingType.ToUpper())
					{
					// Each branch reads <sendingTokenAuxiliaryData> in its own way. A missing aux
					// element throws in CheckAuxilaryDataNode, except for the NULL type, which
					// sends no token.
					case USER_TOKEN_TYPE_USERNAME:
							reqData.SendingToken = ProcessUserNameToken(ePARAMS[ELEMENT_SENDING_TOKEN_AUXILARY_DATA]);
							break;

					case USER_TOKEN_TYPE_UID:
						reqData.SendingToken = ProcessUIDToken(ePARAMS[ELEMENT_SENDING_TOKEN_AUXILARY_DATA]);
						break;

					case USER_TOKEN_TYPE_KERBEROS:
						reqData.SendingToken = ProcessKerberosToken(ePARAMS[ELEMENT_SENDING_TOKEN_AUXILARY_DATA]);
						break;

					case USER_TOKEN_TYPE_X509:
						reqData.SendingToken = ProcessX509Token(ePARAMS[ELEMENT_SENDING_TOKEN_AUXILARY_DATA]);
						break;

					case USER_TOKEN_TYPE_TEST_CUSTOM:
						reqData.SendingToken = ProcessTestCustomToken(ePARAMS[ELEMENT_SENDING_TOKEN_AUXILARY_DATA]);
						break;

					case USER_TOKEN_TYPE_NULL:
						reqData.SendingToken = null;
						break;

					default:
						{
						throw new Exception("SampleStsClient.Load: Invalid value '" + tokenSendingType + "' for element <sendingTokenType>");
						}
					}

				// check existence of depended element <AuthenticateObjects>
				XmlElement eAUTH_GROUP = ePARAMS[ELEMENT_AUTH_GROUP];
				// The authentication group runs after the sending token has been chosen and only
				// when the element has children; otherwise authObject stays null and no client
				// certificate is set.
				if (eAUTH_GROUP != null && eAUTH_GROUP.HasChildNodes)
					{
					ProcessAuthenticationGroup(eAUTH_GROUP);
				}

				#region Reads Claims of Request (<claims> element)

				// read depended <claims> element
				XmlElement eCLAIMS = ePARAMS[ELEMENT_CLAIMS];
				if (eCLAIMS != null)
				{
					// <claims> and <requestParameters> share ProcessClaims and differ only in the
					// child element name and the printed heading.
					reqData.Claims = ProcessClaims(eCLAIMS, "Claims", ELEMENT_CLAIM_NAME);
				}

				#endregion

				#region Reads Request parameters (<requestParameters> element)

				// read depended <requestParameters> element
				XmlElement eREQUEST_PARAMETERS = ePARAMS[ELEMENT_REQUEST_PARAMETERS];
				if (eREQUEST_PARAMETERS != null)
				{
					reqData.RequestParameters = ProcessClaims(eREQUEST_PARAMETERS, "RequestParameters", ELEMENT_REQUEST_PARAMETER_NAME);
				}

				#endregion
			}
    

			/// <summary>
			/// Builds a name-to-text Hashtable from the matching child elements and prints each
			/// pair. It returns null for a null node and also when no child matched, so callers
			/// never see an empty dictionary.
			/// </summary>
			private IDictionary ProcessClaims(XmlNode nodeClaims, string name, string elementName)
				{
				if (nodeClaims == null)
					{
					return null;
				}

				Hashtable claims = new Hashtable();
				Console.WriteLine(name + ":\r\n==========================================");
				foreach (XmlNode claim in nodeClaims.ChildNodes)
					{
					// Children with other names, comments and text nodes are skipped without
					// error.
					if (claim.LocalName != elementName)
						{
						continue;
					}

					XmlAttribute attrName = claim.Attributes[ATTR_NAME];
					// Each kept element needs a non-empty name attribute, or a FormatException is
					// thrown.
					if (attrName == null || attrName.Value.Length == 0)
						{
						throw new FormatException("Invalid element " + claim.OuterXml);
					}

					Console.WriteLine(String.Format("{0, -20} {1}", attrName.Value, claim.InnerText));
					// Hashtable.Add throws ArgumentException when the same name appears twice, so
					// duplicate claims or parameters stop Load.
					claims.Add(attrName.Value, claim.InnerText);
				}
				if (claims.Count == 0)
					{
					Console.WriteLine("     Empty");
				}

				Console.WriteLine("==========================================\r\n");

				return (claims.Count > 0) ? claims : null;
			}
    

			/// <summary>
			/// Scans the group's children for TLS authentication. A WSSE child throws immediately,
			/// and other children are ignored. When several TLS children appear, the last one
			/// processed replaces authObject and ClientCertificate.
			/// </summary>
			private void ProcessAuthenticationGroup(XmlElement nodeAuthGroup)
				{
				// Only a null check; its message names <sendingTokenAuxiliaryData> even when
				// called for the authentication group.
				CheckAuxilaryDataNode(nodeAuthGroup);

				Console.WriteLine("Authentication object:");

				foreach (XmlNode childNode in nodeAuthGroup.ChildNodes)
					{
					switch (childNode.LocalName)
						{
						case ELEMENT_WSSE_AUTH:
							throw new ArgumentException("WSEE Authentication is unsupported");

						case ELEMENT_TLS_AUTH:
							Console.WriteLine("TLS Authentication");

							// A <TLSAuthentication> element is read like X.509 aux data, with
							// storeLocation, storeName and subjectName children, so
							// ProcessX509Token can be reused and its result cast.
							X509SecurityToken tokenX509 = (X509SecurityToken)ProcessX509Token((XmlElement)childNode);
							authObject = new TlsAuthentication(tokenX509.Certificate);
							// The same certificate is stored both in authObject for Run and in
							// reqData for the EnhancedStsClient configuration.
							reqData.ClientCertificate = tokenX509.Certificate;

							Console.WriteLine("  " + tokenX509.Certificate.FriendlyName  + "\r\n");
							break;

						default:
							continue;
						}
					}

                // Reached only when the group had children; if none of them was a TLS element,
                // this throws.
                if (authObject == null)
					{
					throw new Exception("Authentication object is not found.");
				}

				Console.WriteLine("==========================================");
			}
    

			private void CheckAuxilaryDataNode(XmlElement nodeAuxilaryData)
				{
				if (nodeAuxilaryData == null)
					{
					throw new Exception("SampleStsClient.Load: Invalid fomat of XML file. Element <sendingTokenAuxiliaryData> is not found.");
				}
			}


			/// <summary>
			/// Reads &lt;userName&gt; and builds a username token without a real password. The
			/// child element is read with isNullable false, so a missing one yields null, which
			/// GetUIDToken rejects.
			/// </summary>
			private SecurityToken ProcessUIDToken(XmlElement nodeAuxilaryData)
				{
				CheckAuxilaryDataNode(nodeAuxilaryData);

				// read user name
				string userName = ReadStringElement(nodeAuxilaryData, ELEMENT_UN_TOKEN_USER_NAME, false, null, null);

				return GetUIDToken(userName);
			}

			/// <summary>
			/// A missing &lt;userPassword&gt; yields null, which is passed on to the token
			/// unchecked; only the user name is validated.
			/// </summary>
			private SecurityToken ProcessUserNameToken(XmlElement nodeAuxilaryData)
				{
				CheckAuxilaryDataNode(nodeAuxilaryData);

				// read user name
				string userName = ReadStringElement(nodeAuxilaryData, ELEMENT_UN_TOKEN_USER_NAME, false, null, null);

				// read user password
				string userPwd = ReadStringElement(nodeAuxilaryData, ELEMENT_UN_TOKEN_USER_PASSWORD, false, null, null);

				return GetUserNameToken(userName, userPwd);
			}

			/// <summary>
			/// The target principal is validated in GetKerberosToken, and constructing the token
			/// there acquires the Kerberos ticket.
			/// </summary>
			private SecurityToken ProcessKerberosToken(XmlElement nodeAuxilaryData)
				{
				CheckAuxilaryDataNode(nodeAuxilaryData);

				// read Target Principal
				string targetPrincipal = ReadStringElement(nodeAuxilaryData, ELEMENT_KERB_TOKEN_TARGET_PRINCIPAL, 
															false, null, null);

				return GetKerberosToken(targetPrincipal);
			}

			/// <summary>
			/// All three values are required, and a missing child yields null, which GetX509Token
			/// rejects with ArgumentNullException.
			/// </summary>
			private SecurityToken ProcessX509Token(XmlElement nodeAuxilaryData)
				{
				CheckAuxilaryDataNode(nodeAuxilaryData);

				// read Store Location
				string storeLocation = ReadStringElement(nodeAuxilaryData, ELEMENT_X509_TOKEN_STORE_LOCATION,	
															false, null, null);

				// read Store Name
				string storeName = ReadStringElement(nodeAuxilaryData, ELEMENT_X509_TOKEN_STORE_NAME, 
															false, null, null);

				// read Subject Name
				string subjName = ReadStringElement(nodeAuxilaryData, ELEMENT_X509_TOKEN_SUBJECT_NAME, 
															false, null, null);

				return GetX509Token(storeLocation, storeName, subjName);
			}

			private SecurityToken ProcessTestCustomToken(XmlElement nodeAuxilaryData)
				{
				CheckAuxilaryDataNode(nodeAuxilaryData);

				// read user name
				string userName = ReadStringElement(nodeAuxilaryData, ELEMENT_UN_TOKEN_USER_NAME, false, null, null);

				return GetTestCustomXmlToken(userName);
			}


			/// <summary>
			/// The fixed one-space password lets the UID token go through the same UsernameToken
			/// type as a real user name and password.
			/// </summary>
			private SecurityToken GetUIDToken(String userName)
				{
				if (userName == null || userName.Trim().Length == 0)
					{
					throw new ArgumentNullException(ELEMENT_UN_TOKEN_USER_NAME);
				}

				Console.WriteLine(String.Format(
@"User Name: {0}
==========================================
", userName));

				return new UsernameToken(userName, " ", PasswordOption.SendPlainText);
			}

			private SecurityToken GetUserNameToken(String userName, String userPwd)
				{
				if (userName == null || userName.Trim().Length == 0)
					{
					throw new ArgumentNullException(ELEMENT_UN_TOKEN_USER_NAME);
				}

				Console.WriteLine(String.Format(
@"User Name: {0}
==========================================
", userName));

				// SendPlainText puts the password into the token as clear text rather than a
				// digest.
				return new UsernameToken(userName, userPwd, PasswordOption.SendPlainText);
			}

			private SecurityToken GetKerberosToken(String targetPrincipal)
				{
				if (targetPrincipal == null || targetPrincipal.Trim().Length == 0)
					{
					throw new ArgumentNullException(ELEMENT_KERB_TOKEN_TARGET_PRINCIPAL);
				}

				Console.WriteLine(String.Format(
@"Target Principal: {0}
==========================================
", targetPrincipal));

				// Get Kerberos TGS ticket
				return new KerberosToken(targetPrincipal);
			}

			/// <summary>
			/// Maps "LOCALMACHINE" or "CURRENTUSER", in any case, to the store location enum; any
			/// other text throws ArgumentException.
			/// </summary>
			private StoreLocation ConvertX509StoreLocation(string storeLocation)
				{
				switch	(storeLocation.ToUpper())
					{
					case VALUE_X509_STORE_LOCATION_LOCAL_MACHINE:
						return StoreLocation.LocalMachine;

					case VALUE_X509_STORE_LOCATION_CURRENT_USER:
						return StoreLocation.CurrentUser;
	
					default:
						{
						throw new ArgumentException("Unsupported location of the X.509 certificate store");
					}
				}
			}

			/// <summary>
			/// Maps short store names to the framework enum. "CA" becomes CertificateAuthority and
			/// "TRUST" becomes TrustedPeople; any other text throws ArgumentException.
			/// </summary>
			private StoreName ConvertX509StoreName(string storeName)
				{
				switch	(storeName.ToUpper())
					{
					case VALUE_X509_STORE_NAME_CA:
						return StoreName.CertificateAuthority;
					case VALUE_X509_STORE_NAME_MY:
						return StoreName.My;
					case VALUE_X509_STORE_NAME_ADDRESS_BOOK:
						return StoreName.AddressBook;
					case VALUE_X509_STORE_NAME_ROOT:
						return StoreName.Root;
					case VALUE_X509_STORE_NAME_TRUST:
						return StoreName.TrustedPeople;
					case VALUE_X509_STORE_NAME_DISALLOWED:
						return StoreName.Disallowed;
					default:
						{
						throw new ArgumentException("Unsupported name of the X.509 certificate store.");
					}
				}
			}

			/// <summary>
			/// Opens the named store read-only, takes the first certificate whose subject matches,
			/// and wraps it in an X.509 security token. The store is closed in the finally block on
			/// both success and failure.
			/// </summary>
			private SecurityToken GetX509Token(String storeLocation, String storeName, String subjName)
				{
				if (storeLocation == null || storeLocation.Trim().Length == 0)
					{
					throw new ArgumentNullException(ELEMENT_X509_TOKEN_STORE_LOCATION);
				}
				if (storeName == null || storeName.Trim().Length == 0)
					{
					throw new ArgumentNullException(ELEMENT_X509_TOKEN_STORE_NAME);
					}
				if (subjName == null || subjName.Trim().Length == 0)
					{
					throw new ArgumentNullException("subjName");
				}


				Console.WriteLine(String.Format(
@"Store Location: {0}
Store Name    : {1}
Subject Name  : {2}
==========================================
", storeLocation, storeName, subjName));

				// Both conversions run inside the try, so an unsupported name or location throws
				// before any store is opened, and the finally block then sees a null store.
				X509Store store = null;
				X509SecurityToken token = null;
				try
					{
					// open store
					store = new X509Store(ConvertX509StoreName(storeName),
                                    ConvertX509StoreLocation(storeLocation));

					store.Open(OpenFlags.ReadOnly);

					// search for a certificate by subject ( first one )
					X509Certificate2Collection certs = store.Certificates.Find(
								X509FindType.FindBySubjectName, 
								subjName, 
								false );
					// The validOnly argument is false, so expired or untrusted certificates are
					// also returned. FindBySubjectName matches on part of the subject name, so
					// with several matches the first one in store order is used.
					if (certs.Count > 0)
						{
						// certificate found
						token = new X509SecurityToken(certs[0]);
						}
						else
						{
						throw new ArgumentException("No Certificate was found for Subject Name " + subjName);
					}
				}
				finally
					{
					if (store != null)
						store.Close();
					}

				return token;
			}

			/// <summary>
			/// Builds the custom XML token from the user name alone.
			/// </summary>
			private SecurityToken GetTestCustomXmlToken(String userName)
				{
				if (userName == null || userName.Trim().Length == 0)
					{
					throw new ArgumentNullException(ELEMENT_UN_TOKEN_USER_NAME);
				}

				Console.WriteLine(String.Format(
@"User Name: {0}
==========================================
", userName));

                return new com.eldavex.Security.Tokens.TestCustomXmlToken.TestCustomXmlToken(userName);
			}

			#region Error Handling

			/// <summary>
			/// Prints the exception and its inner exceptions between marker lines. It is static so
			/// Main can call it without a client instance.
			/// </summary>
			protected static void Error(Exception e)
				{
				Console.WriteLine("****** Exception Raised ******");

					StringBuilder sb = new StringBuilder();

						ProcessException(e, sb);

					Console.WriteLine(sb.ToString());

				Console.WriteLine("******************************");
			}

			/// <summary>
			/// Appends a description of e to sb and recurses into inner exceptions. A null
			/// exception appends nothing, which ends the recursion.
			/// </summary>
			private static void ProcessException(Exception e,  StringBuilder sb)
				{
				if (e != null)
					{
					// For a WebException that carries a response, the response body is read as
					// UTF-8, which can hold the SOAP fault text. This branch appends neither inner
					// exceptions nor the stack trace.
					if (e is WebException)
						{
						WebException     wEx = e as WebException;
						if (wEx.Response != null)
							{
							WebResponse webResp = wEx.Response;

							Stream stream = webResp.GetResponseStream();
							if (stream.CanRead)
								{
								StreamReader streamReader = new StreamReader(stream, System.Text.Encoding.UTF8);
								string soapFaultDetails = streamReader.ReadToEnd();

								sb.Append("Web Exception Occured: " + soapFaultDetails);					
								}

							else
								{
								sb.Append("Web Exception Occured: "+ e);					
								}
							}

						else
							{
							sb.Append("Web Exception Occured: "+ e);					
							}
						}

					else
						{
						if (e is SoapException)
							{
							SoapException soapE = e as SoapException;
							sb.Append("System.Web.Services.Protocols.SoapException:");
							sb.Append(Environment.NewLine);
							// SoapException.Code is the qualified fault code, such as a Client or
							// Server fault, printed before the message.
							sb.Append("SOAP-Fault code: " + soapE.Code.ToString());
							sb.Append(Environment.NewLine);
							sb.Append("Message: ");
							sb.Append(soapE.Message);
							}

						else
							{
							sb.Append(e.GetType().FullName);
							sb.Append(": ");
							sb.Append(e.Message);
							}

						// Inner exceptions nest inside the outer text: " ---> ", then the inner
						// description, then an end marker. The outer stack trace comes last.
						if (e.InnerException != null)
							{
							sb.Append(" ---> ");
							ProcessException(e.InnerException, sb);
							sb.Append(Environment.NewLine);
							sb.Append("--- End of Inner Exception ---");
							}

						if (e.StackTrace != null)
							{
							sb.Append(Environment.NewLine);
							sb.Append(e.StackTrace);
							}
						}
    			}
			}
			#endregion

			/// <summary>
			/// Shown by Main when the arguments are missing.
			/// </summary>
			private const string ERR_FORMAT_MSG = 
				"Invalid format of command line arguments." + 
				"\r\nYou should enter path to XML file with input parameters." +
				"\r\n";

			/// <summary>
			/// Entry point
			/// </summary>
			[MTAThread]
			private static int Main(string[] args)
				{
				try
					{
					// The first argument is the XML path, or "e" followed by the path. Example:
					// "e" alone has length 1 and fails the check, while "e p.xml" passes.
					if (args.Length < 1 || (args[0].Equals("e") && args.Length < 2))
						{
						throw new ArgumentException(ERR_FORMAT_MSG);
						}
					}
				catch (Exception ex)
					{
					Console.WriteLine(ex.Message);
					Console.WriteLine("Press [Enter] to finish...");
					Console.ReadLine();
					// An exit code of -1 means bad arguments, -2 means an exception escaped Run,
					// and otherwise Run's own result is returned.
					return -1;
					}

				SampleStsClient	client = null;
				int				result = 0;

				string fileName;

				// The comparison is case-sensitive, so "E" is taken as a file name.
				if (args[0].Equals("e"))
					{
					Console.WriteLine("Enhanced Client");
					client = new EnhancedStsClient();
					fileName = args[1];
					}
				else
					{
					client = new SampleStsClient();
					fileName = args[0];
					}

				try
					{
					// Run already catches its own exceptions and returns -2; this catch covers
					// anything that escapes an overriding Run.
					result = client.Run(fileName);
				}
				catch (Exception ex)
					{
					SampleStsClient.Error(ex);
					result = -2;
				}

				Console.WriteLine();

				return result;
			}

			/// <summary>
			/// Loads the parameters, sends the request with the shared service client using reqData
			/// and authObject, prints the sent SOAP if reqData holds it, and prints the returned
			/// token. It returns 0 on success and -2 after printing any exception.
			/// </summary>
			public virtual int Run(string filePathWithInputParams)
				{
				int result = 0;

				RequestSecurityTokenResponse rstr = null;

				try
					{
					// makes client settings
					Load(filePathWithInputParams);

					// send request
					rstr = CustomXmlSecTokenServiceClient.ProcessSecurityToken(reqData, authObject);

					// show sent request
					if (reqData.SentMessage != null)
						{
						Console.WriteLine("===== Sent SOAP to STS server ============\r\n");
						Console.WriteLine(reqData.SentMessage.DocumentElement.OuterXml);
						}

					// show result
					Console.WriteLine("===== Returned Security Token ============\r\n");
					if (rstr != null)
						{
						if (rstr.RequestedSecurityToken != null && rstr.RequestedSecurityToken.SecurityToken != null)
							{
							SecurityToken token = rstr.RequestedSecurityToken.SecurityToken;
							Console.WriteLine(String.Format("TokenType: '{0}'\r\n", token.TokenType));
							XmlDocument xmlDoc = new XmlDocument();
							XmlElement elem = token.GetXml(xmlDoc);
							// GetXml builds the token's XML within xmlDoc, and WriteTo writes it
							// unindented to the console.
							elem.WriteTo(new XmlTextWriter(Console.Out));

							if  (token.Identity != null)
								{
								Console.WriteLine();
								Console.WriteLine("Identity = " + token.Identity.Name + "\r\n");
								}
							}
						else
							{
							Console.WriteLine("rstr.RequestedSecurityToken.SecurityToken is NULL");
							}

						// Only a VALIDATE request prints the status extracted from the response;
						// ISSUE responses skip this block.
						if (reqData.RequestType == "VALIDATE")
							{
							Console.WriteLine("===== Returned Validate Status ============\r\n");
							WstStatus status = CustomXmlSecTokenServiceClient.GetValidateStatus(rstr);
							if (status != null)
								{
								Console.WriteLine(status.IsStatusValid.ToString());
								}
							else
								{
								Console.WriteLine("Validate Status is NULL");
								}
							}
						}
						else
						{
						Console.WriteLine("RSTR is NULL");
						}

					Console.WriteLine("==========================================\r\n");
					}
					catch(Exception ex)
						{
						SampleStsClient.Error(ex);
						result = -2;
					}

				return result;
				}
		}

		//*************************************

		internal class EnhancedStsClient : SampleStsClient
			{
			/// <summary>
			/// Sends the same loaded request through STSClient instead of the static service
			/// client, configured from reqData. authObject is not passed, and TLS relies on
			/// ClientCertificate in the configuration. It returns 0 or -2 like the base Run.
			/// </summary>
			public override int Run(string filePathWithInputParams)
				{
				try
					{
					// makes client settings
					Load(filePathWithInputParams);

					STSClient cl = new STSClient(
						new STSClientConfiguration
						{
						stsEndpoint         = reqData.Endpoint,
						appliesTo           = reqData.AppliesTo,
						outTokenType        = reqData.RequestedTokenType,
						embeddedToken       = reqData.EmbeddedToken,
						clientCertificate   = reqData.ClientCertificate,
						requestParameters   = reqData.RequestParameters
						});

		            // Load allows only ISSUE or VALIDATE, so the else branch below always means
		            // VALIDATE.
		            if ("ISSUE".Equals(reqData.RequestType))
                            {
                            SecurityToken t;
                            // The sending token is unpacked into what each IssueToken overload
                            // takes: the certificate for X.509, the identity name for Kerberos,
                            // and name and password for UsernameToken. UID tokens are
                            // UsernameTokens, so they send their one-space password.
                            if (reqData.SendingToken is X509SecurityToken)
                                {
                                X509SecurityToken x = (X509SecurityToken)reqData.SendingToken;
                                t = cl.IssueToken(x.Certificate);
                                }
                            else if (reqData.SendingToken is KerberosToken)
                                {
                                KerberosToken x = (KerberosToken)reqData.SendingToken;
                                t = cl.IssueToken(x.Identity.Name);
                                }
                            else if (reqData.SendingToken is UsernameToken)
                                {
                                UsernameToken x = (UsernameToken)reqData.SendingToken;
                                t = cl.IssueToken(x.Identity.Name, x.Password);
                                }
                            else
                                {
                                // Custom tokens are passed as they are, and so is the null that
                                // the NULL sending type leaves in reqData.
                                t = cl.IssueToken(reqData.SendingToken);
                                }

							Console.WriteLine(String.Format(
@"TokenType: '{0}'
", t.TokenType));
							XmlDocument xmlDoc = new XmlDocument();
							XmlElement elem = t.GetXml(xmlDoc);
							elem.WriteTo(new XmlTextWriter(Console.Out));

							if  (t.Identity != null)
								{
								Console.WriteLine();
								Console.WriteLine("Identity = " + t.Identity.Name + "\r\n");
								}
							}
						else
							{
							// Validation sends the loaded sending token itself and prints only the
							// returned boolean.
							bool result = cl.ValidateToken(reqData.SendingToken);
							Console.WriteLine(String.Format(
"Token Valid: '{0}'\r\n", result));
							}

					return 0;
					}
				catch (Exception ex)
					{
					Error(ex);
					return -2;
					}
				}
			}
		}
