/*
 * Manages one OPC site: its server client, the programs created on it, and tree translators cached
 * per tree file. Connect, Disconnect, CreateProgram, DestroyProgram, Execute and ExecuteOneShot
 * lock the site instance, so these never interleave. A run reads mapped statements through the OPC
 * client, sends the rest to the device's tree translator, then serializes all results into the
 * output message. Programs created while disconnected, or kept through a disconnect, are suspended
 * and are resurrected and resubscribed on their next Execute. An exception while executing is
 * treated as a broken connection, which suspends every program and drops the client.
 */
using System ;
using System.Diagnostics ;
using System.Collections ;
using System.Collections.Specialized ;
using System.IO ;
using Opc ;
using Opc.Da ;
using ValreNex.ION.Types ;
using ValreNex.ION.Parsing ;
using ValreNex.ION.Translator ;
using ValreNex.OpcImport.DA.Config ;

namespace ValreNex.OpcImport.DA
{
	internal sealed class XLSite
	{
		private static string sTreeLoadFailureMessage = "Unable to initilize tree translator for the follofwing reason: " ;
		/// <summary>
		/// Static, so trace and system log writes from all sites are serialized together.
		/// </summary>
		private static object sTraceGuard = new object () ;

		public XLSite (string name)
		{
			mName = name ;
		}

		public string Name
		{
			get
			{
				return mName ;
			}
		}

