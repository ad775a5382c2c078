// Stand-in for the product settings component (Interop.PMLProductInfo): reads the settings from the
// environment variables NOM_CONNECTION_STRING, NOM_REFRESH_PERIOD_MS (optional, 5000),
// TRANSLATORS_SYSTEM_DIR and TRANSLATORS_USER_DIR; a missing one throws, as the product's lookup would.
using System;
using System.Globalization;

namespace Interop.PMLProductInfo
{
	/// <summary>
	/// The product's NOM settings.
	/// </summary>
	public class ProductInfoClass
	{
		public string NOMConnectionString
		{
			get
			{
				return Settings.Get("NOM_CONNECTION_STRING");
			}
		}

		/// <summary>
		/// Seconds; there is no setting for it here.
		/// </summary>
		public int NOMConnectionTimeout
		{
			get
			{
				return 60;
			}
		}

		public int NOMRefreshPeriod_ms
		{
			get
			{
				string period = Environment.GetEnvironmentVariable("NOM_REFRESH_PERIOD_MS");
				return string.IsNullOrEmpty(period) ? 5000 : int.Parse(period, CultureInfo.InvariantCulture);
			}
		}
	}

	/// <summary>
	/// The product's folders.
	/// </summary>
	public class ProductDirectoriesClass
	{
		/// <summary>
		/// The translators folder of the user, or of the system.
		/// </summary>
		public string get_Translators(bool user)
		{
			return Settings.Get(user ? "TRANSLATORS_USER_DIR" : "TRANSLATORS_SYSTEM_DIR");
		}
	}

	internal static class Settings
	{
		public static string Get(string name)
		{
			string value = Environment.GetEnvironmentVariable(name);
			if (string.IsNullOrEmpty(value))
			{
				throw new InvalidOperationException("The setting " + name + " is missing.");
			}
			return value;
		}
	}
}
