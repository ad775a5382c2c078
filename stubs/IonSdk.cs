// Stand-in for the host SDK (namespaces ValreNex.ION.*): statements, exception values, the program and
// result byte layout, and the translator plug-in interface that the site server calls.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using ValreNex.ION.Types;

namespace ValreNex.ION.Types
{
	/// <summary>
	/// One request of a program: a register handle and the method to apply to it.
	/// </summary>
	public class Statement
	{
		public Statement(int handle, int method)
		{
			mHandle = handle;
			mMethod = method;
		}

		public int Handle { get { return mHandle; } }
		public int Method { get { return mMethod; } }

		private int mHandle;
		private int mMethod;
	}

	/// <summary>
	/// A statement's result that is an exception: its cause, a value that goes with it, and a reason.
	/// </summary>
	public class IONExceptionType
	{
		public IONExceptionType(int cause, object value, string reason)
		{
			mCause = cause;
			mValue = value;
			mReasonRaw = reason;
		}

		public int Cause { get { return mCause; } }
		public object Value { get { return mValue; } }
		public string ReasonRaw { get { return mReasonRaw; } }

		private int mCause;
		private object mValue;
		private string mReasonRaw;
	}
}

namespace ValreNex.ION.IONDefinitions
{
	/// <summary>
	/// Causes of an IONExceptionType.
	/// </summary>
	public enum ExceptionCode
	{
		UnspecifiedError = 1,
		AccessViolation = 2,
		DataUncertain = 3,
		InvalidArgument = 4,
		NoSupport = 6,
		ObjectNotFound = 7,
		SiteFailure = 8
	}
}

namespace ValreNex.ION.Parsing
{
	/// <summary>
	/// Writes a program (a Statement[]) or a list of results (numbers, text and IONExceptionType).
	/// Layout: 'P', count, then handle and method of each statement; or 'R', count, then each value
	/// as a kind byte and its data.
	/// </summary>
	public static class Writer
	{
		public static void WriteProgramData(object data, Stream stream)
		{
			BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true);
			Statement[] program = data as Statement[];
			if (program != null)
			{
				writer.Write(Parser.cProgram);
				writer.Write(program.Length);
				foreach (Statement statement in program)
				{
					writer.Write(statement.Handle);
					writer.Write(statement.Method);
				}
			}
			else
			{
				ICollection results = (ICollection)data;
				writer.Write(Parser.cResults);
				writer.Write(results.Count);
				foreach (object result in results)
				{
					WriteValue(writer, result);
				}
			}
			writer.Flush();
		}

		private static void WriteValue(BinaryWriter writer, object value)
		{
			IONExceptionType exception = value as IONExceptionType;
			if (value == null)
			{
				writer.Write(Parser.cNull);
			}
			else if (value is int)
			{
				writer.Write(Parser.cInteger);
				writer.Write((int)value);
			}
			else if (value is string)
			{
				writer.Write(Parser.cText);
				writer.Write((string)value);
			}
			else if (exception != null)
			{
				writer.Write(Parser.cException);
				writer.Write(exception.Cause);
				WriteValue(writer, exception.Value);
				WriteValue(writer, exception.ReasonRaw);
			}
			else
			{
				writer.Write(Parser.cNumber);
				writer.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
			}
		}
	}

	/// <summary>
	/// Reads what Writer writes: a Statement[] or an ArrayList of results; other bytes throw.
	/// </summary>
	public static class Parser
	{
		internal const byte cProgram = (byte)'P';
		internal const byte cResults = (byte)'R';
		internal const byte cNull = (byte)'N';
		internal const byte cInteger = (byte)'I';
		internal const byte cNumber = (byte)'D';
		internal const byte cText = (byte)'S';
		internal const byte cException = (byte)'X';

		public static object ParseProgramData(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true);
			int kind = stream.ReadByte();
			if (kind != cProgram && kind != cResults)
			{
				throw new InvalidDataException("The data is neither a program nor results.");
			}
			int count = reader.ReadInt32();
			if (count < 0)
			{
				throw new InvalidDataException("Negative count.");
			}

			if (kind == cProgram)
			{
				Statement[] program = new Statement[count];
				for (int i = 0; i < count; i++)
				{
					int handle = reader.ReadInt32();
					program[i] = new Statement(handle, reader.ReadInt32());
				}
				return program;
			}

			ArrayList results = new ArrayList(count);
			for (int i = 0; i < count; i++)
			{
				results.Add(ReadValue(reader));
			}
			return results;
		}

		private static object ReadValue(BinaryReader reader)
		{
			byte kind = reader.ReadByte();
			switch (kind)
			{
				case cNull:
					return null;
				case cInteger:
					return reader.ReadInt32();
				case cNumber:
					return reader.ReadDouble();
				case cText:
					return reader.ReadString();
				case cException:
					int cause = reader.ReadInt32();
					object value = ReadValue(reader);
					return new IONExceptionType(cause, value, (string)ReadValue(reader));
				default:
					throw new InvalidDataException("Unknown value kind " + kind + ".");
			}
		}
	}
}

namespace ValreNex.ION.Translator
{
	/// <summary>
	/// Result of a program call.
	/// </summary>
	public enum ProgramResultCode
	{
		Success = 0,
		Succeeded = 0,
		Undefined,
		InvalidProgramID,
		ProgramNotCreated,
		InitializationNotComplete,
		SiteNotFound,
		CommunicationError,
		ErrorBadImplementation,
		ErrorTimeout,
		AssertGeneralFailure
	}

	/// <summary>
	/// Result of a connection call.
	/// </summary>
	public enum ConnectionResultCode
	{
		Success = 0,
		AlreadyConnected,
		NotConnected,
		SiteNotFound,
		ConnectFailed,
		ErrorDisconnectFailed
	}

	/// <summary>
	/// Priority of a program.
	/// </summary>
	public enum ProgramPriority
	{
		Normal
	}

	/// <summary>
	/// The plug-in that the site server loads to read devices through subscriptions.
	/// </summary>
	public interface ISubscriptionTranslator
	{
		ConnectionResultCode Connect(string siteName);
		ConnectionResultCode IsConnected(string siteName, out bool connected);
		ConnectionResultCode Disconnect(string siteName);
		ConnectionResultCode DisposeSite(string siteName);
		ProgramResultCode CreateProgram(int inLength, byte[] programData, int programID, string deviceName, ProgramPriority priority, int updateRateMS);
		ProgramResultCode ExecuteProgram(int programID, out int outLength, out byte[] outMessage);
		ProgramResultCode DestroyProgram(int programID);
		ProgramResultCode ExecuteOneShot(int inLength, byte[] programData, string deviceName, out int outLength, out byte[] outMessage);
	}
}