		/// <summary>
		/// Reflects only whether a client object is held; Disconnect and a broken connection set it
		/// to null.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				return mOpcClient != null ;
			}
		}

		public int NumberOfPrograms
		{
			get
			{
				return mPrograms.Count ;
			}
		}

		#region TreeTranslator

		/// <summary>
		/// Caches one TreeInvoker per tree file, so devices sharing a file share an invoker; a load
		/// failure is reported, nothing is cached, null is returned, and the next call tries again.
		/// </summary>
		private TreeInvoker GetTreeTranslator (string deviceName)
		{
			string treeFilename = Map.GetTreeFilename (deviceName) ;
			TreeInvoker treeInvoker = null ;
			try
			{
				treeInvoker = (TreeInvoker)mTreeInvokers[treeFilename] ;
				if (treeInvoker == null)
				{
					treeInvoker = new TreeInvoker (treeFilename) ;
					mTreeInvokers[treeFilename] = treeInvoker ;
				}
			}
			catch (System.Exception ex)
			{
				ReportError (sTreeLoadFailureMessage + ex.Message, deviceName, ex) ;
			}

			return treeInvoker ;
		}

		#endregion
		#region Connection

		/// <summary>
		/// A site that another caller connected meanwhile keeps its client.
		/// </summary>
		public void Connect()
		{
			lock (this)
			{
				if (mOpcClient == null)
				{
					mOpcClient = new OpcClient (Map.GetUrl(mName)) ;
				}
			}
		}

		/// <summary>
		/// With dispose true every program, device entry and cached translator is forgotten;
		/// otherwise programs stay but are marked suspended so Execute resubscribes them. The
		/// client is cleared even when ending the session throws, and that exception still
		/// propagates.
		/// </summary>
		public void Disconnect (bool dispose)
		{
			lock (this)
			{
				if (dispose)
				{
					mTreeInvokers.Clear() ;
					mPrograms.Clear () ;
					mProgramDeviceMap.Clear () ;
				}
				else
				{
					foreach (XLProgram program in mPrograms.Values)
					{
						program.Suspended = true ;
					}
				}

				try
				{
					// The remote server may not exist anymore.
					mOpcClient?.TerminateSession() ;
				}
				finally
				{
					mOpcClient = null ;
				}
			}
		}

		#endregion
		#region Programs

		/// <summary>
		/// Returns an empty string for a program ID that has no device entry.
		/// </summary>
		private string GetDevice (int programID)
		{
			string device = string.Empty ;
			if (mProgramDeviceMap.ContainsKey (programID))
			{
				device = (string)mProgramDeviceMap[programID] ;
			}
			
			return device ;
		}

		/// <summary>
		/// Asks the client to drop the program only while connected; local entries are removed
		/// either way, and the client's code is returned.
		/// </summary>
		public ProgramResultCode DestroyProgram (int programID)
		{
			ProgramResultCode resultCode = ProgramResultCode.Succeeded;
			lock (this)
			{
				if (this.mOpcClient != null)
				{
					resultCode = this.mOpcClient.DestroyProgram(programID);
				}
				mProgramDeviceMap.Remove(programID);
				mPrograms.Remove(programID);
			}
			return resultCode;
		}

		/// <summary>
		/// Throws ArgumentException when the parsed data is not a statement array; parser
		/// exceptions pass through unchanged.
		/// </summary>
		private static Statement[] GetStatements(byte[] programData)
		{
			var stream = new MemoryStream(programData);
			var message = Parser.ParseProgramData(stream);
			if (!(message is Statement[]))
			{
				throw new ArgumentException("programData");
			}
			return (Statement[])message;
		}

		/// <summary>
		/// Parsing runs outside the lock. When disconnected, the program is stored suspended and
		/// subscribed on its first Execute. When connected, it is stored unless its subscription
		/// fails; a program with no mapped tag needs none.
		/// </summary>
		public ProgramResultCode CreateProgram (byte[] programData, int programID, string deviceName, ProgramPriority priority, int updateRateMS)
		{
			ProgramResultCode resultCode = ProgramResultCode.Succeeded;

			Statement[] statements = GetStatements(programData);
			var program = new XLProgram(programID, statements, mName, deviceName, updateRateMS);
			lock (this)
			{
				if (!this.IsConnected) // at the site level
				{
					program.Suspended = true ;
					mProgramDeviceMap[programID] = deviceName ;
					mPrograms[programID] = program ;
					resultCode = ProgramResultCode.InitializationNotComplete ;
				}

				else
				{
					Debug.Assert (mOpcClient != null) ;
					if (program.NeedsOpcClient)
					{
						var tags = program.OpcTags;
						resultCode = mOpcClient.Subscribe(programID, tags, program.TagsPrefix, updateRateMS, out ItemResult[] addItemsResults);

						// Items that failed to add get their exception result now, and
						// ClearResults keeps it for later runs.
						program.SetAddItemsResults(tags, addItemsResults);
					}
					// A failed subscription leaves the program unstored, so later Execute calls
					// for this ID return ProgramNotCreated.
					if (resultCode == ProgramResultCode.Succeeded)
					{
						mProgramDeviceMap[programID] = deviceName ;
						mPrograms[programID] = program;
					}
			
				}

			}

			return resultCode;
		}

		/// <summary>
		/// A delta carrying a new prefix replaces every item: all are removed and the added tags
		/// are subscribed under the new prefix. Otherwise tags both removed and added are cancelled
		/// first, so an unchanged item is not removed and re-added.
		/// </summary>
		private void ChangeSubscriptionItems(MapChange delta, XLProgram program)
		{
			var changeAll = delta.TagsPrefix != null;

			if (changeAll)
			{
				this.mOpcClient.RemoveAllItems(program.ID);
				program.TagsPrefix = delta.TagsPrefix;
			}

			else
			{
				Normalize(delta);

				if (delta.RemovedTags != null)
				{
					mOpcClient.RemoveItems(program.ID, program.TagsPrefix, delta.RemovedTags.Keys) ;
				}
			}

			if (delta.AddedTags != null)
			{
				mOpcClient.AddItems (program.ID, program.TagsPrefix, delta.AddedTags.Keys, out ItemResult[] addItemsResults) ;
				program.SetAddItemsResults (delta.AddedTags.Keys, addItemsResults);
			}
		}

		/// <summary>
		/// Map changes are applied before results are cleared, OPC results are set before tree
		/// results, and serialization runs only when both steps succeed; otherwise the failing
		/// step's code is returned with no message.
		/// </summary>
		private ProgramResultCode ExecuteActiveProgram(XLProgram program, bool checkIfChanged, out byte[] outMessage)
		{
			outMessage = null;
			ProgramResultCode resultCode;
			var device = GetDevice(program.ID);
			if (device == null)
			{
				resultCode = ProgramResultCode.ProgramNotCreated;
				return resultCode;
			}

			// A program resurrected just now has resolved its tags afresh, so Execute passes false
			// here and the change check is skipped.
			if (checkIfChanged)
			{
				var delta = program.CheckChanges();

				if (delta != null)
				{
					ChangeSubscriptionItems(delta, program);
				}
			}

			program.ClearResults();

			resultCode = ExecuteOpcStatements(program, false);

			if (resultCode == ProgramResultCode.Succeeded)
			{
				resultCode = ExecuteTreeStatements(device, program);

				if (resultCode == ProgramResultCode.Succeeded)
				{
					resultCode = WriteResults(program, out outMessage);
				}
			}

			return resultCode;
		}

		/// <summary>
		/// Unknown IDs give ProgramNotCreated; a suspended program is resurrected and resubscribed
		/// first, and a failure there stops the run. Exceptions from the run itself are handled as
		/// a lost connection.
		/// </summary>
		public ProgramResultCode Execute (int programID, out byte[] outMessage)
		{
			outMessage = null ;

			ProgramResultCode resultCode = ProgramResultCode.Succeeded;
			lock (this)
			{
				if (!this.IsConnected)
				{
					return ProgramResultCode.InitializationNotComplete;
				}
				var program = (XLProgram)mPrograms[programID];
				if (program == null)
				{
					resultCode = ProgramResultCode.ProgramNotCreated ;
				}
				else
				{
					bool checkIfChanged = false;
					if (program.Suspended)
					{
						checkIfChanged = true;
						resultCode = ResurrectProgram(program);
					}
					if (resultCode == ProgramResultCode.Succeeded)
					{
						try
						{
							resultCode = ExecuteActiveProgram(program, !checkIfChanged, out outMessage);
						}
						catch (Exception ex)
						{
							resultCode = HandleBrokenConnection(ex);
						}

					}
				}
			}

			return resultCode;
		}
		/// <summary>
		/// Any exception during resurrection or subscription becomes ProgramNotCreated rather than
		/// a connection error.
		/// </summary>
		private ProgramResultCode ResurrectProgram(XLProgram program)
		{
			ProgramResultCode resultCode = ProgramResultCode.Succeeded;
			try
			{
				program.Resurrect();

				Debug.Assert(mOpcClient != null);

				if (program.NeedsOpcClient)
				{
					var tags = program.OpcTags;
					resultCode = mOpcClient.Subscribe(program.ID, tags, program.TagsPrefix, program.UpdateRateMS, out ItemResult[] addItemsResults);
					program.SetAddItemsResults(tags, addItemsResults);
				}
			}
			catch
			{
				resultCode = ProgramResultCode.ProgramNotCreated;
			}

			return resultCode;
		}

		/// <summary>
		/// Removed {A, B} and added {B, C} become removed {A} and added {C}; nothing happens unless
		/// both sets are non-empty.
		/// </summary>
		private static void Normalize(MapChange delta)
		{
			if (delta == null || delta.AddedTags == null || delta.AddedTags.Count <= 0 || delta.RemovedTags == null || delta.RemovedTags.Count <= 0)
				return;

			// Put common entries from RemovedTags into commonTags and remove them from both RemovedTags and AddedTags
			var commonTags = new StringCollection();
			foreach (string tag in delta.AddedTags.Keys)
			{
				if (delta.RemovedTags.ContainsKey(tag))
				{
					commonTags.Add(tag);
					delta.RemovedTags.Remove(tag);
				}
			}

			// Added tags are removed in a second pass because changing AddedTags while enumerating
			// its keys would invalidate that enumeration.
			foreach (string tag in commonTags)
			{
				delta.AddedTags.Remove(tag);
			}
		}

		#endregion
		#region OneShot

		/// <summary>
		/// Runs a parsed program once under ID 0 and update rate 0 without storing or subscribing
		/// it, reading OPC items directly by tag. Only the OPC read is handled as a connection
		/// failure; a non-Succeeded code skips the tree and write steps.
		/// </summary>
		public ProgramResultCode ExecuteOneShot (byte[] programData, string siteName, string deviceName, out byte[] outMessage)
		{
			outMessage = null ;

			ProgramResultCode resultCode ;
			lock (this)
			{
				if (!this.IsConnected)
				{
					return ProgramResultCode.InitializationNotComplete ;
				}

				Statement[] statements = GetStatements (programData) ;
				XLProgram program = new XLProgram (0, statements, mName, deviceName, 0) ;

				try
				{
					resultCode = ExecuteOpcStatements (program, true) ;
				}

				catch (System.Exception ex)
				{
					resultCode = HandleBrokenConnection (ex) ;
				}

				if (resultCode == ProgramResultCode.Succeeded)
				{
					resultCode = ExecuteTreeStatements (deviceName, program) ;
					if (resultCode == ProgramResultCode.Succeeded)
					{
						resultCode = WriteResults (program, out outMessage) ;
					}
				}
			}

			return resultCode ;
		}

		#endregion

		/// <summary>
		/// The server is gone, so ending its session may throw too; Disconnect has suspended the
		/// programs and cleared the client all the same.
		/// </summary>
		private ProgramResultCode HandleBrokenConnection (System.Exception ex)
		{
			try
			{
				Disconnect (false) ;
			}
			catch (System.Exception)
			{
			}
			ProgramResultCode resultCode = ProgramResultCode.CommunicationError ;
			// Logged in the connection category against this site's name.
			ReportError ("Connection to OPC server is broken", mName, true, ex) ;
			return resultCode ;
		}


		#region Executors

		/// <summary>
		/// A program without mapped tags skips the client and succeeds only while a client is held;
		/// SetOpcResults still runs and does nothing when results is null.
		/// </summary>
		private ProgramResultCode ExecuteOpcStatements (XLProgram program, bool oneShot)
		{
			ProgramResultCode resultCode ;
			ItemValueResult[] results = null ;
			if (program.NeedsOpcClient)
			{
				resultCode = oneShot ?
					mOpcClient.ExecuteOneShot (program.OpcTags, program.TagsPrefix, out results) :
					mOpcClient.Execute (program.ID, out results) ;
			}
			else
			{
				resultCode = IsConnected ?
					ProgramResultCode.Succeeded :
					ProgramResultCode.InitializationNotComplete; 
			}

			program.SetOpcResults (results, program.TagsPrefix) ;
			return resultCode ;
		}

		/// <summary>
		/// Returns Undefined when the translator could not be loaded or its request threw; tree
		/// results then stay null and SetTreeResults writes nothing.
		/// </summary>
		private ProgramResultCode ExecuteTreeStatements(string deviceName, XLProgram program)
		{
			var resultCode = ProgramResultCode.Undefined;

			ICollection treeResults = null;
			if (program.NeedsTreeInvoker)
			{
				var treeInvoker = GetTreeTranslator(deviceName);
				if (treeInvoker != null)
				{
					try
					{
						treeResults = treeInvoker.Execute(program.TreeStatements);
						resultCode = ProgramResultCode.Succeeded;
					}
					catch (Exception ex)
					{
						ReportError("Failed to execute ION tree request: " + ex.Message, deviceName, ex);
					}
				}
			}
			else
			{
				resultCode = ProgramResultCode.Succeeded;
			}

			program.SetTreeResults(treeResults);

			return resultCode;
		}

		/// <summary>
		/// Serializes one entry per statement in statement order; a serialization failure is logged
		/// and gives Undefined with a null message.
		/// </summary>
		private ProgramResultCode WriteResults(XLProgram program, out byte[] outMessage)
		{
			var resultCode = ProgramResultCode.Succeeded;
			outMessage = null;
			ArrayList results = program.Results;
			try
			{
				var outStream = new MemoryStream();
				Writer.WriteProgramData(results, outStream);
				outMessage = outStream.ToArray();
			}
			catch (Exception ex)
			{
				ReportError("Unable to interpret response. " + ex.Message, null, ex);
				resultCode = ProgramResultCode.Undefined;
			}

			return resultCode;
		}

		#endregion

		#region Reporting

		public static void ReportError (string message, string targetName, Exception exception)
		{
			ReportError (message, targetName, false, exception) ;
		}

		/// <summary>
		/// Turns on trace auto-flush, then writes the message to the trace and to the system log at
		/// Error priority under the shared guard.
		/// </summary>
		public static void ReportError (string message, string targetName, bool isConnectionCategory, Exception exception)
		{
			lock (sTraceGuard)
			{
				Trace.AutoFlush = true ;
				Trace.WriteLine (message) ;
				WriteSystemLogInfo (message, SystemLogPriority.Error, null, targetName, isConnectionCategory, exception) ;
			}
		}

		public static void WriteSystemLogInfo (string message, SystemLogPriority priority, string source, string target, bool isConnectionCategory)
		{
			Map.WriteIONSystemLog (message, priority, source, null, target, isConnectionCategory) ;

		}

		public static void WriteSystemLogInfo (string message, SystemLogPriority priority, string source, string target, bool isConnectionCategory, Exception exception)
		{
            Map.WriteIONSystemLog (message, priority, source, null, target, isConnectionCategory, exception) ;
		}
		#endregion

		#region Data members
		private string mName ;

		/// <summary>
		/// Null while disconnected; IsConnected and every OPC call depend on it.
		/// </summary>
		private OpcClient mOpcClient ;
		/// <summary>
		/// Program ID to device name; CreateProgram, DestroyProgram and Disconnect change it
		/// together with mPrograms.
		/// </summary>
		private Hashtable mProgramDeviceMap = new Hashtable () ;
		private Hashtable mPrograms = new Hashtable () ;
		/// <summary>
		/// Tree file name to TreeInvoker, filled on demand by GetTreeTranslator.
		/// </summary>
		private Hashtable mTreeInvokers = new Hashtable () ;
		#endregion
	}
}
