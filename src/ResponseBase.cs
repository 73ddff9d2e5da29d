/*
 * Base for response modules that send HTTP replies over a raw socket. ServeFile runs
 * CheckSecurity, which resolves the request to a path under WWWRoot in the shared FileName field,
 * filters it and calls CheckAuthentication, and only then hands off to the subclass's DoServe.
 * Headers are built as a string with ClearHeader, the Add methods and SendHeader, and bodies go
 * out through SendData, which needs SetSocket called first. The Serve helpers stream error, 401
 * and 301 pages from the ErrorPages folder.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Specialized;

namespace MohicanCommon
{
	public abstract class ResponseBase
	{
		/// <summary>
		/// Size in bytes of both buffers; header text plus its closing CRLF must stay below it, and
		/// body chunks of at most 32768 bytes fit with room to spare.
		/// </summary>
		private const int	MaximumDataSize = 524288;
		private byte[] m_HeaderData;
		protected byte[] m_ContentData;
		private Socket m_Socket;
		private string HttpHeader;

		/// <summary>
		/// Set by CheckSecurity to the resolved path, with DefaultPage appended for directories;
		/// CheckAuthentication and DoServe read it afterwards, so CheckSecurity must run first.
		/// </summary>
		protected string	FileName;
		protected StringDictionary Parameters;

		public abstract SendRetVal DoServe(ModuleDataExchange ModDatExch);

		#region Connection String<->Enum transformation

		public static Connection String2Connection(string s)
		{
			Connection c = Connection.Connection_Close;
			// Case-insensitive match; any value other than keep-alive means Close, and a null
			// string throws.
			if(s.ToLower().CompareTo("keep-alive")==0)
				c = Connection.Connection_Keep_alive;
			return c;
		}

		public static string Connection2String(Connection c)
		{
			string s = "Close";
			if(c == Connection.Connection_Keep_alive)
				s = "Keep-alive"; 
			return s;
		}
		#endregion

		public ResponseBase()
		{
			m_HeaderData = new byte[MaximumDataSize];
			m_ContentData = new byte[MaximumDataSize];
		}

		public void SetExtraParameters(StringDictionary parameters)
		{
			Parameters = parameters;
		}

		public SendRetVal ServeFile(ModuleDataExchange ModDataExch)
		{
			SendRetVal rv;

			// Security and authentication run before DoServe, so a module only sees paths that
			// passed both; exceptions thrown by DoServe become UnknownException.
			rv = CheckSecurity(ModDataExch.ReqInfo);
			if(rv != SendRetVal.OK)
				return rv;
			try
			{
				rv = DoServe(ModDataExch);
			}
			catch
			{
				return SendRetVal.UnknownException;
			}
			return rv;
		}

		protected void ClearHeader()
		{
			HttpHeader = "";
		}

		protected bool AddItemToHeader(string Name, string Value)
		{
			// Appends first and checks after, so a false return still leaves the line in
			// HttpHeader; the +2 keeps room for the final CRLF that SendHeader adds.
			HttpHeader += Name + ": " + Value + "\r\n";
			if(HttpHeader.Length + 2 >= MaximumDataSize)
				return false;
			return true;
		}

		protected bool AddStringToHeader(string Str)
		{
			HttpHeader += Str + "\r\n";
			if(HttpHeader.Length + 2 >= MaximumDataSize)
				return false;
			return true;
		}

		protected void EndHeader()
		{
			// null op
		}

		protected SendRetVal SendHeader()
		{
			// Rechecked here so the encoded header plus CRLF always fits m_HeaderData.
			if(HttpHeader.Length + 2 >= MaximumDataSize)
			{
				// Internal Server Error
				return SendRetVal.UnknownException;
			}

			int nLength = HttpHeader.Length;
			// ASCII encodes one byte per character, so exactly nLength bytes are written; the
			// extra CRLF ends the header block with an empty line.
			Encoding.ASCII.GetBytes(HttpHeader, 0, nLength, m_HeaderData, 0);
			m_HeaderData[nLength] = Convert.ToByte('\r');
			m_HeaderData[nLength+1] = Convert.ToByte('\n');

			return SendData(m_HeaderData, nLength+2);
		}

		protected SendRetVal SendData(byte[] data, int TotalLength)
		{
			// DTStart is reset after each send that moves bytes, so the timeout bounds how long
			// the socket may stall, not the total transfer time.
			DateTime DTStart = DateTime.Now;
			ArrayList SendSocket = new ArrayList();

			int DataTransferred = 0;

			try
			{
				while(DataTransferred < TotalLength)
				{
					if(DateTime.Now.Subtract(DTStart).TotalMilliseconds > ConfigInformation.SendTimeOutInMilliSeconds)
					{
						return SendRetVal.TimeOutExceeded;
					}
					SendSocket.Clear();
					SendSocket.Add(m_Socket);
					try
					{
						// Waits up to 500000 microseconds (half a second) for the socket to become
						// writable; if it is not, Select removes it from the list, leaving Count 0
						// and another loop pass.
						Socket.Select(null, SendSocket, null, 500000);
					}
					catch
					{
						return SendRetVal.SocketException;
					}
					if(SendSocket.Count == 1)
					{
						int DataSent = 0;
						try
						{
							// Send may accept only part of the remaining range, so DataTransferred
							// advances by what was taken and the next pass resumes from there.
							DataSent = m_Socket.Send(data, DataTransferred, TotalLength-DataTransferred, SocketFlags.None);
						}
						catch
						{
							return SendRetVal.SocketException;
						}
						if(DataSent > 0)
							DTStart = DateTime.Now;

						DataTransferred += DataSent;
					}
				}
			}
			catch
			{
				return SendRetVal.UnknownException;
			}
			return SendRetVal.OK;
		}

		public bool ServeError(int ErrorCode, string Host, string ServerSoftwareName)
		{
			FileStream	FS;

			try
			{
				// Page path is ErrorPages/<code>.html, e.g. 404 opens ErrorPages/404.html; if it
				// cannot be opened, false is returned before any header is sent.
				FS = new FileStream(ConfigInformation.ErrorPages + "/" + ErrorCode + ".html", FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch
			{
				return false;
			}

			ClearHeader();

			try
			{
				string	Version = "1.1";
				AddStringToHeader("HTTP/" + Version + " " + ErrorCode + " Error");

				AddItemToHeader("Content-type", "text/html");
				AddItemToHeader("Date", DateTime.Now.ToString("r"));

				AddItemToHeader("Server", ServerSoftwareName);

				if(Host != "")
					AddItemToHeader("Host", Host);

				AddItemToHeader("Connection", "Close");

				// Content-length is the file length, so the page is sent byte for byte and the
				// connection is declared closed after it.
				AddItemToHeader("Content-length", FS.Length.ToString());

				EndHeader();

				if(SendHeader() != SendRetVal.OK)
				{
					FS.Close();
					return false;
				}

				int	FileSent = 0;
				while(FileSent < FS.Length)
				{
					// Reads in 32768-byte chunks; a 40000-byte page goes out as 32768 then 7232
					// bytes.
					int BytesToRead = 32768;
					if(FS.Length - FileSent < BytesToRead)
						BytesToRead = (int)FS.Length - FileSent;

					// The count actually read, not BytesToRead, is what gets sent and added to
					// FileSent.
					int ByteRead = FS.Read(m_ContentData, 0, BytesToRead);

					if(SendData(m_ContentData, ByteRead) != SendRetVal.OK)
					{
						FS.Close();
						return false;
					}
					FileSent += ByteRead;
				}
			}
			catch
			{
				FS.Close();
				return false;
			}

			FS.Close();
			return true;
		}

		protected SendRetVal CheckSecurity(RequestInformation ReqInfo)
		{
			// The query path is appended as plain text; IsInsideWWWRoot then normalizes the result
			// so segments such as .. cannot leave the root, and a path it cannot normalize counts
			// as not found.
			FileName = ConfigInformation.WWWRoot + ReqInfo.CommandQueryFile;

			try
			{
				if(!IsInsideWWWRoot(FileName))
					return SendRetVal.NoPermissionException;
			}
			catch
			{
				return SendRetVal.FileNotFoundException;
			}

			// Paths ending in proxy.exe skip the extension filter; otherwise a non-empty
			// AllowedFileExtensions requires the name to end with a dot plus one listed entry.
			if(!FileName.EndsWith("proxy.exe"))
			{
				if(ConfigInformation.AllowedFileExtensions != null
					&& ConfigInformation.AllowedFileExtensions.LongLength > 0)
				{
					bool fExtGood = false;
					foreach(string ext in ConfigInformation.AllowedFileExtensions)
					{
						if(FileName.EndsWith("." + ext))
						{
							fExtGood = true;
							break;
						}
					}
					if(!fExtGood)
						return SendRetVal.NoPermissionException;
				}
			}

			FileAttributes	attributes;
			try
			{
				attributes = File.GetAttributes(FileName);
			}
			catch
			{
				return SendRetVal.FileNotFoundException;
			}

			// Device, encrypted and hidden entries are refused even when their extension is
			// allowed.
			if((attributes & FileAttributes.Device) > 0 ||
				(attributes & FileAttributes.Encrypted) > 0 ||
				(attributes & FileAttributes.Hidden) > 0)
			{
				return SendRetVal.NoPermissionException;
			}

			// A directory serves DefaultPage inside it; e.g. /srv/www/docs becomes /srv/www/docs/
			// plus DefaultPage, which also makes CheckAuthentication look for !Auth.conf in docs.
			if((attributes & FileAttributes.Directory) > 0)
			{
				if(!FileName.EndsWith("/"))
					FileName += "/";
				FileName += ConfigInformation.DefaultPage;
			}

			AuthResponse ar = CheckAuthentication(ReqInfo);
			if(ar == AuthResponse.Auth_Bad)
				return SendRetVal.Auth_Bad;
			if(ar == AuthResponse.Auth_Needed)
				return SendRetVal.Auth_Needed;

			return SendRetVal.OK;
		}

		private static bool IsInsideWWWRoot(string path)
		{
			string root = ConfigInformation.WWWRoot;
			// An empty root falls back to the filesystem root; trailing separators are trimmed on
			// both sides so /srv/www/ and /srv/www compare equal.
			root = Path.GetFullPath(string.IsNullOrEmpty(root) ? Path.DirectorySeparatorChar.ToString() : root);
			root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			if(string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
				return true;
			// Requiring a separator after the root keeps a sibling such as /srv/wwwx from matching
			// /srv/www; the comparison ignores case.
			return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}

		public bool ServeAuthWarning(string Host, string ServerSoftwareName)
		{
			FileStream	FS;

			try
			{
				FS = new FileStream(ConfigInformation.ErrorPages + "/401.html", FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch
			{
				return false;
			}

			ClearHeader();

			try
			{
				string	Version = "1.1";
				AddStringToHeader("HTTP/" + Version + " 401 Unauthorized");

				AddItemToHeader("Content-type", "text/html");
				AddItemToHeader("Date", DateTime.Now.ToString("r"));

				AddItemToHeader("Server", ServerSoftwareName);

				// Basic challenge that asks the client to resend with an Authorization value for
				// CheckAuthentication.
				AddItemToHeader("WWW-Authenticate", "Basic realm=Mohican");

				if(Host != "")
					AddItemToHeader("Host", Host);

				AddItemToHeader("Connection", "Close");

				AddItemToHeader("Content-length", FS.Length.ToString());

				EndHeader();

				if(SendHeader() != SendRetVal.OK)
				{
					FS.Close();
					return false;
				}

				int	FileSent = 0;
				while(FileSent < FS.Length)
				{
					int BytesToRead = 32768;
					if(FS.Length - FileSent < BytesToRead)
						BytesToRead = (int)FS.Length - FileSent;

					int ByteRead = FS.Read(m_ContentData, 0, BytesToRead);

					if(SendData(m_ContentData, ByteRead) != SendRetVal.OK)
					{
						FS.Close();
						return false;
					}
					FileSent += ByteRead;
				}
			}
			catch
			{
				FS.Close();
				return false;
			}

			FS.Close();
			return true;
		}

		protected bool ServeMovedPermanentlyWarning(string NewLocation, string Host, string ServerSoftwareName)
		{
			FileStream	FS;

			try
			{
				FS = new FileStream(ConfigInformation.ErrorPages + "/301.html", FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch
			{
				return false;
			}

			ClearHeader();

			try
			{
				string	Version = "1.1";
				AddStringToHeader("HTTP/" + Version + " 301 Moved Permanently");

				AddItemToHeader("Content-type", "text/html");
				AddItemToHeader("Date", DateTime.Now.ToString("r"));

				AddItemToHeader("Server", ServerSoftwareName);

				AddItemToHeader("Location", NewLocation);

				if(Host != "")
					AddItemToHeader("Host", Host);

				AddItemToHeader("Connection", "Close");

				AddItemToHeader("Content-length", FS.Length.ToString());

				EndHeader();

				if(SendHeader() != SendRetVal.OK)
				{
					FS.Close();
					return false;
				}

				int	FileSent = 0;
				while(FileSent < FS.Length)
				{
					int BytesToRead = 32768;
					if(FS.Length - FileSent < BytesToRead)
						BytesToRead = (int)FS.Length - FileSent;

					int ByteRead = FS.Read(m_ContentData, 0, BytesToRead);

					if(SendData(m_ContentData, ByteRead) != SendRetVal.OK)
					{
						FS.Close();
						return false;
					}
					FileSent += ByteRead;
				}
			}
			catch
			{
				FS.Close();
				return false;
			}

			FS.Close();
			return true;
		}

		private string GetMimeType(string extension)
		{
			object res;
			try
			{
				// A missing key yields null and any exception, such as a null MimeHash, is caught;
				// both map to an empty string that GetContentType replaces with text/plain.
				res = ConfigInformation.MimeHash[extension];
			}
			catch
			{
				return "";
			}
			if(res != null)
			{
				return (string)res;
			}
			return "";
		}
	
		/// <summary>
		/// This function calculate the MIME content type based on the file extension
		/// </summary>
		protected string GetContentType(string FileName)
		{
			string	ct = "text/plain";
			try
			{
				int	Pos = FileName.LastIndexOf('.');

				// Takes the text after the last dot, so a.tar.gz gives gz; with no dot Pos is -1
				// and the whole name becomes the lookup key.
				string strExt = FileName.Substring(Pos+1);

				ct = GetMimeType(strExt);
				if(ct == "")
					ct = "text/plain";
			}
			catch
			{
			}

			return ct;
		}

		protected AuthResponse CheckAuthentication(RequestInformation ReqInfo)
		{
			try
			{
				// !Auth.conf is looked for only in the directory part of FileName, up to its last
				// slash, not in parent directories.
				int Pos = FileName.LastIndexOf('/');
				if(Pos == -1)
				{
					return AuthResponse.Auth_Bad;
				}
				// Search for auth file
				TextReader AuthFileReader;
				try
				{
					AuthFileReader = new StreamReader(FileName.Substring(0, Pos) + "/!Auth.conf");
				}
				catch
				{
					// No authentication required
					return AuthResponse.Auth_NotNeeded;
				}

				// Authentication is required
				if(ReqInfo.ParamAuthorization != "")
				{
					// process user's request params
					ArrayOfUsers UserList;
					try
					{
						XmlSerializer sr = new XmlSerializer(typeof(ArrayOfUsers));
						XmlReaderSettings settings = new XmlReaderSettings();
						// DTDs are rejected and no resolver is set, so external references in the
						// auth file are not followed; any parse failure returns Auth_Bad.
						settings.DtdProcessing = DtdProcessing.Prohibit;
						settings.XmlResolver = null;
						XmlReader xmlReader = XmlReader.Create(AuthFileReader, settings);
						UserList = (ArrayOfUsers)sr.Deserialize(xmlReader);
					}
					catch
					{
						AuthFileReader.Close();
						return AuthResponse.Auth_Bad;
					}
					AuthFileReader.Close();

					// The whole header value is decoded as base64 of user:password; invalid base64
					// throws into the outer catch, giving Auth_Bad.
					byte[] userAndPass = Convert.FromBase64String(ReqInfo.ParamAuthorization);
					int j = -1;
					// Splits at the first colon, so the password may itself contain colons; e.g.
					// the bytes of admin:pw give j = 5, user admin and a 2-byte password.
					for(int i=0; i<userAndPass.Length; ++i)
					{
						if(userAndPass[i] == ':')
						{
							j = i;
							break;
						}
					}

					if(j == -1)
					{
						return AuthResponse.Auth_Needed;
					}

					string user = Encoding.ASCII.GetString(userAndPass, 0, j);

					MD5 md5 = new MD5CryptoServiceProvider();

					// The password bytes are MD5-hashed and base64-encoded, so Password attributes
					// in !Auth.conf must hold that encoding to match.
					byte [] hash = md5.ComputeHash(userAndPass, j+1, userAndPass.Length-j-1);
					string strEncPassword = Convert.ToBase64String(hash);

					bool fUserFound = false;
					// Name and hash must match on the same entry; a wrong pair yields Auth_Needed
					// rather than Auth_Bad, and a null UserItem array throws into the outer catch.
					for(int i=0; i<UserList.UserItem.Length; ++i)
					{
						if(UserList.UserItem[i].Name == user
							&& UserList.UserItem[i].Password == strEncPassword)
						{
							fUserFound = true;
							break;
						}
					}
					if(!fUserFound)
					{
						return AuthResponse.Auth_Needed;
					}
					return AuthResponse.Auth_Allowed;
				}
				// The auth file exists but no credentials were sent, so authentication is
				// required.
				AuthFileReader.Close();
				return AuthResponse.Auth_Needed;
			}
			catch
			{
			}
			return AuthResponse.Auth_Bad;
		}
		/// <summary>
		/// Write-only; set it before SendData or the Serve helpers are used, while GetRemoteHost
		/// and GetRemotePort return empty strings if it is unset or has no remote end.
		/// </summary>
		public Socket SetSocket
		{
			set { m_Socket = value; }
		}

		protected string GetRemoteHost()
		{
			try
			{
				IPEndPoint ipEnd = (IPEndPoint)m_Socket.RemoteEndPoint;

				return ipEnd.Address.ToString();
			}
			catch
			{
				return "";
			}
		}

		protected string GetRemotePort()
		{
			try
			{
				IPEndPoint ipEnd = (IPEndPoint)m_Socket.RemoteEndPoint;

				return ipEnd.Port.ToString();
			}
			catch
			{
				return "";
			}
		}
	}
}
