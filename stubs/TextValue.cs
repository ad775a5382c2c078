// Part of the stand-ins: reads a value from the plain text item and tree files.
using System.Globalization;

namespace ValreNex.OpcImport.Stubs
{
	/// <summary>
	/// Reads a value written in a text file: a whole number, a decimal number or else text.
	/// </summary>
	internal static class TextValue
	{
		public static object Parse(string text)
		{
			int whole;
			double number;
			if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
			{
				return whole;
			}
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
			{
				return number;
			}
			return text;
		}
	}
}
