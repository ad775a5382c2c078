// Stand-in for the COM tree translator (Interop.PMLTreeTranslator): answers statements from a plain text
// tree file, a line per handle and value.
using System;
using System.Collections;
using System.IO;
using ValreNex.ION.IONDefinitions;
using ValreNex.ION.Parsing;
using ValreNex.ION.Types;
using ValreNex.OpcImport.Stubs;

namespace Interop.PMLTreeTranslator
{
	/// <summary>
	/// Result of a tree translator call.
	/// </summary>
	public enum XLTreeSuccessCode
	{
		XL_COM_TREE_OK = 0,
		XL_COM_TREE_NOT_INIT,
		XL_COM_TREE_FAIL
	}

	/// <summary>
	/// Runs programs against a loaded tree file.
	/// </summary>
	public interface ITreeTranslator
	{
		void Initialize(string treeFilename);
		XLTreeSuccessCode Execute(int refresh, byte[] program, ref byte[] result);
	}

	/// <summary>
	/// Tree translator over a text file of handles and values.
	/// </summary>
	public class TreeTranslatorClass : ITreeTranslator
	{
		/// <summary>
		/// Loads the tree file; throws when it can't.
		/// </summary>
		public void Initialize(string treeFilename)
		{
			mValues = Load(treeFilename);
			mTreeFilename = treeFilename;
		}

		/// <summary>
		/// Reads the file again when refresh is 1, then answers each statement's handle with its
		/// value, or with an exception for a handle the file lacks.
		/// </summary>
		public XLTreeSuccessCode Execute(int refresh, byte[] program, ref byte[] result)
		{
			if (mValues == null)
			{
				return XLTreeSuccessCode.XL_COM_TREE_NOT_INIT;
			}
			if (refresh == 1)
			{
				mValues = Load(mTreeFilename);
			}

			Statement[] statements = Parser.ParseProgramData(new MemoryStream(program)) as Statement[];
			if (statements == null)
			{
				return XLTreeSuccessCode.XL_COM_TREE_FAIL;
			}

			ArrayList results = new ArrayList(statements.Length);
			foreach (Statement statement in statements)
			{
				results.Add(mValues.Contains(statement.Handle) ? mValues[statement.Handle] :
					new IONExceptionType((int)ExceptionCode.ObjectNotFound, 0, "Handle " + statement.Handle + " is not in the tree"));
			}
			MemoryStream stream = new MemoryStream();
			Writer.WriteProgramData(results, stream);
			result = stream.ToArray();
			return XLTreeSuccessCode.XL_COM_TREE_OK;
		}

		private static Hashtable Load(string treeFilename)
		{
			Hashtable values = new Hashtable();
			foreach (string line in File.ReadAllLines(treeFilename))
			{
				string[] fields = line.Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
				if (fields.Length == 2)
				{
					values[int.Parse(fields[0])] = TextValue.Parse(fields[1].Trim());
				}
			}
			return values;
		}

		private string mTreeFilename;
		private Hashtable mValues;
	}
}
