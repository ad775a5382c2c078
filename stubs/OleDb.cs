// Stand-in for OLE DB (System.Data.OleDb; the served package works on Windows only): the members that the
// NOM look-ups call, handed on to Microsoft.Data.Sqlite. The connection string is a Microsoft.Data.Sqlite one.
using System;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
	/// <summary>
	/// A connection to the NOM database.
	/// </summary>
	public sealed class OleDbConnection : IDisposable
	{
		public OleDbConnection(string connectionString)
		{
			mConnection = new SqliteConnection(connectionString);
		}

		public void Open()
		{
			mConnection.Open();
		}

		public void Dispose()
		{
			mConnection.Dispose();
		}

		internal SqliteConnection Connection
		{
			get
			{
				return mConnection;
			}
		}

		private SqliteConnection mConnection;
	}

	/// <summary>
	/// A query whose ? placeholders are bound by position.
	/// </summary>
	public sealed class OleDbCommand
	{
		/// <summary>
		/// Sqlite binds by name only, so the placeholders are numbered ?1, ?2, ... in order.
		/// </summary>
		public OleDbCommand(string commandText, OleDbConnection connection)
		{
			string[] parts = commandText.Split('?');
			for (int i = 1; i < parts.Length; i++)
			{
				parts[i] = i.ToString(Globalization.CultureInfo.InvariantCulture) + parts[i];
			}
			mCommand = connection.Connection.CreateCommand();
			mCommand.CommandText = string.Join("?", parts);
			mParameters = new OleDbParameterCollection(mCommand);
		}

		public OleDbParameterCollection Parameters
		{
			get
			{
				return mParameters;
			}
		}

		public OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader(mCommand.ExecuteReader());
		}

		private SqliteCommand mCommand;
		private OleDbParameterCollection mParameters;
	}

	/// <summary>
	/// The values of a command's placeholders, in order.
	/// </summary>
	public sealed class OleDbParameterCollection
	{
		internal OleDbParameterCollection(SqliteCommand command)
		{
			mCommand = command;
		}

		/// <summary>
		/// Binds the next placeholder; the name is not used, as in OLE DB.
		/// </summary>
		public void AddWithValue(string parameterName, object value)
		{
			mCommand.Parameters.AddWithValue("?" + (mCommand.Parameters.Count + 1).ToString(Globalization.CultureInfo.InvariantCulture), value);
		}

		private SqliteCommand mCommand;
	}

	/// <summary>
	/// Reads the rows of a query.
	/// </summary>
	public sealed class OleDbDataReader : IDisposable
	{
		internal OleDbDataReader(SqliteDataReader reader)
		{
			mReader = reader;
		}

		public bool Read()
		{
			return mReader.Read();
		}

		public string GetString(int ordinal)
		{
			return mReader.GetString(ordinal);
		}

		public short GetInt16(int ordinal)
		{
			return mReader.GetInt16(ordinal);
		}

		public object GetValue(int ordinal)
		{
			return mReader.GetValue(ordinal);
		}

		public void Dispose()
		{
			mReader.Dispose();
		}

		private SqliteDataReader mReader;
	}
}
