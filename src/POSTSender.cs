/*
 * Uploads an XML file to a fixed web-service endpoint as a multipart form POST that also carries a
 * login and password, and keeps the user's login and proxy settings under a per-user registry key.
 * The constructor loads those settings. Each setter updates its field and, except for the
 * save-password flag, writes to the same key. sendDocument_2 combines the stored settings with a
 * caller-supplied password and delegates to sendDocument, which builds the body, chooses the
 * proxy, sends the request and returns the response text. The proxy password is stored
 * DPAPI-protected for the current Windows user, and the save flag is inferred at load time rather
 * than stored.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace POSTSender
{	
	/// <summary>
	/// The fixed GUID gives the interface a stable COM identity; changing it changes what COM
	/// clients bind to.
	/// </summary>
	[Guid("3A236687-656C-4CE2-9CBC-8E4CC7AB4497")]
	public interface IPostSender
	{
		string sendDocument(string login, string password, string adress, string proxyLogin, string proxyPassword, string proxyAdress, int proxyPort, string fileName);
		string sendDocument_2(string password, string fileName);
		string getLogin();
		string getProxyUser();
		string getProxyPassword();
		bool getSaveProxyPassword();
		bool getUseProxy();
		void setLogin(string login);
		void setProxyUser(string user);
		void setProxyPassword(string password);
		void setSaveProxyPassword(bool saveFlag);
		void setUseProxy(bool useFlag);
		string about();
	}
	[Guid("B3479A30-5847-48B2-87E8-FDF2FF777399")]
	public class PostSender : IPostSender
	{
		private string login = "";
		private string proxyUser = "";
		private string proxyPassword = "";
		private string proxyHost = "";
		private const string adress = "https://bus.gov.ru/gmu-integration-web/services/upload";
		/// <summary>
		/// Not written to the registry; the constructor sets it only by finding a non-empty stored
		/// password.
		/// </summary>
		private bool saveProxyPassword;
		private bool useProxy;

		public PostSender()
		{
			// CreateSubKey opens or creates the key, so on a first run no values exist and every
			// field keeps its initializer default.
			RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("software\\garvefen\\PostSenderLib");
			if (registryKey.GetValue("UserName") != null)
			{
				this.login = registryKey.GetValue("UserName").ToString();
			}
			if (registryKey.GetValue("UseProxy") != null)
			{
				// Any stored value other than "0" enables the proxy; setUseProxy only ever writes
				// "1" or "0".
				this.useProxy = (registryKey.GetValue("UseProxy").ToString() != "0");
			}
			else
			{
				this.useProxy = false;
			}
			if (registryKey.GetValue("ProxyUser") != null)
			{
				this.proxyUser = registryKey.GetValue("ProxyUser").ToString();
			}
			object storedProxyPassword = registryKey.GetValue("ProxyPassword");
			if (storedProxyPassword != null)
			{
				// A binary value is treated as a DPAPI blob; a value of any other type is taken as
				// plain text.
				byte[] protectedPassword = storedProxyPassword as byte[];
				if (protectedPassword != null)
				{
					try
					{
						// Unprotect succeeds only for the Windows user who protected the data; on
						// failure the password becomes empty, which also leaves saving off.
						this.proxyPassword = Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedPassword, null, DataProtectionScope.CurrentUser));
					}
					catch (CryptographicException)
					{
						this.proxyPassword = "";
					}
				}
				else
				{
					this.proxyPassword = storedProxyPassword.ToString();
				}
			}
			if (this.proxyPassword != "")
			{
				this.saveProxyPassword = true;
			}
			registryKey.Close();
		}

		public string about()
		{
			return "CompileVersion=1.0.20120705";
		}

		/// <summary>
		/// Only the password comes from the caller; the login and proxy settings come from the
		/// fields.
		/// </summary>
		public string sendDocument_2(string password, string fileName)
		{
			if (this.useProxy)
			{
				// proxyHost is empty, so sendDocument uses the default proxy with these credentials.
				return this.sendDocument(this.login, password, adress, this.proxyUser, this.proxyPassword, this.proxyHost, 0, fileName);
			}
			return this.sendDocument(this.login, password, adress, null, null, null, 0, fileName);
		}

		public string sendDocument(string login, string password, string adress, string proxyLogin, string proxyPassword, string proxyAdress, int proxyPort, string fileName)
		{
			string document = "";
			// The whole file is decoded as UTF-8 and embedded as text in the form part, so it must
			// be UTF-8 encoded.
			using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				byte[] buffer = new byte[stream.Length];
				stream.Read(buffer, 0, (int)stream.Length);
				document = Encoding.UTF8.GetString(buffer);
			}
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(adress);
			// This boundary must match the delimiter lines written below; the final delimiter adds
			// a trailing "--" to close the body.
			request.ContentType = "multipart/form-data; boundary=_N-xfvnZWpeN9_oiHLhkYN0XpVlWtm1guiKS0a";
			request.Method = "POST";
			request.KeepAlive = true;
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("--_N-xfvnZWpeN9_oiHLhkYN0XpVlWtm1guiKS0a");
			sb.AppendLine("Content-Disposition: form-data; name=\"login\"");
			sb.AppendLine();
			sb.AppendLine(login);
			sb.AppendLine("--_N-xfvnZWpeN9_oiHLhkYN0XpVlWtm1guiKS0a");
			sb.AppendLine("Content-Disposition: form-data; name=\"password\"");
			sb.AppendLine();
			sb.AppendLine(password);
			sb.AppendLine("--_N-xfvnZWpeN9_oiHLhkYN0XpVlWtm1guiKS0a");
			sb.AppendLine("Content-Disposition: form-data; name=\"document\"; filename=\"none\"");
			sb.AppendLine("Content-Type: text/xml");
			sb.AppendLine();
			sb.AppendLine(document);
			sb.AppendLine("--_N-xfvnZWpeN9_oiHLhkYN0XpVlWtm1guiKS0a--");
			// A given proxy address is used with the given port; without one, the instance flag
			// picks the default proxy or none.
			if (!string.IsNullOrEmpty(proxyAdress))
			{
				request.Proxy = new WebProxy(proxyAdress, proxyPort);
				request.Proxy.Credentials = new NetworkCredential(proxyLogin, proxyPassword);
			}
			else if (this.useProxy)
			{
				// Keeps the request's default proxy and only supplies credentials for it.
				request.Proxy.Credentials = new NetworkCredential(proxyLogin, proxyPassword);
			}
			else
			{
				// A null proxy makes the request connect directly, bypassing any system proxy.
				request.Proxy = null;
			}
			byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
			// ContentLength is the UTF-8 byte count, not the character count; for example, a
			// 10-character Cyrillic login adds 20 bytes.
			request.ContentLength = bytes.Length;
			using (Stream requestStream = request.GetRequestStream())
			{
				requestStream.Write(bytes, 0, bytes.Length);
				requestStream.Close();
			}
			string text = "";
			// GetResponse throws WebException on an error status, so server errors reach the
			// caller as exceptions.
			using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
			{
				text = reader.ReadToEnd();
				request.GetResponse().Close();
				return text;
			}
		}

		public string getLogin()
		{
			return this.login;
		}

		public string getProxyUser()
		{
			return this.proxyUser;
		}

		public string getProxyPassword()
		{
			return this.proxyPassword;
		}

		public string getAdress()
		{
			return adress;
		}

		public void setLogin(string login)
		{
			this.login = login;
			RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("software\\garvefen\\PostSenderLib");
			registryKey.SetValue("UserName", login);
			registryKey.Close();
		}

		public void setProxyUser(string user)
		{
			this.proxyUser = user;
			RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("software\\garvefen\\PostSenderLib");
			registryKey.SetValue("ProxyUser", user);
			registryKey.Close();
		}

		/// <summary>
		/// The in-memory password always changes, but it reaches the registry only while saving is
		/// on.
		/// </summary>
		public void setProxyPassword(string password)
		{
			this.proxyPassword = password;
			if (this.saveProxyPassword)
			{
				RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("software\\garvefen\\PostSenderLib");
				// A null password is stored as an empty one, so a later load sees saving as off.
				byte[] protectedPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(password ?? ""), null, DataProtectionScope.CurrentUser);
				registryKey.SetValue("ProxyPassword", protectedPassword, RegistryValueKind.Binary);
				registryKey.Close();
			}
		}

		public void setSaveProxyPassword(bool saveFlag)
		{
			if (!saveFlag)
			{
				// This clears the password in memory and, while saving is still on, in the registry.
				this.setProxyPassword("");
			}
			// Turning saving on writes nothing; the password is persisted only at the next
			// setProxyPassword call.
			this.saveProxyPassword = saveFlag;
		}

		public void setUseProxy(bool useFlag)
		{
			this.useProxy = useFlag;
			RegistryKey registryKey = Registry.CurrentUser.CreateSubKey("software\\garvefen\\PostSenderLib");
			if (this.useProxy)
			{
				registryKey.SetValue("UseProxy", "1");
			}
			else
			{
				registryKey.SetValue("UseProxy", "0");
			}
			registryKey.Close();
		}

		public bool getSaveProxyPassword()
		{
			return this.saveProxyPassword;
		}

		public bool getUseProxy()
		{
			return this.useProxy;
		}
	}
}
