/*
 * Holds one device's cached NOM record (address space path, device type ID and site name) with the
 * time it was last set. NomInfo keys these records by name and compares LastUpdate with its
 * refresh period to decide when to query the device again.
 */
using System;

namespace ValreNex.OpcImport.DA.Config
{
	/// <summary>
	/// Summary description for Device.
	/// </summary>
	internal sealed class Device
	{
		public string Name
		{
			get
			{
				return mName;
			}
		}
		public string AddressSpacePath
		{
			get
			{
				return mAddressSpacePath;
			}
		}
		public int DeviceTypeID
		{
			get
			{
				return mDeviceTypeID;
			}
		}
		public string SiteName
		{
			get
			{
				return mSiteName;
			}
		}
		public DateTime LastUpdate
		{
			get
			{
				return mLastUpdate;
			}
		}
		/// <summary>
		/// The name must not be null because it is the cache key; the other values are stored as
		/// given, including null or empty strings.
		/// </summary>
		public Device(string name, string addressSpacePath, int deviceTypeID, string siteName)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			mName = name;
			mAddressSpacePath = addressSpacePath;
			mDeviceTypeID = deviceTypeID;
			mSiteName = siteName;
			mLastUpdate = DateTime.Now;
		}

		public void Update(string addressSpacePath, int deviceTypeID, string siteName)
		{
			mAddressSpacePath = addressSpacePath;
			mDeviceTypeID = deviceTypeID;
			mSiteName = siteName;
			mLastUpdate = DateTime.Now;
		}

		private string mName;
		private string mAddressSpacePath;
		private int mDeviceTypeID;
		private string mSiteName;
		private DateTime mLastUpdate;
	}
}
