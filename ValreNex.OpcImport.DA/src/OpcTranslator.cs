/*
 * Implements ISubscriptionTranslator by routing site and program calls to XLSite objects. Sites
 * are kept by name in mSites, and program IDs map to their site's name in mPrograms, so a program
 * call finds its site in two lookups. Connect creates and stores a site on first use,
 * CreateProgram records a program ID only when the site keeps the program, and DestroyProgram and
 * Disconnect forget IDs and sites again. Exceptions are caught and turned into result codes and
 * log entries, with repeated connect or disconnect failures for a site logged once until the next
 * success.
 */
using ValreNex.ION.Translator;
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using ValreNex.OpcImport.DA.Config;


namespace ValreNex.OpcImport.DA
{
	[Guid("5D028F6F-47CA-4415-B9E1-72D0B69DD100")]
	public class OpcTranslator : ISubscriptionTranslator
	{
		#region InternalStuff

		/// <summary>
		/// Site name to XLSite; wrapped as synchronized in the constructor and also locked on
		/// SyncRoot for multi-step work.
		/// </summary>
		private Hashtable mSites = new Hashtable();
		/// <summary>
		/// Program ID to the name of the site that owns the program.
		/// </summary>
		private Hashtable mPrograms = new Hashtable();
		/// <summary>
		/// Names of sites whose connect failure has already been logged; the stored values are null
		/// and unused.
		/// </summary>
		private IDictionary mSitesFailedConnectionReported = new Hashtable();
		/// <summary>
		/// Names of sites whose disconnect failure has already been logged, kept the same way as
		/// the connect set.
		/// </summary>
		private IDictionary mSitesFailedDisconnectionReported = new Hashtable();

		public OpcTranslator()
		{
			mSites = Hashtable.Synchronized(mSites);	
			mPrograms = Hashtable.Synchronized(mPrograms);
		}
		
		private XLSite GetSite(string name)
		{
			XLSite site = null;
			lock (mSites.SyncRoot)
			{
				site = (XLSite) mSites[name];
			}

			return site;
		}

		/// <summary>
		/// Takes the programs lock to find the site name, then the sites lock to find the site, one
		/// after the other and not nested. An unknown ID leaves the name empty and returns null, as
		/// does a site removed between the two steps.
		/// </summary>
		private XLSite GetSite(int programID)
		{
			XLSite site = null;

			string siteName = string.Empty;

			lock (mPrograms.SyncRoot)
			{
				if(mPrograms.ContainsKey(programID))
				{

					siteName = (string) mPrograms[programID];
				}
			}

			if(siteName.Length != 0)
			{
				lock (mSites.SyncRoot)
				{
					site = (XLSite) mSites[siteName];
				}
			}

			return site;
		}

		/// <summary>
		/// The first site stored under a name is kept and returned; a later one with the same name
		/// is dropped, so its caller goes on with the kept one.
		/// </summary>
		private XLSite StoreSite(string name, XLSite site)
		{
			lock (mSites.SyncRoot)
			{
				if(!mSites.ContainsKey(name))
				{
					mSites.Add(name, site);
				}
				return (XLSite) mSites[name];
			}
		}

		/// <summary>
		/// Hashtable.Add throws on an ID that is already stored, and CreateProgram's catch turns
		/// that into ErrorBadImplementation.
		/// </summary>
		private void StoreProgramID(int programID, string siteName)
		{
			lock (mPrograms.SyncRoot)
			{
				mPrograms.Add(programID, siteName);
			}
		}

		private void ForgetProgramID(int programID)
		{
			lock (mPrograms.SyncRoot)
			{
				if(mPrograms.ContainsKey(programID))
				{
					mPrograms.Remove(programID);
				}
			}
		}

		/// <summary>
		/// Drops every program ID mapped to the site, then the site itself. The programs table is
		/// copied, cleared and refilled with the other sites' entries under its lock, e.g. {1:"A",
		/// 2:"B", 3:"A"} with site "A" leaves {2:"B"}.
		/// </summary>
		private void ForgetSite(string siteName)
		{
			// Make a copy of keys to leave all the collections nice and in sync
			lock (mPrograms.SyncRoot)
			{
				if (mPrograms.ContainsValue(siteName))
				{
					int idx = 0;
					int count = mPrograms.Count;
					DictionaryEntry[] keys = new DictionaryEntry[count];
					mPrograms.CopyTo(keys, 0);

					mPrograms.Clear();
					for(idx = 0; idx < count; idx++)
					{
						if((string)keys[idx].Value != siteName)
						{
							mPrograms.Add(keys[idx].Key, keys[idx].Value);
						}
					}
				}
			}

			lock (mSites.SyncRoot)
			{
				mSites.Remove(siteName);
			}
		}

		#endregion InternalStuff

