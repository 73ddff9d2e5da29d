/*
 * Tests ResponseBase through TestModule, whose DoServe records the path ServeFile resolved instead
 * of sending anything. Each test instance builds a random temporary web root and sets the static
 * ConfigInformation in its constructor, and Dispose deletes that root. Serve drives ServeFile with
 * a given path and Authorization value. Receive captures over a loopback socket pair what the
 * error, challenge and redirect methods send.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using MohicanCommon;

namespace MohicanCommon.Tests
{
	/// <summary>
	/// The caller's part: a module that records the file it is asked to serve
	/// </summary>
	public class TestModule : ResponseBase
	{
		/// <summary>
		/// Holds the full path ServeFile passed to DoServe, so tests can check how the query path
		/// was resolved.
		/// </summary>
		public string ServedFile;
		/// <summary>
		/// When set, DoServe throws, letting a test see how ServeFile reports a module failure.
		/// </summary>
		public bool Fail;

		public override SendRetVal DoServe(ModuleDataExchange ModDatExch)
		{
			if(Fail)
				throw new InvalidOperationException();
			ServedFile = FileName;
			return SendRetVal.OK;
		}

		/// <summary>
		/// Public wrappers that let tests call these ResponseBase methods directly.
		/// </summary>
		public bool MovedPermanently(string NewLocation, string Host, string ServerSoftwareName)
		{
			return ServeMovedPermanentlyWarning(NewLocation, Host, ServerSoftwareName);
		}

		public string ContentType(string Name)
		{
			return GetContentType(Name);
		}
	}

	/// <summary>
	/// ConfigInformation is static: every test that sets it stays in this one class, whose tests never run in parallel
	/// </summary>
	public class ResponseBaseTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own root under the
		/// temp folder.
		/// </summary>
		private string m_Root;
		private TestModule m_Module = new TestModule();

		public ResponseBaseTests()
		{
			m_Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(m_Root + "/sub");
			// Fixtures for the rule tests: a dot-file, an .exe, and a sub folder whose index.html
			// is found through DefaultPage.
			foreach(string Name in new string[] { "/a.html", "/a.txt", "/.hidden", "/proxy.exe", "/sub/index.html" })
				File.WriteAllText(m_Root + Name, "a");

			ConfigInformation.WWWRoot = m_Root;
			ConfigInformation.ErrorPages = Path.Combine(AppContext.BaseDirectory, "ErrorPages");
			// Null here is the baseline. The extension tests replace it with a one-entry list.
			ConfigInformation.AllowedFileExtensions = null;
			ConfigInformation.DefaultPage = "index.html";
			ConfigInformation.SendTimeOutInMilliSeconds = 5000;
			ConfigInformation.MimeHash = new Hashtable();
			// Only html is mapped, so any other extension shows the fallback type.
			ConfigInformation.MimeHash["html"] = "text/html";
		}

		public void Dispose()
		{
			// Recursive, since the tree includes the sub folder and any !Auth.conf written there.
			Directory.Delete(m_Root, true);
		}

		private SendRetVal Serve(string QueryFile, string Authorization)
		{
			ModuleDataExchange ModDatExch = new ModuleDataExchange();
			ModDatExch.ReqInfo.CommandQueryFile = QueryFile;
			ModDatExch.ReqInfo.ParamAuthorization = Authorization;
			return m_Module.ServeFile(ModDatExch);
		}

		/// <summary>
		/// Sends through the module on the server side of a loopback connection; returns what the client receives, which must end with the page
		/// </summary>
		private string Receive(int Code, Func<bool> Send)
		{
			// Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
			TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
			Listener.Start();
			using(TcpClient Client = new TcpClient())
			{
				Client.Connect(IPAddress.Loopback, ((IPEndPoint)Listener.LocalEndpoint).Port);
				using(Socket Server = Listener.AcceptSocket())
				{
					m_Module.SetSocket = Server;
					Assert.True(Send());
					// Shutting down the send side ends the client's stream, so ReadToEnd returns
					// once everything has arrived.
					Server.Shutdown(SocketShutdown.Send);
				}
				Listener.Stop();
				string Response = new StreamReader(Client.GetStream()).ReadToEnd();
				// The body must be the error page file byte for byte, after the blank line that
				// ends the header.
				Assert.EndsWith("\r\n\r\n" + File.ReadAllText(ConfigInformation.ErrorPages + "/" + Code + ".html"), Response);
				return Response;
			}
		}

		/// <summary>
		/// "/sub" names a folder, so DefaultPage is appended to give sub/index.html.
		/// </summary>
		[Theory]
		[InlineData("/a.html", "/a.html")]
		[InlineData("/sub", "/sub/index.html")]
		public void ServeFileHandsTheFileUnderWWWRootToDoServe(string QueryFile, string Expected)
		{
			Assert.Equal(SendRetVal.OK, Serve(QueryFile, ""));
			Assert.Equal(m_Root + Expected, m_Module.ServedFile);
		}

		/// <summary>
		/// Cases are a path escaping the root, a dot-file, an extension outside the allowed list,
		/// two files expected to pass with html allowed, and a file that does not exist.
		/// </summary>
		[Theory]
		[InlineData("/../x.html", null, SendRetVal.NoPermissionException)]
		[InlineData("/.hidden", null, SendRetVal.NoPermissionException)]
		[InlineData("/a.txt", "html", SendRetVal.NoPermissionException)]
		[InlineData("/a.html", "html", SendRetVal.OK)]
		[InlineData("/proxy.exe", "html", SendRetVal.OK)]
		[InlineData("/missing.html", null, SendRetVal.FileNotFoundException)]
		public void ServeFileRefusesWhatTheRulesForbid(string QueryFile, string Extension, SendRetVal Expected)
		{
			// A null Extension keeps the constructor's null list.
			if(Extension != null)
				ConfigInformation.AllowedFileExtensions = new string[] { Extension };
			Assert.Equal(Expected, Serve(QueryFile, ""));
		}

		[Fact]
		public void ServeFileReportsADoServeThatThrows()
		{
			m_Module.Fail = true;
			Assert.Equal(SendRetVal.UnknownException, Serve("/a.html", ""));
		}

		[Theory]
		[InlineData("", true, SendRetVal.Auth_Needed)]
		[InlineData("user:secret", true, SendRetVal.OK)]
		[InlineData("user:wrong", true, SendRetVal.Auth_Needed)]
		[InlineData("user:secret", false, SendRetVal.Auth_Bad)]
		public void ServeFileChecksBasicAuthenticationAgainstTheUserList(string Credentials, bool IsUserList, SendRetVal Expected)
		{
			// The user list stores the password as the Base64 of its MD5 hash.
			string Password = Convert.ToBase64String(MD5.HashData(Encoding.ASCII.GetBytes("secret")));
			// !Auth.conf in sub guards that folder. A file whose root is not UserList yields
			// Auth_Bad even with correct credentials.
			File.WriteAllText(m_Root + "/sub/!Auth.conf", IsUserList ? "<UserList><UserItem Name=\"user\" Password=\"" + Password + "\" /></UserList>" : "<Other />");
			// Empty credentials send no Authorization value. A wrong password yields Auth_Needed
			// again, not Auth_Bad.
			string Authorization = Credentials == "" ? "" : Convert.ToBase64String(Encoding.ASCII.GetBytes(Credentials));
			Assert.Equal(Expected, Serve("/sub/index.html", Authorization));
		}

		[Fact]
		public void ServeErrorSendsTheErrorPage()
		{
			string Response = Receive(404, () => m_Module.ServeError(404, "host", "server"));
			Assert.StartsWith("HTTP/1.1 404 Error\r\n", Response);
			Assert.Contains("\r\nServer: server\r\n", Response);
			Assert.Contains("\r\nHost: host\r\n", Response);
			// Content-length counts the page's bytes, not its characters.
			Assert.Contains("\r\nContent-length: " + File.ReadAllBytes(ConfigInformation.ErrorPages + "/404.html").Length + "\r\n", Response);
			// Code 999 is expected to make ServeError return false.
			Assert.False(m_Module.ServeError(999, "host", "server"));
		}

		[Fact]
		public void ServeAuthWarningSendsTheBasicChallenge()
		{
			// Expects a 401 with a Basic challenge, whose body is the 401 page.
			string Response = Receive(401, () => m_Module.ServeAuthWarning("host", "server"));
			Assert.StartsWith("HTTP/1.1 401 Unauthorized\r\n", Response);
			Assert.Contains("\r\nWWW-Authenticate: Basic realm=", Response);
		}

		[Fact]
		public void ServeMovedPermanentlyWarningSendsTheNewLocation()
		{
			// The redirect carries the new path in Location and the 301 page as body.
			string Response = Receive(301, () => m_Module.MovedPermanently("/sub/", "host", "server"));
			Assert.StartsWith("HTTP/1.1 301 Moved Permanently\r\n", Response);
			Assert.Contains("\r\nLocation: /sub/\r\n", Response);
		}

		[Theory]
		[InlineData("/a.html", "text/html")]
		[InlineData("/a.xyz", "text/plain")]
		public void GetContentTypeLooksUpTheExtension(string Name, string Expected)
		{
			Assert.Equal(Expected, m_Module.ContentType(Name));
		}

		[Theory]
		[InlineData("Keep-ALIVE", Connection.Connection_Keep_alive, "Keep-alive")]
		[InlineData("close", Connection.Connection_Close, "Close")]
		public void ConnectionConvertsBothWays(string Value, Connection Expected, string Back)
		{
			Assert.Equal(Expected, ResponseBase.String2Connection(Value));
			Assert.Equal(Back, ResponseBase.Connection2String(Expected));
		}
	}
}
