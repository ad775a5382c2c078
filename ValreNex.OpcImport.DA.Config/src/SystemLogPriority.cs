namespace ValreNex.OpcImport.DA.Config
{
	/// <summary>
	/// Priority of system log.
	/// </summary>
	public enum SystemLogPriority
	{
		/// <summary>
		/// Diagnostics level. Not major enough to be considered an InfoMessage.
		/// </summary>
		Diagnostics,
		/// <summary>
		/// Information level. Does not indicate a problem.
		/// </summary>
		Info,
		/// <summary>
		/// Warning level. Indicates a serious problem that won't cause a failure.
		/// </summary>
		Warning,
		/// <summary>
		/// Error level. Indicates a failure in the process.
		/// </summary>
		Error,
		/// <summary>
		/// Reboot or service restart level. Indicates a failure in the process.
		/// </summary>
		Critical,
	}
}
