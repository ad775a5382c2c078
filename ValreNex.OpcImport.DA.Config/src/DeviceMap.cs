using System;
using System.Xml;
using System.Text;
using System.IO;
using System.Collections;
using System.Globalization;

namespace ValreNex.OpcImport.DA.Config
{
	/// <summary>
	/// Device map class.
	/// </summary>
	public sealed class DeviceMap
	{
		private string FullFilename
		{
			get
			{
				if (mFullFilename == null)
				{
					mFullFilename = Map.BuildFullName(mFilename);
				}
				return mFullFilename;
			}
		}

		/// <summary>
		/// The points table starts empty; it is filled only by a load from the file.
		/// </summary>
		public DeviceMap(int deviceTypeID, string filename)
		{
			mDeviceTypeID = deviceTypeID;
			mFilename = filename;
		}

		public DeviceMap(int deviceTypeID, string filename, Hashtable points)
		{
			mDeviceTypeID = deviceTypeID;
			mFilename = filename;
			mPoints = points;
		}

		/// <summary>
		/// Map built in memory, with no file; the device type ID is 0 and the filename is null.
		/// </summary>
		public DeviceMap(Hashtable points)
		{
			mDeviceTypeID = 0;
			mFilename = null;
			mPoints = points;
		}

		/// <summary>
		/// Update the filename.
		/// </summary>
		public void UpdateFilename(string filename)
		{
			// Clearing both times makes the next check see the new file as changed and reload it.
			if (mFilename != filename)
			{
				mFilename = filename;
				mFullFilename = null;
				mLastTimeFileChecked = mLastFileTime = DateTime.MinValue;
			}
		}

		/// <summary>
		/// Checks last change time on file & reloads if required.
		/// </summary>
		private void RefreshIfNeeded()
		{
			// One timestamp is taken so the check and the stored check time agree.
			DateTime now = DateTime.Now;	// Use consistent time reference in method

			// The file time is read at most once in each 5-second period; calls in between use the
			// loaded points. A map built in memory has no file to check.
			if (mFilename != null && IsTimeToCheckFile(now))
			{
				if (IsFileTimeChanged())
				{
					Reload();
				}

				mLastTimeFileChecked = now;
			}
		}

		/// <summary>
		/// Checks if it is time to check the file's last time.
		/// </summary>
		private bool IsTimeToCheckFile(DateTime now)
		{
			// Both times start at MinValue, so the first call always checks the file.
			return ((now - mLastTimeFileChecked) > mFileCheckMinPeriod);
		}

		/// <summary>
		/// Checks if file time is changed.
		/// </summary>
		private bool IsFileTimeChanged()
		{
			bool result = false;

			try
			{
				// If the file is missing or unreadable, the catch reports a change; the reload
				// then throws on open.
				DateTime time = File.GetLastWriteTime(FullFilename);
				if (mLastFileTime != time)
				{
					result = true;
					mLastFileTime = time;
				}
			}
			catch
			{
				result = true;
			}

			return result;
		}

		/// <summary>
		/// Add a point.
		/// </summary>
		/// <param name="handle"></param>
		/// <param name="itemID"></param>
		private void AddPoint(int handle, string itemID)
		{
			mPoints.Add(handle, itemID);
		}

		/// <summary>
		/// Check if the device map contains the handle.
		/// </summary>
		/// <param name="handle">The ION handle.</param>
		/// <returns>Returns true if the handle is in the Device Map.</returns>
		public bool Contains(int handle)
		{
			RefreshIfNeeded();

			return mPoints.Contains(handle);
		}

		/// <summary>
		/// Gets any changes since last call.
		/// </summary>
		public MapChange GetChanges(IMapEntry[] entries)
		{
			Hashtable addedTags = null;
			Hashtable removedTags = null;

			RefreshIfNeeded();

			for (int i = 0; i < entries.Length; i++)
			{
				if (entries[i].Mapable)
				{
					// A handle that is not in the map gives a null tag.
					string newTag = (string)mPoints[entries[i].Handle];
					if (newTag != entries[i].Tag)
					{
						// The new tag is recorded under added and the entry's previous tag under
						// removed, each with this entry's index.
						string oldEntryTag = entries[i].Tag;

						entries[i].Tag = newTag;
						// An empty or null tag leaves the entry unmapped, but it still counts as a
						// change.
						entries[i].Mapped = ((newTag != null) && (newTag.Length > 0));

						UpdateDiff(ref addedTags, newTag, i);
						UpdateDiff(ref removedTags, oldEntryTag, i);
					}
				}
			}

			MapChange ret = null;
			// Returns null when nothing changed, so callers must test for null.
			if (addedTags != null || removedTags != null)
			{
				ret = new MapChange(addedTags, removedTags);
			}
			return ret;
		}

