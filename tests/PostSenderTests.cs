/*
 * Tests a PostSender whose settings persist in a per-user registry key and which posts a login,
 * password and document file as a form, returning the response text. The static constructor starts
 * a local upload server on a free loopback port. It then registers this class as the request
 * factory for the fixed upload prefix, so requests to it reach the local server and are captured
 * in lastRequest. Each test's constructor deletes the registry key first, so every test starts
 * from empty settings. Proxy checks read lastRequest after a send.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace POSTSender.Tests
{
	// One class, so that the tests sharing the registry key never run in parallel.
	public class PostSenderTests : IWebRequestCreate
	{
		private const string key = "software\\garvefen\\PostSenderLib";
		private static UploadServer.UploadServer server = new UploadServer.UploadServer();
		private static string address;
		private static HttpWebRequest lastRequest;

		static PostSenderTests()
		{
			// Port 0 makes the operating system choose a free port; its number becomes the server
			// address.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/upload/";
			probe.Stop();
			server.Start(address);
			// The fixed upload address is pointed at the stand-in for this test process.
			WebRequest.RegisterPrefix("https://bus.gov.ru/", new PostSenderTests());
		}

		public PostSenderTests()
		{
			// Passing false makes deletion a no-op when the key is absent, as on a first run.
			Registry.CurrentUser.DeleteSubKeyTree(key, false);
		}

		public WebRequest Create(Uri uri)
		{
			// Every URI under the prefix, whatever its path, maps to the one local address; the
			// request is kept so tests can inspect its proxy afterwards.
			lastRequest = WebRequest.CreateHttp(address);
			return lastRequest;
		}

		private static string Document(string text)
		{
			// GetTempFileName creates a new empty file with a unique name, which the text then
			// fills.
			string fileName = Path.GetTempFileName();
			File.WriteAllText(fileName, text);
			return fileName;
		}

		[Fact]
		public void SaysItsVersionAndAddress()
		{
			Assert.Equal("CompileVersion=1.0.20120705", new PostSender().about());
			Assert.Equal("https://bus.gov.ru/gmu-integration-web/services/upload", new PostSender().getAdress());
		}

		[Fact]
		public void LoginIsRememberedAcrossInstances()
		{
			new PostSender().setLogin("user1");
			Assert.Equal("user1", new PostSender().getLogin());
		}

		[Fact]
		public void ProxySettingsAreRememberedAcrossInstances()
		{
			PostSender sender = new PostSender();
			sender.setUseProxy(true);
			sender.setProxyUser("proxyUser");
			sender.setSaveProxyPassword(true);
			sender.setProxyPassword("pässword");
			PostSender next = new PostSender();
			Assert.True(next.getUseProxy());
			Assert.Equal("proxyUser", next.getProxyUser());
			Assert.Equal("pässword", next.getProxyPassword());
			Assert.True(next.getSaveProxyPassword());
		}

		[Fact]
		public void TurningSavingOffForgetsTheStoredProxyPassword()
		{
			PostSender sender = new PostSender();
			sender.setSaveProxyPassword(true);
			sender.setProxyPassword("x1");
			sender.setSaveProxyPassword(false);
			PostSender next = new PostSender();
			// After saving is turned off, the next instance reads an empty string, not null, as
			// the password.
			Assert.Equal("", next.getProxyPassword());
			Assert.False(next.getSaveProxyPassword());
		}

		[Fact]
		public void ConstructorReadsStoredValuesByItsRules()
		{
			using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(key))
			{
				// Values are written as strings here so the constructor's parsing is checked
				// directly: "yes" must read as true, and a plain string password is returned
				// unchanged.
				registryKey.SetValue("UseProxy", "yes");
				registryKey.SetValue("ProxyPassword", "plain");
			}
			PostSender sender = new PostSender();
			Assert.True(sender.getUseProxy());
			Assert.Equal("plain", sender.getProxyPassword());
			// Bytes that were never protected can't be unprotected.
			using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(key))
			{
				registryKey.SetValue("ProxyPassword", new byte[] { 1, 2, 3 }, RegistryValueKind.Binary);
			}
			Assert.Equal("", new PostSender().getProxyPassword());
		}

		[Fact]
		public void SendDocumentPostsTheFormAndReturnsTheAnswer()
		{
			string answer = new PostSender().sendDocument("user1", "secret", address, null, null, null, 0, Document("<doc>é</doc>"));
			Assert.Equal("login=user1\npassword=secret\ndocument=<doc>é</doc>\n", answer);
			// A given proxy is set on the request with its credentials; the stand-in, on loopback, bypasses it.
			new PostSender().sendDocument("user1", "secret", "https://bus.gov.ru/", "proxyUser", "proxyPass", "proxy.invalid", 3128, Document("<doc/>"));
			// The .invalid top-level domain is reserved and never resolves.
			Assert.Equal(new Uri("http://proxy.invalid:3128/"), lastRequest.Proxy.GetProxy(new Uri("https://bus.gov.ru/")));
			Assert.Equal("proxyPass", ((NetworkCredential)lastRequest.Proxy.Credentials).Password);
		}

		[Fact]
		public void SendDocument2PostsTheSavedLoginToTheFixedAddress()
		{
			PostSender sender = new PostSender();
			sender.setLogin("user2");
			sender.setProxyUser("proxyUser");
			sender.setSaveProxyPassword(true);
			sender.setProxyPassword("proxyPass");
			sender.setUseProxy(true);
			string fileName = Document("<doc/>");
			// A fresh instance is used so login and proxy settings must come from the registry,
			// not from sender's fields.
			Assert.Equal("login=user2\npassword=secret\ndocument=<doc/>\n", new PostSender().sendDocument_2("secret", fileName));
			NetworkCredential credential = (NetworkCredential)lastRequest.Proxy.Credentials;
			Assert.Equal("proxyUser", credential.UserName);
			Assert.Equal("proxyPass", credential.Password);
			// This setting is persisted before the next fresh instance reads it, so that send must
			// have no proxy at all.
			sender.setUseProxy(false);
			Assert.Equal("login=user2\npassword=secret\ndocument=<doc/>\n", new PostSender().sendDocument_2("secret", fileName));
			Assert.Null(lastRequest.Proxy);
		}

		[Fact]
		public void MissingDocumentThrowsAndPostsNothing()
		{
			// The count is taken first so the test proves the exception is raised before any
			// request reaches the server; the GUID name guarantees the file does not exist.
			int posts = server.posts;
			string fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
			Assert.Throws<FileNotFoundException>(() => new PostSender().sendDocument("user1", "secret", address, null, null, null, 0, fileName));
			Assert.Equal(posts, server.posts);
		}
	}
}
