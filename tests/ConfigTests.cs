/*
 * Exercises Map and DeviceMap against the NOM rows and files that the Plant fixture creates. The
 * tests cover NOM look-ups and their cached refresh, handle-to-tag resolution, change sets after a
 * map reload, saving and path resolution, and the system log's line format. Some tests rewrite
 * shared files and NOM rows that the process-wide caches also read, which is why they share the
 * "Plant" fixture.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using ValreNex.OpcImport.DA.Config;
using Xunit;

namespace ValreNex.OpcImport.DA.Tests
{
	/// <summary>
	/// The configuration library's jobs, through its public calls.
	/// </summary>
	[Collection("Plant")]
	public class ConfigTests
	{
		private static string SystemFile(string name)
		{
			return Path.Combine(Plant.sSystemDir, name);
		}

		[Fact]
		public void NomLookUpsAnswerFromTheNomAndNameWhatTheyLack()
		{
			// Meter1 leads to the port PlantSite and that port's gate address. The tree file comes
			// back as a full system-folder path, but the device map name comes back bare.
			// BlankMeter's type has NULL files and gives null.
			Assert.Equal("opcda://localhost/Plant", Map.GetUrl("PlantSite"));
			Assert.Equal("PlantSite", Map.GetSiteName("Meter1"));
			Assert.Equal(SystemFile("plant.tree"), Map.GetTreeFilename("Meter1"));
			Assert.Equal("plant.xml", Map.GetDeviceMapFilename("Meter1"));
			Assert.Null(Map.GetTreeFilename("BlankMeter"));
			Assert.Null(Map.GetDeviceMapFilename("BlankMeter"));
			Assert.Contains("NoSuchDevice", Assert.Throws<ApplicationException>(() => Map.GetSiteName("NoSuchDevice")).Message);
			Assert.Contains("NoSuchSite", Assert.Throws<ApplicationException>(() => Map.GetUrl("NoSuchSite")).Message);
		}

		[Fact]
		public void TheNomIsAskedAgainAfterTheRefreshPeriod()
		{
			// The first read must come before the UPDATE so that the old address is cached. The
			// 1100 ms sleep just outlasts the fixture's 1000 ms NOM_REFRESH_PERIOD_MS.
			Assert.Equal("opcda://localhost/Old", Map.GetUrl("MovingSite"));
			Plant.Nom("UPDATE Gate SET address = 'opcda://localhost/New' WHERE ID = 5");
			Assert.Equal("opcda://localhost/Old", Map.GetUrl("MovingSite"));
			Thread.Sleep(1100);
			Assert.Equal("opcda://localhost/New", Map.GetUrl("MovingSite"));
		}

		[Fact]
		public void DeviceMapLookUpsResolveHandlesToTags()
		{
			// plant.xml maps handles 1, 0x10, 3 and 4. Handle 100 is only in plant.tree, so its
			// entry stays unmapped. ResolveTags returns the device's tag prefix and sets each
			// found Tag to the bare item name.
			Assert.True(Map.Contains("Meter1", 1));
			Assert.False(Map.Contains("Meter1", 100));
			Entry[] entries = new Entry[] { new Entry(1), new Entry(100) };
			Assert.Equal("Meter.", Map.ResolveTags("Meter1", entries));
			Assert.Equal("kW", entries[0].Tag);
			Assert.False(entries[1].Mapped);

			MapChange change = Map.GetChanges("Meter1", null, new Entry[] { new Entry(3) });
			Assert.Equal("Meter.", change.TagsPrefix);
			Assert.Equal(new object[] { "Unsure" }, new ArrayList(change.AddedTags.Keys).ToArray());
		}

		[Fact]
		public void MapHandlesAreDecimalOrHexAndABadOneThrows()
		{
			// Handles parse as decimal or as 0x-prefixed hex, so "0x1F" is 31. Both "7x" and
			// "0xZZ" are rejected with the exact message below.
			File.WriteAllText(SystemFile("handles.xml"), Plant.MapXml("<H ION=\"7\" OPC=\"A\"/><H ION=\"0x1F\" OPC=\"B\"/>"));
			DeviceMap map = new DeviceMap(50, "handles.xml");
			map.Load(true);
			Assert.True(map.Contains(7));
			Assert.True(map.Contains(31));

			foreach (string handle in new string[] { "7x", "0xZZ" })
			{
				File.WriteAllText(SystemFile("handles.xml"), Plant.MapXml("<H ION=\"" + handle + "\" OPC=\"A\"/>"));
				ApplicationException error = Assert.Throws<ApplicationException>(() => map.Load(true));
				Assert.Equal("Invalid value for ION Handle: " + handle + ".", error.Message);
			}
		}

		[Fact]
		public void AMapChangeListsTheAddedAndRemovedTags()
		{
			// Trace: the first map gives 1 to A and 2 to B, so entries 0 and 1 resolve and entry 2
			// (handle 3) does not. After the reload with 2 to C and 3 to D, the lists hold entry
			// indexes, not handles. C and D are added for 1 and 2, A and B are removed for 0 and
			// 1, and entry 0 ends unmapped. A second call with nothing new returns null.
			File.WriteAllText(SystemFile("change.xml"), Plant.MapXml("<H ION=\"1\" OPC=\"A\"/><H ION=\"2\" OPC=\"B\"/>"));
			DeviceMap map = new DeviceMap(51, "change.xml");
			Entry[] entries = new Entry[] { new Entry(1), new Entry(2), new Entry(3) };
			map.ResolveTags(entries);
			File.WriteAllText(SystemFile("change.xml"), Plant.MapXml("<H ION=\"2\" OPC=\"C\"/><H ION=\"3\" OPC=\"D\"/>"));
			map.Load(true);

			MapChange change = map.GetChanges(entries);
			Assert.Equal(2, change.AddedTags.Count);
			Assert.Equal(new object[] { 1 }, ((ArrayList)change.AddedTags["C"]).ToArray());
			Assert.Equal(new object[] { 2 }, ((ArrayList)change.AddedTags["D"]).ToArray());
			Assert.Equal(2, change.RemovedTags.Count);
			Assert.Equal(new object[] { 0 }, ((ArrayList)change.RemovedTags["A"]).ToArray());
			Assert.Equal(new object[] { 1 }, ((ArrayList)change.RemovedTags["B"]).ToArray());
			Assert.False(entries[0].Mapped);
			Assert.Null(map.GetChanges(entries));
		}

		[Fact]
		public void ADeviceMapIsSavedToTheUserFolderAndLoadedBack()
		{
			Hashtable points = new Hashtable();
			points.Add(5, "Saved.kW");
			points.Add(32, "Saved.V");
			// A map built from a handle-to-tag table needs no file. SaveAs writes it to the user
			// folder and returns that path, where a later load by name finds it.
			DeviceMap memory = new DeviceMap(points);
			Assert.True(memory.Contains(5));
			string saved = memory.SaveAs("saved.xml", false);
			Assert.Equal(DeviceMap.GetUserPath("saved.xml"), saved);
			Assert.Equal(Path.Combine(Plant.sUserDir, "saved.xml"), saved);
			Assert.Equal(SystemFile("saved.xml"), DeviceMap.GetSystemPath("saved.xml"));

			DeviceMap loaded = new DeviceMap(60, "saved.xml");
			loaded.Load(true);
			Assert.True(loaded.Contains(5));
			Assert.True(loaded.Contains(32));

			// OSFileSystem keeps the path as given. IONUserOrSystem prefers an existing user file
			// (saved.xml) over the system one (plant.xml). ForceIONSystem gives the system path
			// even when a user copy exists.
			Assert.Equal("/any/map.xml", Map.BuildFullName("/any/map.xml", PathRoot.OSFileSystem));
			Assert.Equal(saved, Map.BuildFullName("saved.xml", PathRoot.IONUserOrSystem));
			Assert.Equal(SystemFile("plant.xml"), Map.BuildFullName("plant.xml", PathRoot.IONUserOrSystem));
			Assert.Equal(SystemFile("saved.xml"), Map.BuildFullName("saved.xml", PathRoot.ForceIONSystem));
		}

		[Fact]
		public void TheSystemLogIsWrittenAtTheMatchingPriority()
		{
			// Diagnostics prints as Debug, Error as Fatal and Critical as None, as the paired
			// prefixes show.
			SystemLogPriority[] priorities = new SystemLogPriority[] { SystemLogPriority.Diagnostics, SystemLogPriority.Info, SystemLogPriority.Warning, SystemLogPriority.Error, SystemLogPriority.Critical };
			string[] expected = new string[] { "[Debug] Connection", "[Info] Connection", "[Warning] Connection", "[Fatal] Connection", "[None] Connection" };
			for (int i = 0; i < priorities.Length; i++)
			{
				string log = Plant.Log(() => Map.WriteIONSystemLog("logged", priorities[i], null, null, "Target", true));
				Assert.StartsWith(expected[i] + " OPC Translator (SITESERVER) Target: logged", log);
			}
		}
	}
}
