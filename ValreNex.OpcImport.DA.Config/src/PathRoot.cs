namespace ValreNex.OpcImport.DA.Config
{
	/// <summary>
	/// Filename root prefixing strategies.
	/// </summary>
	public enum PathRoot
	{
		/// <summary>
		/// Does not prefix a path, assumes the file name is a full path.
		/// </summary>
		OSFileSystem,

		/// <summary>
		/// Uses ION user directory if the file exists there, else it uses the system directory.
		/// </summary>
		IONUserOrSystem,

		/// <summary>
		/// Always prefixes with the ION system directory.
		/// </summary>
		ForceIONSystem,

		/// <summary>
		/// Always prefixes with the ION user directory.
		/// </summary>
		ForceIONUser
	}
}
