/*
 * Holds one program's statements, splits them between OPC tag reads and tree requests, and gathers
 * one result per statement in statement order. Construction and Resurrect wrap every statement and
 * let the map resolve tags when any statement is mapable. They then rebuild a
 * tag-to-statement-index table and the list of unmapped statement indexes; CheckChanges rebuilds
 * both when the map reports a change. The site writes results into the shared per-statement Result
 * slots through SetAddItemsResults, SetOpcResults and SetTreeResults, and reads them back through
 * Results. ClearResults empties the slots before a run but keeps exception results.
 */
using System ;
using System.Diagnostics ;
using System.Collections ;
using Opc;
using Opc.Da;
using ValreNex.ION.IONDefinitions ;
using ValreNex.ION.Parsing ;
using ValreNex.ION.Types ;
using ValreNex.OpcImport.DA.Config ;

namespace ValreNex.OpcImport.DA
{
	internal sealed class XLProgram
	{
		#region Per program data types

		/// <summary>
		/// Pairs an ION statement with its OPC tag, its mapping flags and the result of the latest
		/// run; within this class only Mapable and Result are assigned, while Tag and Mapped are
		/// set elsewhere through IMapEntry.
		/// </summary>
		private class OpcStatement : IMapEntry
		{
			public Statement IONStatement;

			public string Tag { get { return mTag ; } set { mTag = value ; } }
			private string mTag ;

			public int Handle { get { return IONStatement.Handle ; } }

			public bool Mapable { get { return mMapable ; } set { mMapable = value ; } }
			private bool mMapable ;
			public bool Mapped { get { return mMapped ; } set {  mMapped = value ; } }
			private bool mMapped ;

			/// <summary>
			/// Holds a value, an IONExceptionType, or null while no result has arrived; Results
			/// turns null into an exception entry.
			/// </summary>
			public object Result ;

			public OpcStatement (Statement statement)
			{
				IONStatement = statement ;
			}

		}

		#endregion

		/// <summary>
		/// The fields are stored before ResolveStatements runs because tag resolution reads
		/// mDeviceName.
		/// </summary>
		internal XLProgram (int programID, Statement[] statements, string siteName, string deviceName, int updateRateMS)
		{
			if (statements == null)
			{
				throw new ArgumentNullException ("statements") ;
			}

			mID = programID ;
			mDeviceName = deviceName ;
			mSiteName = siteName ;
			mUpdateRateMS = updateRateMS ;

			this.ResolveStatements (statements) ;
		}

		/// <summary>
		/// Builds fresh wrappers from the kept ION statements so tags are resolved again against
		/// the current map; old results and mapping flags go away with the old wrappers.
		/// </summary>
		internal void Resurrect ()
		{
			Debug.Assert (Suspended) ;
			Statement[] statements = new Statement[mStatements.Length] ;
			for (int i = 0 ; i < mStatements.Length ; ++i)
			{
				statements[i] = mStatements[i].IONStatement ;
			}

			ResolveStatements (statements) ;
			Suspended = false ;
		}

		private void ResolveStatements (Statement[] statements)
		{
			mStatements = new OpcStatement[statements.Length] ;
			for (int i = 0; i < statements.Length; ++i)
			{
				mStatements[i] = new OpcStatement (statements[i]) ;
				// Only statements with Method 21 or 20 are flagged mapable; when none is, the map
				// is not consulted and the tag prefix keeps its current value.
				if (statements [i].Method == 21 || statements[i].Method == 20)
				{
					mAnyMapable = true ;
					mStatements[i].Mapable = true ;
				}
			}
			
			if (mAnyMapable)
			{
				mTagsPrefix = Map.ResolveTags (mDeviceName, mStatements) ;
			}

			// Index building must follow tag resolution because it reads the Mapped flags and tags
			// on the fresh wrappers.
			InitOpcTagIndexes() ;
			mTreeIndexes = this.PickUnmappedStatements (mStatements) ;
			// Clearing the cache makes TreeStatements rebuild from the new indexes on its next
			// read.
			mTreeStatements = null ;
		}


		/// <summary>
		/// Returns the map's change set, or null when nothing changed; on a change the tag table
		/// and tree indexes are rebuilt so OpcTags and TreeStatements follow the new mapping.
		/// </summary>
		internal MapChange CheckChanges ()
		{
			MapChange delta = Map.GetChanges (mDeviceName, TagsPrefix, mStatements) ;
			if (delta != null)
			{
				InitOpcTagIndexes() ;
				mTreeIndexes = this.PickUnmappedStatements (mStatements) ;
				mTreeStatements = null ;
			}
			return delta ;
			
		}

