/*
 * A single-threaded HTTP file server that listens on loopback and answers one request per
 * connection. Main fills the static ConfigInformation from its arguments and a fixed
 * extension-to-type table, then accepts sockets one at a time. Answer parses the request line and
 * the Host and Authorization headers into a RequestInformation and passes it to
 * FileModule.ServeFile through a ModuleDataExchange. ServeFile's result chooses the error,
 * challenge or nothing at all that follows.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MohicanCommon;

namespace Example
{
	/// <summary>
	/// The module: sends the file that ServeFile has checked
	/// </summary>
	public class FileModule : ResponseBase
	{
		/// <summary>
		/// Opens FileName for reading while allowing other readers. Any failure to open is reported
		/// as FileNotFoundException, so Answer turns it into a 404 rather than an exception.
		/// </summary>
		public override SendRetVal DoServe(ModuleDataExchange ModDatExch)
		{
			FileStream	FS;

			try
			{
				FS = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch
			{
				return SendRetVal.FileNotFoundException;
			}

			// Content-length is the file's length so the client knows where the body ends, and
			// Connection is Close because Main closes every socket after one request.
			ClearHeader();
			AddStringToHeader("HTTP/1.1 200 OK");
			AddItemToHeader("Content-type", GetContentType(FileName));
			AddItemToHeader("Date", DateTime.Now.ToString("r"));
			AddItemToHeader("Server", ModDatExch.ServerSoftwareName);
			AddItemToHeader("Connection", "Close");
			AddItemToHeader("Content-length", FS.Length.ToString());
			EndHeader();

			SendRetVal rv = SendHeader();
			// A HEAD request gets the header alone, with the same Content-length.
			if(ModDatExch.ReqInfo.CommandName != "HEAD")
			{
				long FileSent = 0;
				// Stops at the first send that does not return OK, or once the whole file has gone
				// out. With a 4096-byte buffer, a 10000-byte file is sent as 4096, 4096 and 1808
				// bytes.
				while(rv == SendRetVal.OK && FileSent < FS.Length)
				{
					int ByteRead = FS.Read(m_ContentData, 0, m_ContentData.Length);
					rv = SendData(m_ContentData, ByteRead);
					FileSent += ByteRead;
				}
			}
			FS.Close();

			// One log line per request, ending with the send result.
			ModDatExch.WriteLog(GetRemoteHost() + ":" + GetRemotePort() + " " + ModDatExch.ReqInfo.CommandName + " " + FileName + " " + rv);
			return rv;
		}
	}

	/// <summary>
	/// The server: reads one request a connection and hands it to the module
	/// </summary>
	public class Program
	{
		private const string ServerSoftwareName = "Example/1.0";

		static void Main(string[] args)
		{
			if(args.Length != 2)
			{
				Console.WriteLine("usage: dotnet run --project example -- <folder> <port>");
				return;
			}

			// The full path loses any trailing separator so that appending a request path such as
			// "/a.html" gives exactly one separator.
			ConfigInformation.WWWRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0]));
			ConfigInformation.ErrorPages = Path.Combine(AppContext.BaseDirectory, "ErrorPages");
			ConfigInformation.DefaultPage = "index.html";
			ConfigInformation.MimeHash = new Hashtable();
			// Entries alternate between extension and content type, which is why the loop steps by
			// two.
			string[] Types = { "html", "text/html", "htm", "text/html", "txt", "text/plain", "css", "text/css",
				"js", "text/javascript", "png", "image/png", "jpg", "image/jpeg", "gif", "image/gif" };
			for(int i=0; i<Types.Length; i+=2)
				ConfigInformation.MimeHash[Types[i]] = Types[i+1];
			ConfigInformation.SendTimeOutInMilliSeconds = 30000;
			ConfigInformation.ReceiveTimeOutInMilliSeconds = 30000;
			ConfigInformation.ServerPort = int.Parse(args[1]);

			TcpListener Listener = new TcpListener(IPAddress.Loopback, ConfigInformation.ServerPort);
			Listener.Start();
			Console.WriteLine("Serving " + ConfigInformation.WWWRoot + " on http://127.0.0.1:" + ConfigInformation.ServerPort + "/");
			// Connections are handled in turn. An exception from Answer is printed, the socket is
			// still closed and the loop goes on.
			while(true)
			{
				Socket Client = Listener.AcceptSocket();
				try
				{
					Answer(Client);
				}
				catch(Exception e)
				{
					Console.WriteLine(e.Message);
				}
				Client.Close();
			}
		}

		/// <summary>
		/// For "GET /a%20b.html?x=1 HTTP/1.1", CommandName is "GET", CommandQueryFile is "/a
		/// b.html" and CommandQueryParameters is "x=1".
		/// </summary>
		private static void Answer(Socket Client)
		{
			RequestInformation ReqInfo = new RequestInformation();
			// Empty defaults keep these fields non-null when the headers are absent.
			ReqInfo.ParamHost = "";
			ReqInfo.ParamAuthorization = "";

			Client.ReceiveTimeout = ConfigInformation.ReceiveTimeOutInMilliSeconds;
			StreamReader Reader = new StreamReader(new NetworkStream(Client), Encoding.ASCII);
			// A request line with no space, or a closed stream, throws here, and Main reports it.
			string[] RequestLine = Reader.ReadLine().Split(' ');
			ReqInfo.CommandName = RequestLine[0];
			string[] Query = RequestLine[1].Split('?', 2);
			ReqInfo.CommandQueryFile = Uri.UnescapeDataString(Query[0]);
			ReqInfo.CommandQueryParameters = Query.Length > 1 ? Query[1] : "";

			string Line;
			// Headers end at the blank line or the end of the stream. Lines without a colon are
			// skipped, and names are lowercased so "HOST" matches.
			while((Line = Reader.ReadLine()) != null && Line != "")
			{
				int Pos = Line.IndexOf(':');
				if(Pos == -1)
					continue;
				string Name = Line.Substring(0, Pos).Trim().ToLower();
				string Value = Line.Substring(Pos+1).Trim();
				if(Name == "host")
					ReqInfo.ParamHost = Value;
				else if(Name == "authorization" && Value.StartsWith("Basic "))
					ReqInfo.ParamAuthorization = Value.Substring(6);
			}

			FileModule Module = new FileModule();
			Module.SetSocket = Client;
			ModuleDataExchange ModDatExch = new ModuleDataExchange();
			ModDatExch.ReqInfo = ReqInfo;
			ModDatExch.ServerSoftwareName = ServerSoftwareName;
			ModDatExch.WriteLog = new WriteLogDelegate(Console.WriteLine);

			// Results map to 404, to 403, or to a 401 challenge; any other non-OK result becomes a
			// 500.
			SendRetVal rv = Module.ServeFile(ModDatExch);
			if(rv == SendRetVal.FileNotFoundException)
				Module.ServeError(404, ReqInfo.ParamHost, ServerSoftwareName);
			else if(rv == SendRetVal.NoPermissionException || rv == SendRetVal.Auth_Bad)
				Module.ServeError(403, ReqInfo.ParamHost, ServerSoftwareName);
			else if(rv == SendRetVal.Auth_Needed)
				Module.ServeAuthWarning(ReqInfo.ParamHost, ServerSoftwareName);
			else if(rv != SendRetVal.OK)
				Module.ServeError(500, ReqInfo.ParamHost, ServerSoftwareName);
		}
	}
}
