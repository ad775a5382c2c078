/*
 * Holds one device type's cached name, tree file name and map file name, with the time the record
 * was last set by the constructor or Update. NomInfo keys these records by type ID and copies the
 * two file names into the device information it returns.
 */
using System;

namespace ValreNex.OpcImport.DA.Config
{
	/// <summary>
	/// Device type information.
	/// </summary>
	internal sealed class DeviceType
	{
		public string Name
		{
			get
			{
				return mName;
			}
		}
		/// <summary>
		/// Setting a file name through this property does not change LastUpdate.
		/// </summary>
		public string IONTreeFilename
		{
			get
			{
				return mIONTreeFilename;
			}
			set
			{
				mIONTreeFilename = value;
			}
		}
		public string MapFilename
		{
			get
			{
				return mMapFilename;
			}
			set
			{
				mMapFilename = value;
			}
		}
		public DateTime LastUpdate
		{
			get
			{
				return mLastUpdate;
			}
		}

		public DeviceType(string name, string treeFilename, string mapFilename)
		{
			mName = name;
			mIONTreeFilename = treeFilename;
			mMapFilename = mapFilename;

			mLastUpdate = DateTime.Now;
		}

		public void Update(string name, string treeFilename, string mapFilename)
		{
			mName = name;
			mIONTreeFilename = treeFilename;
			mMapFilename = mapFilename;

			mLastUpdate = DateTime.Now;
		}

		private string mName;
		private string mIONTreeFilename;
		private string mMapFilename;
		private DateTime mLastUpdate;
	}
}
