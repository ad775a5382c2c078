/*
 * Caches one site's server URL under its name. Setting ServerUrl also stamps LastUpdate, which
 * NomInfo checks to decide when the site is queried again.
 */
using System;

namespace ValreNex.OpcImport.DA.Config
{
	internal sealed class Site
	{
		public string ServerUrl
		{
			get
			{
				return mServerUrl;
			}
			set
			{
				mServerUrl = value;
                mLastUpdate = DateTime.Now;
			}
		}

		public DateTime LastUpdate
		{
			get
			{
				return mLastUpdate;
			}
		}

		public string Name
		{
			get
			{
				return mName;
			}

		}

		public Site(string name, string serverUrl)
		{
			mServerUrl = serverUrl;
			mName = name;

			mLastUpdate = DateTime.Now;
		}

		private string mServerUrl;
		private DateTime mLastUpdate;
		private string mName;
	}
}