		#region ISubscriptionTranslator
		/// <summary>
		/// A null or empty name gives SiteNotFound and a connected site gives AlreadyConnected.
		/// Otherwise a known disconnected site is reused, or a new site goes through StoreSite,
		/// which returns whichever site was stored first. The attempt is logged, and a thrown
		/// exception becomes ConnectFailed.
		/// </summary>
		public ConnectionResultCode Connect(string siteName)
		{
			ConnectionResultCode result = ConnectionResultCode.Success;

			if(siteName == null || siteName.Length == 0)
			{
				result = ConnectionResultCode.SiteNotFound;
			}
			else
			{
				XLSite site = GetSite(siteName);	
				if(site != null && site.IsConnected)
				{
					result = ConnectionResultCode.AlreadyConnected;
				}
				else
				{
					if(site == null)
					{
						site = new XLSite(siteName);
						site = StoreSite(siteName, site);
					}

					try
					{
						site.Connect();
						ReportConnectionResults(siteName, true, false, null);
					}
					catch(Exception connexc)
					{
						ReportConnectionResults(siteName, false, false, connexc);
						result = ConnectionResultCode.ConnectFailed;
					}
				}
			}
			return result;
		}

		private static void InterlockedRemove(IDictionary dictionary, object key)
		{
			lock(dictionary.SyncRoot)
			{
				dictionary.Remove(key);
			}
		}

		/// <summary>
		/// Success logs at Info every time and clears both failure sets for the site, so the next
		/// failure of either kind is logged again. A failure logs at Error only if the site is not
		/// yet in the matching set; the check and insert share one lock so only one caller logs,
		/// while the log write happens outside it.
		/// </summary>
		private void ReportConnectionResults(string siteName, bool success, bool disconnection,  Exception exception)
		{
			IDictionary failedConnect = disconnection ? mSitesFailedDisconnectionReported : mSitesFailedConnectionReported;
			string message = disconnection ? (success ? "Site disconnected" : "Failed to disconnect from site") :
				(success ? "Site connected" : "Failed to connect to site");

			if (success)
			{
				XLSite.WriteSystemLogInfo(message, SystemLogPriority.Info, null, siteName, true);
				
				// In case last connect/discennect failed that time report it again, otherwise we wont see anything!
				InterlockedRemove(mSitesFailedConnectionReported, siteName);
				InterlockedRemove(mSitesFailedDisconnectionReported, siteName);
			}
			else
			{
				bool exists;
				lock (failedConnect.SyncRoot)
				{
					exists = failedConnect.Contains(siteName);
					if (!exists)
					{
						failedConnect.Add(siteName, null);
					}
				}
				if (!exists)
				{
					XLSite.WriteSystemLogInfo(message, SystemLogPriority.Error, null, siteName, true, exception);
				}
			}
		}


		/// <summary>
		/// Always returns Success; an unknown site reports connected as false.
		/// </summary>
		public ConnectionResultCode IsConnected(string siteName, out bool connected)
		{
			ConnectionResultCode result = ConnectionResultCode.Success;
			XLSite site = GetSite(siteName);
			connected = site != null && site.IsConnected;

				
			return result;
		}

		public ConnectionResultCode Disconnect(string siteName)
		{
			return Disconnect(siteName, /* dispose = */ false);
		}

		public ConnectionResultCode DisposeSite(string siteName)
		{
			return Disconnect(siteName, /* dispose = */ true);
		}

		/// <summary>
		/// Without dispose, a known but disconnected site gives NotConnected; with dispose, the
		/// site's Disconnect runs anyway. After a successful call the site and its program IDs are
		/// forgotten when it has no programs left or when disposing; an exception is logged and
		/// gives ErrorDisconnectFailed.
		/// </summary>
		private ConnectionResultCode Disconnect(string siteName, bool dispose)
		{
			ConnectionResultCode result = ConnectionResultCode.Success;
			XLSite site = GetSite(siteName);

			if(site == null)
			{
				result = ConnectionResultCode.SiteNotFound;
			}
			else if(!site.IsConnected && !dispose)
			{
				result = ConnectionResultCode.NotConnected;
			}
			else
			{
				try
				{
					site.Disconnect(dispose);
					ReportConnectionResults(siteName, true, true, null);
					
					if (site.NumberOfPrograms < 1 
						// Force a remove in dispose cases in case disconnect failed previously for example
						|| dispose) 
					{
						ForgetSite(site.Name);
					}
				}
				catch(Exception disconnectexc)
				{
					ReportConnectionResults(siteName, false, true, disconnectexc);
					result = ConnectionResultCode.ErrorDisconnectFailed;
				}
			}

			return result;
		}

