// Stand-in for the OPC .NET API's core types (namespace Opc): only the members the translator calls.
using System;
using System.Net;

namespace Opc
{
	/// <summary>
	/// A server address such as opcda://localhost/NAME.
	/// </summary>
	public class URL
	{
		public URL(string url)
		{
			mUri = new Uri(url);
		}

		/// <summary>
		/// The host part of the address.
		/// </summary>
		public string HostName
		{
			get
			{
				return mUri.Host;
			}
		}

		/// <summary>
		/// The path part of the address, without its leading slash.
		/// </summary>
		public string Path
		{
			get
			{
				return mUri.AbsolutePath.TrimStart('/');
			}
		}

		private Uri mUri;
	}

	/// <summary>
	/// Credentials and proxy for a connection; the stand-in server needs neither.
	/// </summary>
	public class ConnectData
	{
		public ConnectData(NetworkCredential credentials, WebProxy proxy)
		{
		}
	}

	/// <summary>
	/// A result code as an HRESULT.
	/// </summary>
	public struct ResultID
	{
		public static readonly ResultID S_OK = new ResultID(0);
		public static readonly ResultID E_TIMEDOUT = new ResultID(unchecked((int)0x800705B4));

		public ResultID(int code)
		{
			mCode = code;
		}

		public int Code
		{
			get
			{
				return mCode;
			}
		}

		public static bool operator ==(ResultID a, ResultID b)
		{
			return a.mCode == b.mCode;
		}

		public static bool operator !=(ResultID a, ResultID b)
		{
			return a.mCode != b.mCode;
		}

		public override bool Equals(object obj)
		{
			return obj is ResultID && ((ResultID)obj).mCode == mCode;
		}

		public override int GetHashCode()
		{
			return mCode;
		}

		private int mCode;
	}

	/// <summary>
	/// An exception that carries a result code.
	/// </summary>
	public class ResultIDException : ApplicationException
	{
		public ResultIDException(ResultID result) : base("OPC result " + result.Code.ToString("X8"))
		{
			mResult = result;
		}

		public ResultID Result
		{
			get
			{
				return mResult;
			}
		}

		private ResultID mResult;
	}

	/// <summary>
	/// Thrown by a call that needs a connected server.
	/// </summary>
	public class NotConnectedException : ApplicationException
	{
		public NotConnectedException() : base("The server is not connected.")
		{
		}
	}

	/// <summary>
	/// Thrown by Connect on a server that is connected already.
	/// </summary>
	public class AlreadyConnectedException : ApplicationException
	{
		public AlreadyConnectedException() : base("The server is already connected.")
		{
		}
	}

	/// <summary>
	/// Thrown when a connection to a server can't be made.
	/// </summary>
	public class ConnectFailedException : ApplicationException
	{
		public ConnectFailedException() : base("Failed to connect to the server.")
		{
		}

		public ConnectFailedException(Exception innerException) : base("Failed to connect to the server: " + innerException.Message, innerException)
		{
		}
	}

	/// <summary>
	/// Names an item on a server.
	/// </summary>
	public class ItemIdentifier
	{
		public ItemIdentifier(string itemName)
		{
			mItemName = itemName;
		}

		public string ItemName
		{
			get
			{
				return mItemName;
			}
		}

		private string mItemName;
	}
}