		/// <summary>
		/// Builds a 'MapChange' object usefull for OPC where only additions are expected.
		/// Basically, all entries will be built into the AddedTags hashtable.
		/// </summary>
		/// <param name="entries">The array of entries describing union names.</param>
		/// <returns>The 'MapChange' object.</returns>
		public MapChange BuildAllAddChange(IMapEntry[] entries)
		{
			Hashtable addedTags = null;
			RefreshIfNeeded();

			for (int i = 0; i < entries.Length; i++)
			{
				if (entries[i].Mapable)
				{
					string newTag = (string)mPoints[entries[i].Handle];
					// Handles with no tag are skipped; an empty tag is still added, but the entry
					// is marked unmapped.
					if (newTag != null)
					{
						entries[i].Tag = newTag;
						entries[i].Mapped = ((newTag != null) && (newTag.Length > 0));

						UpdateDiff(ref addedTags, newTag, i);
					}
				}
			}
			// Always returns an object; AddedTags is null if no entry had a tag.
			MapChange ret = new MapChange(addedTags, null);
			return ret;
		}

		/// <summary>
		/// Updates diffrence Hashtable.
		/// </summary>
		/// <param name="diff">Hashtable containing points that are different to be updated.</param>
		/// <param name="tag">The point's tag.</param>
		/// <param name="index">The index of the point in the array.</param>
		private static void UpdateDiff(ref Hashtable diff, string tag, int index)
		{
			// A null tag is no tag to add or remove, so it is left out.
			if (tag == null)
			{
				return;
			}

			if (diff == null)
			{
				// It is extremely rare to make more than 1 entry in diff Hastable.
				diff = new Hashtable(1);
			}

			if (!diff.ContainsKey(tag))
			{
				// It is extremely rare to make more than 1 entry in diff ArrayList.
				ArrayList indicesList = new ArrayList(1);
				indicesList.Add(index);

				diff.Add(tag, indicesList);
			}
			else
			{
				((ArrayList)diff[tag]).Add(index);
			}
		}

		/// <summary>
		/// Resolve all tags.
		/// </summary>
		public bool ResolveTags(IMapEntry[] entries)
		{
			bool somethingMapped = false;
			RefreshIfNeeded();

			for (int i = 0; i < entries.Length; i++)
			{
				if (entries[i].Mapable)
				{
					string newTag = (string)mPoints[entries[i].Handle];
					if ((newTag != null) && (newTag.Length > 0))
					{
						entries[i].Tag = newTag;
						entries[i].Mapped = true;
						somethingMapped = true;
					}
					else
					{
						// The old Tag is kept; only the Mapped flag is cleared.
						entries[i].Mapped = false;
					}
				}
			}
			return somethingMapped;
		}

		/// <summary>
		/// Load from file.
		/// </summary>
		public void Load(bool forceReload)
		{
			// Without a forced reload, a file whose time has not changed keeps the current points.
			if (forceReload || IsFileTimeChanged())
			{
				Reload();
			}
		}

		/// <summary>
		/// Reload data from file.
		/// </summary>
		private void Reload()
		{
			// The points are cleared before the file is opened, so a failed reload leaves the map
			// empty. The file time is cleared until the reload ends, so a failed reload is tried
			// again at the next check.
			mPoints.Clear();
			DateTime fileTime = mLastFileTime;
			mLastFileTime = DateTime.MinValue;

			using XmlTextReader reader = new XmlTextReader(FullFilename);
			reader.DtdProcessing = DtdProcessing.Ignore;

			while (reader.Read())
			{
				// check if the current node is an element
				if (reader.NodeType == XmlNodeType.Element && reader.Name == cMapInfoElementName)
				{
					// If an attribute is missing, MoveToAttribute fails and the reader keeps its
					// position; Value then comes from that position, not from the attribute.
					reader.MoveToAttribute(cIONHandleAttributeName);
					string sHandle = reader.Value;

					reader.MoveToAttribute(cOpcTagAttributeName);
					string sOpcTag = reader.Value;

					// A handle repeated in the file makes Hashtable.Add throw, which ends the
					// reload part way through.
					AddMapEntry(sHandle, sOpcTag);
				}
			}

			reader.Close();
			mLastFileTime = fileTime;
		}

