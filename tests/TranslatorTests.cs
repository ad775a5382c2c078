/*
 * Drives OpcTranslator through ISubscriptionTranslator against the Plant fixture's sites, NOM rows
 * and files. The tests cover the connection lifecycle, program creation before and after connect,
 * per-statement results, quality and tree fall-backs, map reloads, a server that goes away, and
 * the codes for bad input. Each test uses its own program IDs. Tests that delete or rewrite server
 * or map files leave them in their expected content.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using ValreNex.ION.IONDefinitions;
using ValreNex.ION.Translator;
using ValreNex.ION.Types;
using Xunit;

namespace ValreNex.OpcImport.DA.Tests
{
	/// <summary>
	/// The translator's jobs, through OpcTranslator as the site server calls it.
	/// </summary>
	[Collection("Plant")]
	public class TranslatorTests
	{
		private ISubscriptionTranslator mTranslator = new OpcTranslator();

		private ProgramResultCode Create(int programID, string deviceName, params int[] handlesAndMethods)
		{
			byte[] program = Plant.Program(handlesAndMethods);
			return mTranslator.CreateProgram(program.Length, program, programID, deviceName, ProgramPriority.Normal, 1000);
		}

		private ProgramResultCode Run(int programID)
		{
			int length;
			byte[] results;
			return mTranslator.ExecuteProgram(programID, out length, out results);
		}

		/// <summary>
		/// Fails unless execution succeeds and the reported length matches the returned bytes, then
		/// parses the bytes into one value per statement.
		/// </summary>
		private ArrayList Execute(int programID)
		{
			int length;
			byte[] results;
			Assert.Equal(ProgramResultCode.Success, mTranslator.ExecuteProgram(programID, out length, out results));
			Assert.Equal(results.Length, length);
			return Plant.Results(results);
		}

		private static void AssertException(ExceptionCode cause, object result)
		{
			// Cause is held as an int, and IsType fails the test when the result is a plain value.
			Assert.Equal((int)cause, Assert.IsType<IONExceptionType>(result).Cause);
		}

		[Fact]
		public void ConnectConnectsTheSiteAndLogsARepeatedFailureOnce()
		{
			// The repeated FarSite failure adds no second message, which the single-match checks
			// below confirm.
			string log = Plant.Log(delegate
			{
				Assert.Equal(ConnectionResultCode.Success, mTranslator.Connect("PlantSite"));
				Assert.Equal(ConnectionResultCode.AlreadyConnected, mTranslator.Connect("PlantSite"));
				Assert.Equal(ConnectionResultCode.ConnectFailed, mTranslator.Connect("FarSite"));
				Assert.Equal(ConnectionResultCode.ConnectFailed, mTranslator.Connect("FarSite"));
			});
			Assert.Single(Regex.Matches(log, "PlantSite: Site connected"));
			Assert.Single(Regex.Matches(log, "FarSite: Failed to connect to site"));
		}

		[Fact]
		public void IsConnectedTellsWhetherTheSiteIsConnected()
		{
			bool connected;
			mTranslator.Connect("PlantSite");
			Assert.Equal(ConnectionResultCode.Success, mTranslator.IsConnected("PlantSite", out connected));
			Assert.True(connected);
			mTranslator.IsConnected("FarSite", out connected);
			Assert.False(connected);
		}

		[Fact]
		public void DisconnectKeepsProgramsSuspendedAndReadsThemAfterConnect()
		{
			bool connected;
			mTranslator.Connect("PlantSite");
			Create(3, "Meter1", 1, 21);
			Assert.Equal(ConnectionResultCode.Success, mTranslator.Disconnect("PlantSite"));
			mTranslator.IsConnected("PlantSite", out connected);
			Assert.False(connected);
			// A program created while connected outlives Disconnect. After a new Connect it reads
			// 12.5 again.
			Assert.Equal(ProgramResultCode.InitializationNotComplete, Run(3));
			Assert.Equal(ConnectionResultCode.Success, mTranslator.Connect("PlantSite"));
			Assert.Equal(12.5, Execute(3)[0]);
		}

		[Fact]
		public void DisposeSiteDropsADisconnectedSiteAndItsPrograms()
		{
			mTranslator.Connect("PlantSite");
			Create(4, "Meter1", 1, 21);
			mTranslator.Disconnect("PlantSite");
			// Disposing a disconnected site also drops its programs, so program 4's ID becomes
			// invalid.
			Assert.Equal(ConnectionResultCode.Success, mTranslator.DisposeSite("PlantSite"));
			Assert.Equal(ProgramResultCode.InvalidProgramID, Run(4));
			Assert.Equal(ConnectionResultCode.SiteNotFound, mTranslator.Disconnect("PlantSite"));
		}

		[Fact]
		public void CreateProgramSubscribesOrKeepsTheProgramUntilTheSiteConnects()
		{
			// Trace: before any Connect is tried, LateSite gives SiteNotFound. After the failed
			// Connect, the same create is kept as InitializationNotComplete. Once Late.txt exists,
			// Connect succeeds and program 5 reads.
			Assert.Equal(ProgramResultCode.SiteNotFound, Create(5, "LateMeter", 1, 21));
			Assert.Equal(ConnectionResultCode.ConnectFailed, mTranslator.Connect("LateSite"));
			Assert.Equal(ProgramResultCode.InitializationNotComplete, Create(5, "LateMeter", 1, 21));
			File.WriteAllText(Path.Combine(Plant.sServersDir, "Late.txt"), Plant.cItems);
			Assert.Equal(ConnectionResultCode.Success, mTranslator.Connect("LateSite"));
			Assert.Equal(12.5, Execute(5)[0]);
			Assert.Equal(ProgramResultCode.Success, Create(6, "LateMeter", 1, 21));

			// With Late.txt gone, the create fails and ID 20 is not kept, since the same ID
			// succeeds once the file is back.
			File.Delete(Path.Combine(Plant.sServersDir, "Late.txt"));
			Assert.Equal(ProgramResultCode.AssertGeneralFailure, Create(20, "LateMeter", 1, 21));
			File.WriteAllText(Path.Combine(Plant.sServersDir, "Late.txt"), Plant.cItems);
			Assert.Equal(ProgramResultCode.Success, Create(20, "LateMeter", 1, 21));
		}

		[Fact]
		public void ExecuteProgramAnswersEachStatementInOrder()
		{
			mTranslator.Connect("PlantSite");
			// The pairs are (1, 21), (1, 20), (100, 21) and (9999, 21). Handle 100 comes from
			// plant.tree, and 9999 is in neither the map nor the tree.
			Assert.Equal(ProgramResultCode.Success, Create(7, "Meter1", 1, 21, 1, 20, 100, 21, 9999, 21));
			ArrayList results = Execute(7);
			Assert.Equal(4, results.Count);
			Assert.Equal(12.5, results[0]);
			DateTime written = File.GetLastWriteTimeUtc(Path.Combine(Plant.sServersDir, "Plant.txt"));
			// Plant.txt's last write time is expected as seconds since the Unix epoch: ticks
			// divided by 1e7, as a double.
			Assert.Equal((written - DateTime.UnixEpoch).Ticks / 1e7, results[1]);
			Assert.Equal(230.5, results[2]);
			AssertException(ExceptionCode.ObjectNotFound, results[3]);
		}

		[Fact]
		public void QualityGivesSiteFailureWithItsReasonOrKeepsAnUncertainValue()
		{
			mTranslator.Connect("PlantSite");
			// 0x10 maps to Meter.Bad, whose badDeviceFailure quality gives SiteFailure with a
			// reason. Handle 3 maps to Meter.Unsure, which gives DataUncertain and keeps the value
			// 7.
			Create(8, "Meter1", 0x10, 21, 3, 21);
			ArrayList results = Execute(8);
			AssertException(ExceptionCode.SiteFailure, results[0]);
			Assert.Equal("Device Failure", ((IONExceptionType)results[0]).ReasonRaw);
			AssertException(ExceptionCode.DataUncertain, results[1]);
			Assert.Equal(7, ((IONExceptionType)results[1]).Value);
		}

		[Fact]
		public void AnItemThatFailedToSubscribeKeepsItsExceptionAcrossRuns()
		{
			mTranslator.Connect("PlantSite");
			Create(9, "Meter1", 4, 21, 1, 21);
			// Running twice shows that handle 4's failure is kept, while handle 1 in the same
			// program still reads.
			for (int run = 0; run < 2; run++)
			{
				ArrayList results = Execute(9);
				AssertException(ExceptionCode.SiteFailure, results[0]);
				Assert.Equal(12.5, results[1]);
			}
		}

		[Fact]
		public void TreeExceptionsOfFactoryModuleRegistersAreDefaulted()
		{
			mTranslator.Connect("PlantSite");
			// Handles 4864 and 30510 are in neither the map nor the tree, yet they are expected to
			// answer an empty string and 0.
			Create(10, "Meter1", 4864, 21, 30510, 21, 4900, 21);
			ArrayList results = Execute(10);
			Assert.Equal(string.Empty, results[0]);
			Assert.Equal(0, results[1]);
			AssertException(ExceptionCode.ObjectNotFound, results[2]);
		}

		[Fact]
		public void AProgramOfTreeStatementsRunsOnAConnectedSite()
		{
			mTranslator.Connect("PlantSite");
			Assert.Equal(ProgramResultCode.Success, Create(11, "Meter1", 100, 21, 101, 21));
			ArrayList results = Execute(11);
			Assert.Equal(230.5, results[0]);
			Assert.Equal("closed", results[1]);
		}

		[Fact]
		public void MapFileChangesMoveAStatementBetweenItsItemAndTheTree()
		{
			string map = Path.Combine(Plant.sSystemDir, "moving.xml");
			File.WriteAllText(map, Plant.MapXml("<H ION=\"1\" OPC=\"kW\"/>"));
			mTranslator.Connect("PlantSite");
			// Mover1's type uses moving.xml, which at first maps only handle 1, so handle 100
			// reads from the tree.
			Create(12, "Mover1", 1, 21, 100, 21, 101, 21);
			Assert.Equal(230.5, Execute(12)[1]);

			File.WriteAllText(map, Plant.MapXml("<H ION=\"1\" OPC=\"kW\"/><H ION=\"100\" OPC=\"Text\"/>"));
			// The test waits just over five seconds for the rewritten map to be seen. Handle 100
			// then reads the item Meter.Text.
			Thread.Sleep(5100);
			Assert.Equal(new object[] { 12.5, "on", "closed" }, Execute(12).ToArray());

			File.WriteAllText(map, Plant.MapXml("<H ION=\"1\" OPC=\"kW\"/>"));
			// Removing handle 100 from the map sends it back to the tree.
			Thread.Sleep(5100);
			Assert.Equal(new object[] { 12.5, 230.5, "closed" }, Execute(12).ToArray());
			bool connected;
			mTranslator.IsConnected("PlantSite", out connected);
			Assert.True(connected);
		}

		[Fact]
		public void ADeviceTypeWithNoTreeFileAnswersUndefinedAndKeepsTheSiteConnected()
		{
			mTranslator.Connect("PlantSite");
			// Program 17 includes handle 2, which plant.xml lacks, and BareMeter has no tree to
			// answer it. Programs 18 and 19 and the connection are unaffected.
			Create(17, "BareMeter", 1, 21, 2, 21);
			Create(18, "BareMeter", 1, 21);
			Create(19, "Meter1", 1, 21);
			Assert.Equal(ProgramResultCode.Undefined, Run(17));
			bool connected;
			mTranslator.IsConnected("PlantSite", out connected);
			Assert.True(connected);
			Assert.Equal(12.5, Execute(18)[0]);
			Assert.Equal(12.5, Execute(19)[0]);
			byte[] program = Plant.Program(1, 21, 2, 21);
			int length;
			byte[] results;
			Assert.Equal(ProgramResultCode.Undefined, mTranslator.ExecuteOneShot(program.Length, program, "BareMeter", out length, out results));
		}

		[Fact]
		public void AServerThatWentAwayGivesCommunicationErrorAndIsReadAgainAfterConnect()
		{
			string items = Path.Combine(Plant.sServersDir, "Gone.txt");
			mTranslator.Connect("GoneSite");
			Create(13, "GoneMeter", 1, 21);
			Execute(13);
			// After one good run the item file is deleted. The next run gives CommunicationError
			// and the one after gives InitializationNotComplete, until the file is back and
			// Connect succeeds.
			File.Delete(items);
			Assert.Equal(ProgramResultCode.CommunicationError, Run(13));
			Assert.Equal(ProgramResultCode.InitializationNotComplete, Run(13));
			File.WriteAllText(items, Plant.cItems);
			Assert.Equal(ConnectionResultCode.Success, mTranslator.Connect("GoneSite"));
			Assert.Equal(12.5, Execute(13)[0]);
		}

		[Fact]
		public void DestroyProgramForgetsTheProgram()
		{
			mTranslator.Connect("PlantSite");
			Create(14, "Meter1", 1, 21);
			Assert.Equal(ProgramResultCode.Success, mTranslator.DestroyProgram(14));
			Assert.Equal(ProgramResultCode.InvalidProgramID, Run(14));
		}

		[Fact]
		public void ExecuteOneShotAnswersWithoutAProgram()
		{
			mTranslator.Connect("PlantSite");
			byte[] program = Plant.Program(1, 21, 100, 21, 4, 21);
			int length;
			byte[] bytes;
			Assert.Equal(ProgramResultCode.Success, mTranslator.ExecuteOneShot(program.Length, program, "Meter1", out length, out bytes));
			ArrayList results = Plant.Results(bytes);
			Assert.Equal(12.5, results[0]);
			Assert.Equal(230.5, results[1]);
			AssertException(ExceptionCode.SiteFailure, results[2]);
		}

		[Fact]
		public void HarmlessMistakesGetTheirResultCodes()
		{
			Assert.Equal(ConnectionResultCode.SiteNotFound, mTranslator.Connect(null));
			Assert.Equal(ConnectionResultCode.SiteNotFound, mTranslator.Connect(string.Empty));
			// The failed Connect leaves NoSuchSite known, so its Disconnect gives NotConnected,
			// while OtherSite, never tried, is not found.
			Assert.Equal(ConnectionResultCode.ConnectFailed, mTranslator.Connect("NoSuchSite"));
			Assert.Equal(ConnectionResultCode.NotConnected, mTranslator.Disconnect("NoSuchSite"));
			Assert.Equal(ConnectionResultCode.SiteNotFound, mTranslator.Disconnect("OtherSite"));

			Assert.Equal(ProgramResultCode.InvalidProgramID, Run(99));
			Assert.Equal(ProgramResultCode.InvalidProgramID, mTranslator.DestroyProgram(99));

			mTranslator.Connect("PlantSite");
			// An unknown device and three bytes that are not a program both give
			// ErrorBadImplementation.
			Assert.Equal(ProgramResultCode.ErrorBadImplementation, Create(15, "NoSuchDevice", 1, 21));
			byte[] notAProgram = new byte[] { 1, 2, 3 };
			int length;
			byte[] results;
			Assert.Equal(ProgramResultCode.ErrorBadImplementation, mTranslator.CreateProgram(3, notAProgram, 16, "Meter1", ProgramPriority.Normal, 1000));
			Assert.Equal(ProgramResultCode.ErrorBadImplementation, mTranslator.ExecuteOneShot(3, notAProgram, "Meter1", out length, out results));
		}
	}
}
