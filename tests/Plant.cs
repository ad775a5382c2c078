/*
 * Sets up the shared setting for both test classes. xUnit makes one Plant before the collection's
 * tests run. Its constructor creates a fresh temp folder, points the configuration environment
 * variables at its subfolders, fills a SQLite NOM database, and writes the map, tree and server
 * item files. The static helpers build program bytes, parse results, run SQL on the same database
 * and capture log output.
 */
using System;
using System.Collections;
using System.IO;
using Microsoft.Data.Sqlite;
using ValreNex.ION.Parsing;
using ValreNex.ION.Types;
using ValreNex.OpcImport.DA.Config;
using Xunit;

namespace ValreNex.OpcImport.DA.Tests
{
	/// <summary>
	/// Map and NomInfo cache for the whole process, so every test runs in this one collection.
	/// </summary>
	[CollectionDefinition("Plant")]
	public class PlantCollection : ICollectionFixture<Plant>
	{
	}

	/// <summary>
	/// Sets the settings once for the process, makes the NOM file from stubs/nom.sql and the rows
	/// below, and writes the map, tree and item files into a temporary folder.
	/// </summary>
	public class Plant
	{
		/// <summary>
		/// A fresh GUID in the name gives each test process its own folder, so files left by an
		/// earlier run are never read.
		/// </summary>
		public static readonly string sFolder = Path.Combine(Path.GetTempPath(), "opcda-tests-" + Guid.NewGuid().ToString("N"));
		public static readonly string sSystemDir = Path.Combine(sFolder, "system");
		public static readonly string sUserDir = Path.Combine(sFolder, "user");
		public static readonly string sServersDir = Path.Combine(sFolder, "servers");

		/// <summary>
		/// Rows chain each device to a type and a port, and each port to a gate address. FarSite
		/// points at another host, and GoneSite and LateSite point at servers whose item files
		/// tests delete or add. BareMeter's type has an empty tree file.
		/// </summary>
		private const string cRows =
			"INSERT INTO Gate VALUES (1, 'opcda://localhost/Plant'), (2, 'opcda://otherhost/Plant'), (3, 'opcda://localhost/Gone'),"
			+ " (4, 'opcda://localhost/Late'), (5, 'opcda://localhost/Old');"
			+ "INSERT INTO Port VALUES (1, 'PlantSite', 1), (2, 'FarSite', 2), (3, 'GoneSite', 3), (4, 'LateSite', 4), (5, 'MovingSite', 5);"
			+ "INSERT INTO DeviceType VALUES (1, 'Meter', 'plant.tree', 'plant.xml'), (2, 'Mover', 'plant.tree', 'moving.xml'), (3, 'Bare', '', 'plant.xml'), (4, 'Blank', NULL, NULL);"
			+ "INSERT INTO Device VALUES ('Meter1', 'Meter.', 1, 1), ('Mover1', 'Meter.', 2, 1), ('FarMeter', 'Meter.', 1, 2),"
			+ " ('GoneMeter', 'Meter.', 1, 3), ('LateMeter', 'Meter.', 1, 4), ('BareMeter', 'Meter.', 3, 1), ('BlankMeter', 'Meter.', 4, 1);";

		/// <summary>
		/// Each line holds a tag, a value and an optional quality word. The tests read Meter.kW as
		/// 12.5, Bad as a site failure, and Unsure as uncertain data that keeps 7.
		/// </summary>
		public const string cItems = "Meter.kW 12.5\nMeter.Bad 1 badDeviceFailure\nMeter.Unsure 7 uncertainEUExceeded\nMeter.Text on\n";

		public Plant()
		{
			Directory.CreateDirectory(sSystemDir);
			Directory.CreateDirectory(sUserDir);
			Directory.CreateDirectory(sServersDir);
			// These are in place before any test calls Map, and they last for the whole process.
			Environment.SetEnvironmentVariable("NOM_CONNECTION_STRING", "Data Source=" + Path.Combine(sFolder, "nom.db"));
			Environment.SetEnvironmentVariable("NOM_REFRESH_PERIOD_MS", "1000");
			Environment.SetEnvironmentVariable("TRANSLATORS_SYSTEM_DIR", sSystemDir);
			Environment.SetEnvironmentVariable("TRANSLATORS_USER_DIR", sUserDir);
			Environment.SetEnvironmentVariable("OPC_SERVERS_DIR", sServersDir);
			Nom(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "nom.sql")) + cRows);

			// Handle 4 maps to Missing, which cItems lacks, so it gives the translator tests an
			// item that fails.
			File.WriteAllText(Path.Combine(sSystemDir, "plant.xml"), MapXml("<H ION=\"1\" OPC=\"kW\"/><H ION=\"0x10\" OPC=\"Bad\"/><H ION=\"3\" OPC=\"Unsure\"/><H ION=\"4\" OPC=\"Missing\"/>"));
			File.WriteAllText(Path.Combine(sSystemDir, "plant.tree"), "100 230.5\n101 closed\n");
			// Only the Plant and Gone servers have item files at the start; LateSite fails to
			// connect until a test writes Late.txt.
			File.WriteAllText(Path.Combine(sServersDir, "Plant.txt"), cItems);
			File.WriteAllText(Path.Combine(sServersDir, "Gone.txt"), cItems);
		}

		public static string MapXml(string entries)
		{
			return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><OpcImportTranslationMap><DeviceInfo/>" + entries + "</OpcImportTranslationMap>";
		}

		public static void Nom(string sql)
		{
			// Each call opens and closes its own connection to the file named in
			// NOM_CONNECTION_STRING.
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(sFolder, "nom.db")))
			{
				connection.Open();
				SqliteCommand command = connection.CreateCommand();
				command.CommandText = sql;
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Program bytes of handle and method pairs.
		/// </summary>
		public static byte[] Program(params int[] handlesAndMethods)
		{
			// Values pair up as handle then method, so Program(1, 21, 100, 21) gives two
			// statements. An odd trailing value is dropped by the integer division.
			Statement[] statements = new Statement[handlesAndMethods.Length / 2];
			for (int i = 0; i < statements.Length; i++)
			{
				statements[i] = new Statement(handlesAndMethods[2 * i], handlesAndMethods[2 * i + 1]);
			}
			MemoryStream stream = new MemoryStream();
			Writer.WriteProgramData(statements, stream);
			return stream.ToArray();
		}

		public static ArrayList Results(byte[] bytes)
		{
			return (ArrayList)Parser.ParseProgramData(new MemoryStream(bytes));
		}

		/// <summary>
		/// What the system log wrote while the action ran.
		/// </summary>
		public static string Log(Action action)
		{
			StringWriter log = new StringWriter();
			System.IO.TextWriter error = Console.Error;
			// Only writes to Console.Error are captured. The finally block restores the old writer
			// even when an assertion inside the action throws.
			Console.SetError(log);
			try
			{
				action();
			}
			finally
			{
				Console.SetError(error);
			}
			return log.ToString();
		}
	}

	/// <summary>
	/// A statement as the map look-ups see it.
	/// </summary>
	public class Entry : IMapEntry
	{
		public Entry(int handle)
		{
			mHandle = handle;
			// Entries start mapable and unmapped with no tag; the map look-ups set Mapped and Tag.
			mMapable = true;
		}

		public int Handle { get { return mHandle; } }
		public bool Mapable { get { return mMapable; } set { mMapable = value; } }
		public bool Mapped { get { return mMapped; } set { mMapped = value; } }
		public string Tag { get { return mTag; } set { mTag = value; } }

		private int mHandle;
		private bool mMapable;
		private bool mMapped;
		private string mTag;
	}
}