		/// <summary>
		/// Groups mapped statement indexes by tag so statements reading the same tag share one OPC
		/// item; statements 0 and 3 both on tag A give A -&gt; [0, 3]. mAnyMapped is recomputed
		/// here and drives NeedsOpcClient.
		/// </summary>
		private void InitOpcTagIndexes ()
		{
			mTagIndexes = new Hashtable (mStatements.Length) ;
			mAnyMapped = false ;
			for (int index = 0 ; index < mStatements.Length ; index++)
			{
				if (mStatements[index].Mapped)
				{
					mAnyMapped = true ;
					string tag = mStatements[index].Tag ;
					if (!mTagIndexes.Contains (tag))
					{
						ArrayList indexes = new ArrayList(1) ;
						indexes.Add (index) ;
						mTagIndexes.Add (tag, indexes) ;
					}
					else
					{
						((ArrayList)(mTagIndexes[tag])).Add (index) ;
					}
				}
			}
		}

		/// <summary>
		/// Tree results arrive in TreeStatements order, so the nth result belongs to the statement
		/// at mTreeIndexes[n].
		/// </summary>
		internal void SetTreeResults (ICollection results)
		{
			this.SetResultsByIndexes (results, mTreeIndexes) ;
		}

		/// <summary>
		/// A failed item or bad quality becomes an exception; good data is converted per method:
		/// Method 21 passes the value through, Method 20 yields the timestamp as seconds since
		/// 1970, and any other method gives null.
		/// </summary>
		private static object GetStatementResult (ItemValueResult itemValueResult, Statement statement)
		{
			object returnedValue = null ;
			if (itemValueResult.ResultID != ResultID.S_OK)
			{
				returnedValue = OpcClient.GetIONException (itemValueResult.ResultID) ;
			}
			else if (itemValueResult.QualitySpecified && !itemValueResult.Quality.IsGood())
			{
				IONExceptionType ex = OpcClient.GetIONException (itemValueResult.Quality) ;
				// With DataUncertain the server's value is kept inside the exception, so the caller
				// still receives it.
				if (ex.Cause == (int)ExceptionCode.DataUncertain && itemValueResult.Value != null)
				{
					returnedValue = new IONExceptionType (ex.Cause, itemValueResult.Value, ex.ReasonRaw) ;
				}
				else
				{
					returnedValue = ex ;
				}
			}
			else
			{
				if (statement.Method == 21)
				{
					returnedValue = itemValueResult.Value ;
				}
				else if (statement.Method == 20)
				{
					if (itemValueResult.TimestampSpecified)
					{
						DateTime time = itemValueResult.Timestamp ;
						time = time.ToUniversalTime() ;
						// A timestamp 1.5 s after the epoch gives 15,000,000 ticks, and dividing
						// by 1e7 yields the double 1.5.
						long ticks = time.Subtract (new DateTime (1970, 1, 1)).Ticks ; // A tick is 100 nanosecs.
						returnedValue = ticks / 1e7 ; // in seconds
					}
					else
					{
						// Without a server timestamp the statement gets the same exception value
						// that Results uses for a missing result.
						returnedValue = new IONExceptionType (5, 0, null) ;
					}
				}
			}

			return returnedValue ;
		}

		/// <summary>
		/// Walks tags and results with one counter, so results must be in tag order; a failed add
		/// stamps its exception on every statement reading that tag. A null results array changes
		/// nothing.
		/// </summary>
		internal void SetAddItemsResults (ICollection tags, ItemResult[] results)
		{
			if (results != null)
			{
				int index = 0 ;
				foreach (string tag in tags)
				{
					if (results[index].ResultID != ResultID.S_OK)
					{
						object result = OpcClient.GetIONException (results[index].ResultID) ;
						foreach (int statementIndex in (ArrayList)(mTagIndexes[tag]))
						{
							mStatements[statementIndex].Result = result ;
						}
					}
					index++ ;
				}
			}
		}

		/// <summary>
		/// Returns the name unchanged when either argument is null, the prefix is empty or the name
		/// lacks it; "Dev.Temp" with prefix "Dev." gives "Temp".
		/// </summary>
		public static string RemovePrefix (string name, string prefix)
		{
			if (name == null || prefix == null || prefix.Length == 0 || !name.StartsWith (prefix))
			{
				return name;
			}
			return name.Substring (prefix.Length);
		}

