namespace ValreNex.OpcImport.DA.Config
{
	/// <summary>
	/// Map Entry.
	/// </summary>
	public interface IMapEntry
	{
		/// <summary>
		/// ION Handle.
		/// </summary>
		int Handle
		{
			get;
		}

		/// <summary>
		/// Indicate if entry is mapable.
		/// </summary>
		bool Mapable
		{
			set;
			get;
		}

		/// <summary>
		/// Indicate if entry is mapped.
		/// </summary>
		bool Mapped
		{
			set;
			get;
		}

		/// <summary>
		/// Entry tag.
		/// </summary>
		string Tag
		{
			set;
			get;
		}
	}
}
