/*
 * Shared data types passed between the server and its response modules: request fields parsed from
 * the client, a per-request bundle handed to ResponseBase, process-wide configuration kept in
 * static fields, and enums for connection mode, authentication outcome and send result.
 * ResponseBase reads ConfigInformation directly, so its fields must be set before any response is
 * served.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml.Serialization;
using System.Net.Sockets;

namespace MohicanCommon
{
	public delegate void WriteLogDelegate(string str);

	/// <summary>
	/// Passed by value to ServeFile, which checks ReqInfo before DoServe receives the whole struct.
	/// </summary>
	public struct ModuleDataExchange
	{
		public RequestInformation ReqInfo;
		public byte[] PostData;
		public string ServerSoftwareName;
		public WriteLogDelegate WriteLog;
		public int ThreadID;
	}

	public enum CommandType
	{
		Command_GET = 0,
		Command_HEAD,
		Command_POST
	}

	public enum Connection
	{
		Connection_Close = 0,
		Connection_Keep_alive
	}

	/// <summary>
	/// Enum that represent the send Http result
	/// </summary>
	public enum SendRetVal
	{
		OK = 0,
		SocketException,
		UnknownException,
		TimeOutExceeded,
		FileNotFoundException,
		NoPermissionException,
		Auth_Bad,
		Auth_Needed
	};

	public enum AuthResponse
	{
		Auth_NotNeeded = 0,
		Auth_Needed,
		Auth_Allowed,
		Auth_Bad
	}

	/// <summary>
	/// All fields are static, so every ResponseBase instance shares one configuration; a null or
	/// empty AllowedFileExtensions lets any extension through.
	/// </summary>
	public struct ConfigInformation
	{
		public static string	WWWRoot;
		public static string	ErrorPages;
		public static string[]	AllowedFileExtensions;
		public static Hashtable MimeHash;

		public static string	ServerName;
		public static int		ServerPort;
		public static int		SendTimeOutInMilliSeconds;
		public static int		ReceiveTimeOutInMilliSeconds;
		public static string	DefaultPage;
	}

	/// <summary>
	/// This struct represent the HTTP request params send by the client
	/// </summary>
	public struct RequestInformation
	{
		public string CommandName;
		public string	CommandQueryFile;
		public string CommandQueryParameters;
		public int CommandHighVerNum;
		public int CommandLowVerNum;

		public string ParamUserAgent;
		public string ParamContentType;
		public int	ParamContentLength;
		public string ParamConnection;
		public string ParamReferer;
		public string ParamAccept;
		public string ParamAcceptEncoding;
		public string ParamAcceptLanguage;
		public string ParamAuthorization;
		public string ParamHost;

		public Connection ConnectionType;
	}
}
