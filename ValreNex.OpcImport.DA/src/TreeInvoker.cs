using System;
using System.Collections;
using System.IO;
using System.Collections.Specialized;
using Interop.PMLTreeTranslator;
using ValreNex.ION.Parsing;
using ValreNex.ION.Types;
using FactoryModuleRegisterAdditionalData=System.Collections.Specialized.ListDictionary;

namespace ValreNex.OpcImport.DA
{
	/// <summary>
	/// Wraps a COM tree translator loaded from a tree file and reloads it when the file's write
	/// time changes.
	/// </summary>
	internal sealed class TreeInvoker
	{
		internal TreeInvoker(string treeFilename)
		{
			mTreeFilename = treeFilename;

			try 
			{
				mComTranslator = new TreeTranslatorClass();
			}
			catch (Exception e) 
			{
				throw new ApplicationException("Failed to create instance of COM tree invoker. (" + e.Message + ")");
			} 

			try 
			{
				mComTranslator.Initialize(treeFilename);
			}
			catch(Exception e) 
			{
				throw new FileLoadException("Translator COM component failed to load tree file " + treeFilename + ". (" + e.Message + ")");
			}
		}

		/// <summary>
		/// Serializes the statements, runs the translator, and parses its reply. Returns null when
		/// the reply is empty or the result code is not one of those handled.
		/// </summary>
		internal ICollection Execute(Statement [] program)
		{
			ICollection results = null;
	
			MemoryStream ms = new MemoryStream();
			Writer.WriteProgramData(program, ms);
			byte [] programBytes = ms.ToArray();

			XLTreeSuccessCode result;
			byte [] dataOut;
			try 
			{
				bool needRefresh = NeedRefresh();
				// Have to pass nullRef[] to prevent com object from creating a zero length array
				byte[] nullRef = null;
				// The refresh flag is 1 when the tree file changed since the last check, which
				// asks the translator to reload it.
				result = mComTranslator.Execute(needRefresh ? 1 : 0, programBytes, ref nullRef);
				dataOut = nullRef;
			}
			catch(Exception e) 
			{
				throw new ApplicationException("Call to COM translator object failed. (" +  e.Message + ")");
			}

			switch(result)
			{
				case XLTreeSuccessCode.XL_COM_TREE_NOT_INIT:
					throw new ApplicationException("Tree file is invalid.");
				case XLTreeSuccessCode.XL_COM_TREE_FAIL:
					throw new ApplicationException("Unspecified error." );
				case XLTreeSuccessCode.XL_COM_TREE_OK: // 0
					if(dataOut != null && dataOut.Length != 0)
					{
						MemoryStream resultStream = new MemoryStream(dataOut);
						object resultParameter = Parser.ParseProgramData(resultStream);
						// The result is cast to IList for normalization, so a collection that is
						// not also an IList throws here.
						if(!(resultParameter is ICollection || resultParameter is IList))
						{
							throw new ApplicationException("Result is invalid.");
						}
						NormalizeFactoryModuleResults(program, (IList) resultParameter);
						results = (ICollection) resultParameter;
					}
					break;
			}

			return results;
		}

		private static FactoryModuleRegisterAdditionalData BuildDefaultFactoryModuleRegisters()
		{
			// It seems like the register handled by the translator does not return a good result for StatementBegin's module register
			// because 0,0 might be a valid call we will set a null instead. this way upper layer will assume 0,0 as the default what we want
			FactoryModuleRegisterAdditionalData data = new FactoryModuleRegisterAdditionalData();
			// These defaults replace exception results for the listed registers. Text registers
			// get an empty string and register 30510 gets integer zero.
			data.Add(4864, string.Empty);
			data.Add(4865, string.Empty);
			data.Add(4866, string.Empty);
			data.Add(4867, string.Empty);
			data.Add(4868, string.Empty);
			data.Add(30510, 0); // this one is has int type so its a zero
			data.Add(4989, string.Empty);
			data.Add(4933, string.Empty);
			data.Add(4934, string.Empty);
			data.Add(4935, string.Empty);

			return data;
		}

		private static FactoryModuleRegisterAdditionalData sFactoryModuleRegisters = BuildDefaultFactoryModuleRegisters();
		private static int sMinFactoryModuleRegister = 4864;
		private static int sMaxFactoryModuleRegister = 4989;
		private static int sVerFactoryModuleRegister = 30510;
        
	    /// <summary>
		/// Normalizes results returned from translator.
		/// 
		/// The problem with tree translator is the way it handles failures of some registers. it does not return default values as real things. it
		/// returns an instance of IONExceptionType. 
		/// </summary>
		private static void NormalizeFactoryModuleResults(Statement [] statements, IList results)
		{
			// Results are matched to statements by position; extra items on either side are left
			// unchanged.
			for(int i = 0; i < results.Count && i < statements.Length; i++)
			{
				// Identify some failure values
				if(results[i] is IONExceptionType && statements[i] != null)
				{
					int register = statements[i].Handle;

					// is that register what we are interested in
					if(register == sVerFactoryModuleRegister ||
						(register >= sMinFactoryModuleRegister && register <= sMaxFactoryModuleRegister))
					{
						if(sFactoryModuleRegisters.Contains(register))
						{
							results[i] = sFactoryModuleRegisters[register];
						}
					}
				}
			}
		}
		
		#region Private Stuff
		/// <summary>
		/// The file time is checked at most once every five seconds. The first call always checks,
		/// because the last check time starts at MinValue.
		/// </summary>
		private bool NeedRefresh()
		{
			bool need = false;
			DateTime now = DateTime.Now;
			if(IsTimeToCheckFile(now))
			{
				need = IsFileTimeChanged();
				mLastTimeFileChecked = now;
			}
			
			return need;
		}
		
		private bool IsTimeToCheckFile(DateTime now)
		{
			return (now - mLastTimeFileChecked) > mFileCheckMinPeriod;
		}
		
		private bool IsFileTimeChanged()
		{
			bool result;
			try
			{
				DateTime lastFileTime = File.GetLastWriteTime(mTreeFilename);
				result = (mLastFileTime != lastFileTime);
				mLastFileTime = lastFileTime;
			}
			catch
			{
				// A failed time lookup counts as changed, so the translator reloads instead of
				// keeping a tree that may be stale.
				result = true; // just to be safe
			}
			return result;
		}

		#endregion Private Stuff
		
		#region Private Data
		private string mTreeFilename;
		private ITreeTranslator mComTranslator;
		private DateTime mLastFileTime = DateTime.MinValue;
		private DateTime mLastTimeFileChecked = DateTime.MinValue;
		private readonly TimeSpan mFileCheckMinPeriod = TimeSpan.FromSeconds(5);
		#endregion Private Data
	}
}