		/// <summary>
		/// Add a map entry by converting the ion handle string to the ion handle number.
		/// </summary>
		private void AddMapEntry(string handleStr, string opcTag)
		{
			int handleNum;

			// Example: "0x1F" is read as hex 31 and "31" as decimal 31. The prefix test is
			// case-sensitive.
			if (handleStr.StartsWith(cHexPrefix))
			{
				try
				{
					handleNum = int.Parse(handleStr.Substring(cHexPrefix.Length), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				}
				catch
				{
					throw new ApplicationException("Invalid value for ION Handle: " + handleStr + ".");
				}
			}
			else
			{
				try
				{
					handleNum = Int32.Parse(handleStr, CultureInfo.InvariantCulture);
				}
				catch
				{
					throw new ApplicationException("Invalid value for ION Handle: " + handleStr + ".");
				}
			}

			AddPoint(handleNum, opcTag);
		}

		/// <summary>
		/// Get the ION user path for a filename.
		/// </summary>
		public static string GetUserPath(string filename)
		{
			return Map.BuildFullName(filename, PathRoot.ForceIONUser);
		}

		/// <summary>
		/// Gets the ION system path for a filename.
		/// </summary>
		public static string GetSystemPath(string filename)
		{
			return Map.BuildFullName(filename, PathRoot.ForceIONSystem);
		}

		/// <summary>
		/// Save the device map to a file.
		/// </summary>
		/// <param name="filename"> The filename.</param>
		/// <param name="fullName">Indicates that the file name provided is full file name.</param>
		/// <returns>The full name of the file.</returns>
		public string SaveAs(string filename, bool fullName)
		{
			string fileFullName = fullName ? filename : Map.BuildFullName(filename, PathRoot.ForceIONUser);

			using XmlTextWriter writer = new XmlTextWriter(fileFullName, Encoding.UTF8);
			writer.Formatting = Formatting.Indented;

			writer.WriteProcessingInstruction("xml", @"version=""1.0"" encoding=""UTF-8""");
			writer.WriteStartElement(cRootNodeName);
			writer.WriteAttributeString("xmlns", "x", null, cXSchemaName);
			writer.WriteStartElement(cDeviceInfoElementName);
			writer.WriteString("This map was automatically generated.");
			writer.WriteEndElement();

			// Hashtable order is not defined, so entries are written in no fixed order.
			foreach (DictionaryEntry point in mPoints)
			{
				writer.WriteStartElement(cMapInfoElementName);
				// Handles are written in decimal, which AddMapEntry reads back without the hex
				// prefix.
				writer.WriteAttributeString(null, cIONHandleAttributeName, null, point.Key.ToString());
				writer.WriteAttributeString(null, cOpcTagAttributeName, null, (string)point.Value);
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
			writer.Close();

			return fileFullName;
		}

		private int mDeviceTypeID;
		private string mFilename;
		private string mFullFilename;

		private DateTime mLastFileTime = DateTime.MinValue;
		private DateTime mLastTimeFileChecked = DateTime.MinValue;
		/// <summary>
		/// Sets the least time between file-time checks in RefreshIfNeeded.
		/// </summary>
		private readonly TimeSpan mFileCheckMinPeriod = TimeSpan.FromSeconds(5);

		private Hashtable mPoints = new Hashtable();

		// Constants
		private const string cXSchemaName = "OpcImport-schema.xml";

		private const string cRootNodeName = "OpcImportTranslationMap";

		private const string cDeviceInfoElementName = "DeviceInfo";

		private const string cMapInfoElementName = "H";

		private const string cIONHandleAttributeName = "ION";

		private const string cOpcTagAttributeName = "OPC";

		private const string cHexPrefix = "0x";
	}
}