		/// <summary>
		/// outLength follows the message array length and is 0 when the site returns no message;
		/// any exception is logged and becomes ErrorBadImplementation.
		/// </summary>
		public ProgramResultCode ExecuteProgram(int programID, out int outLength, 
			out byte[] outMessage)
		{
			outLength = 0;
			outMessage = null;
                       
			ProgramResultCode result;
			
			XLSite site = GetSite(programID);
						
			if (site == null) // Program id not found in any of the sites
			{
				result = ProgramResultCode.InvalidProgramID;
			}
			else
			{
				try
				{
					result = site.Execute(programID, out outMessage);
					outLength = outMessage == null? 0 : outMessage.Length;
				}
				catch (Exception exc)
				{
					XLSite.ReportError("Failed to execute program. Reason: " + exc.Message, 
						programID.ToString(CultureInfo.InvariantCulture), exc);
					result = ProgramResultCode.ErrorBadImplementation;
				}
			}
			

			return result;
		}

		public ProgramResultCode DestroyProgram(int programID)
		{
			ProgramResultCode result;
			XLSite site = GetSite(programID);

			if(site == null)
			{
				result = ProgramResultCode.InvalidProgramID;
				XLSite.ReportError("Failed to destroy program. ProgramID " + programID.ToString(CultureInfo.InvariantCulture), programID.ToString(CultureInfo.InvariantCulture),  
					null);
			}
			else
			{
				try
				{
					// The ID is forgotten before the site destroys the program, so it stays
					// unmapped even when the site call fails or throws.
					ForgetProgramID(programID);
					result = site.DestroyProgram(programID);
				}
				catch (Exception exc)
				{
					XLSite.ReportError("Failed to destroy program. Reason: " + exc.Message, programID.ToString(CultureInfo.InvariantCulture), exc);
					result = ProgramResultCode.ErrorBadImplementation;
				}
			}

			return result;
		}

		/// <summary>
		/// The device name is mapped to a site name through Map.GetSiteName; a failure there is
		/// logged and returns ErrorBadImplementation without touching any site.
		/// </summary>
		public ProgramResultCode CreateProgram(int inLength, byte [] programData, int programID, 
			string deviceName, ProgramPriority priority, 
			int updateRateMS)
		{
			ProgramResultCode resultCode = ProgramResultCode.Success;
			
			string siteName = string.Empty;

			try
			{
				siteName = Map.GetSiteName(deviceName);	
			}
			catch(Exception e)
			{
				XLSite.ReportError("Failed to create program. ID = " + programID.ToString(CultureInfo.InvariantCulture) + ". " + 
					"Failed to get device properies. Reason: " + e.Message, deviceName, e);
				resultCode = ProgramResultCode.ErrorBadImplementation;
			}

			// The program ID is stored only when the site keeps the program, subscribed or
			// suspended. If the site throws, the ID is not stored.
			if(resultCode == ProgramResultCode.Success)
			{
				try
				{
					XLSite site = GetSite(siteName);
					if(site == null)
					{
						resultCode = ProgramResultCode.SiteNotFound;
					}
					else
					{
						resultCode = site.CreateProgram(programData, programID, deviceName, priority, updateRateMS);
						if (resultCode == ProgramResultCode.Success || resultCode == ProgramResultCode.InitializationNotComplete)
						{
							StoreProgramID(programID, siteName);
						}
					}
				}
				catch(Exception e)
				{
					XLSite.ReportError("Failed to create program. ID = " + programID.ToString(CultureInfo.InvariantCulture) + ". " + 
						"OPC Server returned error: " + e.Message, deviceName, e);
						resultCode = ProgramResultCode.ErrorBadImplementation;
				}
			}

			return resultCode;
		}

		/// <summary>
		/// Uses the same device-to-site lookup as CreateProgram but records nothing; the site runs
		/// the program once and its message length goes to outLength.
		/// </summary>
		public ProgramResultCode ExecuteOneShot(int inLength, byte [] programData,
			string deviceName, out int outLength, out byte [] outMessage)
		{
			ProgramResultCode resultCode = ProgramResultCode.Success;
			outLength = 0;
			outMessage = null;

			string siteName = string.Empty;

			try
			{
				siteName = Map.GetSiteName(deviceName);	
			}
			catch(Exception e)
			{
				XLSite.ReportError("Failed to execute one-shot program. Failed to retrive device properties. Reason: " + e.Message, deviceName, e);
				resultCode = ProgramResultCode.ErrorBadImplementation;
			}

			if(resultCode == ProgramResultCode.Success)
			{
				try
				{
					XLSite site = GetSite(siteName);
					if (site == null)
					{
						resultCode = ProgramResultCode.SiteNotFound;
					}
					else
					{
						resultCode = site.ExecuteOneShot(programData, siteName, deviceName, out outMessage);
						outLength = outMessage == null ? 0 : outMessage.Length;
					}
				}
				catch(Exception e)
				{
					XLSite.ReportError("Failed to execute one-shot program. Reason: " + e.Message, deviceName, e);
					resultCode = ProgramResultCode.ErrorBadImplementation;
				}
			}

			return resultCode;
		}

		#endregion ISubscriptionTranslator
	}
}
