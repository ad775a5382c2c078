/*
 * Turns the HANDLE:METHOD arguments into the bytes of one program, then makes the site server's
 * calls on OpcTranslator in a fixed order. Each result code is printed and no failure stops the
 * sequence, so a failed Connect is still followed by every later call. After each execution, the
 * returned bytes are parsed and printed next to the statement each value answers.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using ValreNex.ION.Parsing;
using ValreNex.ION.Translator;
using ValreNex.ION.Types;

namespace ValreNex.OpcImport.DA.Examples
{
	/// <summary>
	/// Does the site server's part: connects a site, creates and executes a program of the given
	/// statements, runs them one-shot, destroys the program and disposes the site.
	/// Usage: HostExample SITE DEVICE HANDLE:METHOD...
	/// </summary>
	internal static class HostExample
	{
		/// <summary>
		/// One ID ties CreateProgram, ExecuteProgram and DestroyProgram to the same program;
		/// ExecuteOneShot takes no ID.
		/// </summary>
		private const int cProgramID = 1;
		private const int cUpdateRateMS = 1000;

		private static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("Usage: HostExample SITE DEVICE HANDLE:METHOD...");
				return 2;
			}
			string siteName = args[0];
			string deviceName = args[1];

			Statement[] statements = new Statement[args.Length - 2];
			for (int i = 0; i < statements.Length; i++)
			{
				// "16:21" gives handle 16 and method 21, and parts after a second colon are
				// ignored. An argument with no colon or with non-digits throws here, before any
				// translator call is made.
				string[] parts = args[i + 2].Split(':');
				statements[i] = new Statement(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture));
			}
			// The bytes are written once and reused for both CreateProgram and ExecuteOneShot,
			// with their length passed alongside.
			MemoryStream stream = new MemoryStream();
			Writer.WriteProgramData(statements, stream);
			byte[] program = stream.ToArray();

			ISubscriptionTranslator translator = new OpcTranslator();
			int length;
			byte[] results;
			Console.WriteLine("Connect: " + translator.Connect(siteName));
			Console.WriteLine("CreateProgram: " + translator.CreateProgram(program.Length, program, cProgramID, deviceName, ProgramPriority.Normal, cUpdateRateMS));
			Console.WriteLine("ExecuteProgram: " + translator.ExecuteProgram(cProgramID, out length, out results));
			PrintResults(statements, results);
			Console.WriteLine("ExecuteOneShot: " + translator.ExecuteOneShot(program.Length, program, deviceName, out length, out results));
			PrintResults(statements, results);
			Console.WriteLine("DestroyProgram: " + translator.DestroyProgram(cProgramID));
			Console.WriteLine("DisposeSite: " + translator.DisposeSite(siteName));
			// The exit code is 0 whatever the translator returned; only a usage error gives 2.
			return 0;
		}

		/// <summary>
		/// Prints each statement's value, or its exception's cause, reason and kept value.
		/// </summary>
		private static void PrintResults(Statement[] statements, byte[] results)
		{
			if (results == null)
			{
				return;
			}
			// Parsing gives one value per statement, in statement order, so values[i] belongs to
			// statements[i].
			ArrayList values = (ArrayList)Parser.ParseProgramData(new MemoryStream(results));
			for (int i = 0; i < values.Count; i++)
			{
				IONExceptionType exception = values[i] as IONExceptionType;
				string text = exception == null ? Format(values[i]) :
					"exception, cause " + exception.Cause + (exception.ReasonRaw == null ? string.Empty : " (" + exception.ReasonRaw + ")")
					+ (exception.Value == null ? string.Empty : ", value " + Format(exception.Value));
				Console.WriteLine("  " + statements[i].Handle + ":" + statements[i].Method + " = " + text);
			}
		}

		private static string Format(object value)
		{
			// Invariant culture keeps 12.5 from printing as "12,5", and a null value prints as an
			// empty string.
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
