/*
 * Carries the tags added and removed in one map update. Each is a Hashtable from tag to a list of
 * entry indexes, or null when there are none. TagsPrefix is set separately after construction.
 */
using System;
using System.Collections;

namespace ValreNex.OpcImport.DA.Config
{
	/// <summary>
	/// Map change object.
	/// </summary>
	public class MapChange
	{
		public Hashtable AddedTags
		{
			get
			{
				return mAddedTags;
			}
		}

		public Hashtable RemovedTags
		{
			get
			{
				return mRemovedTags;
			}
		}

		public string TagsPrefix
		{
			get
			{
				return mTagsPrefix;
			}
			set
			{
				mTagsPrefix = value;
			}
		}

		public MapChange(Hashtable addedTags, Hashtable removedTags)
		{
			mAddedTags = addedTags;
			mRemovedTags = removedTags;
		}

		private Hashtable mAddedTags = null;

		private Hashtable mRemovedTags = null;

		private String mTagsPrefix = null;
	}
}