		/// <summary>
		/// Maps each returned item back to its statements by stripping the prefix and looking up
		/// the bare tag; null entries and unknown tags are skipped, leaving those results
		/// untouched.
		/// </summary>
		internal void SetOpcResults (ItemValueResult[] results, string tagsPrefix)
		{
			if (results != null)
			{
				for (int i = 0 ; i < results.Length ; ++i)
				{
					if (results[i] != null)
					{
						string tag = RemovePrefix (results[i].ItemName, tagsPrefix) ;
						if (tag != null)
						{
							ArrayList indices = (ArrayList)mTagIndexes[tag] ;
							if (indices != null)
							{
								foreach (int index in indices)
								{
									mStatements[index].Result = GetStatementResult (results[i], mStatements[index].IONStatement) ;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Positional: the nth result goes to statement indexes[n]; a null at position n leaves
		/// that statement's slot as it was.
		/// </summary>
		private void SetResultsByIndexes (ICollection results, int[] indexes)
		{
			if (results != null)
			{
				int index = 0 ;
				foreach (object result in results)
				{
					if (result != null)
					{
						mStatements[indexes[index]].Result = result ;
					}
					index++ ;
				}
			}
		}

		/// <summary>
		/// Exception results survive, so failures recorded when items were added still show on
		/// later runs unless new OPC results replace them.
		/// </summary>
		internal void ClearResults()
		{
			for (int i = 0 ; i < mStatements.Length ; ++i)
			{
				if (!(mStatements[i].Result is IONExceptionType))
				{
					mStatements[i].Result = null ;
				}
			}
		}

		/// <summary>
		/// Collects unmapped statement indexes in order into a right-sized array; Mapped flags
		/// [true, false, false] give [1, 2].
		/// </summary>
		private int[] PickUnmappedStatements (OpcStatement[] statements)
		{
			int[] pick = new int[statements.Length] ;
			int i = 0 ;
			for (int index = 0 ; index < statements.Length ; index++)
			{
				if (!statements[index].Mapped)
				{
					pick[i++] = index ;
				}
			}
			int[] treeIndexes = new int[i] ;
			Array.Copy (pick, treeIndexes, i) ;
			return treeIndexes ;
		}

		internal int ID {get {return mID ;}}
		public string TagsPrefix {get{return mTagsPrefix;}set{mTagsPrefix = value;}}
		private int mID ;
		private string mDeviceName ;
		private string mSiteName ;
		private string mTagsPrefix;

		/// <summary>
		/// Built on first read after the tree indexes change and cached until they change again.
		/// </summary>
		internal Statement[] TreeStatements
		{
			get
			{
				if (mTreeStatements == null)
				{
					mTreeStatements = new Statement[mTreeIndexes.Length] ;
					for (int index = 0 ; index < mTreeIndexes.Length; index++)
					{
						this.mTreeStatements[index] = mStatements[mTreeIndexes[index]].IONStatement ;
					}
				}
				return mTreeStatements;
			}
		}

		internal ICollection OpcTags
		{
			get
			{
				return mTagIndexes.Keys ;
			}
		}

		public bool Suspended
		{
			get
			{
				return mSuspended ;
			}
			set
			{
				mSuspended = value ;
			}
		}


		/// <summary>
		/// True only when the last index rebuild found at least one mapped statement.
		/// </summary>
		internal bool NeedsOpcClient
		{
			get
			{
				return mAnyMapped ;
			}
		}

		internal bool NeedsTreeInvoker
		{
			get
			{
				return mTreeIndexes != null && mTreeIndexes.Length != 0;
			}
		}

		internal ArrayList Results
		{
			get
			{
				ArrayList retVal = new ArrayList (mStatements.Length) ;
				for (int i = 0 ; i < mStatements.Length ; ++i)
				{
					// A statement with no result gets the same exception value used for a missing
					// timestamp, so the list always has one entry per statement.
					retVal.Add (mStatements[i].Result != null ? mStatements[i].Result : new IONExceptionType (5, 0, null)) ;
				}
				return retVal ;
			}
		}

		internal int UpdateRateMS {get{return mUpdateRateMS;}}
		
		private OpcStatement[] mStatements ;
		private Statement[] mTreeStatements ;
		private int[] mTreeIndexes ;
		private Hashtable mTagIndexes ;
		private bool mSuspended ;
		private int mUpdateRateMS ;
		private bool mAnyMapable = false;
		private bool mAnyMapped = false ;
	}
}
