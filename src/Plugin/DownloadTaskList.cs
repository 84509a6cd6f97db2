/*
 * Tasks keyed by ID ignoring case, so adding an ID that differs only in case throws.
 */
using System;
using System.Collections.ObjectModel;

namespace GaldaVex.Plugin
{
	public class DownloadTaskList : KeyedCollection<string, DownloadTask>
	{
		public DownloadTaskList()
			: base(StringComparer.OrdinalIgnoreCase)
		{
		}
		protected override string GetKeyForItem(DownloadTask item)
		{
			return item.ID;
		}
	}
} 
