/*
 * Groups SiteInfo entries by string key in a Hashtable whose values are List<SiteInfo>, so one key
 * can hold many sites and a key can exist with an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MellaTor.IdVaultCore.DataStore
{
	/// <summary>
	/// Maps each key to a list of sites (modified from SimpleMultiMap).
	/// </summary>
	public class TrustedSitesInfo 
	{
		/// <summary>
		/// Add always stores a List&lt;SiteInfo&gt;; the indexer setter stores whatever list it is
		/// given.
		/// </summary>
		private Hashtable map = new Hashtable();

        public List<SiteInfo> this[string key]
        {
            // Returns null for an absent key, as Hashtable does, rather than throwing.
            get { return (List<SiteInfo>)map[key]; }

            set { map[key] = value; }
        }

		public void Add(string key, SiteInfo item)
		{
			AddSingleMap(key, item);
		}

		public void Clear()
		{
			map.Clear();
		}

		/// <summary>
		/// Counts keys, not sites.
		/// </summary>
		public int Count
		{
			get { return map.Count; }
		}

		public bool ContainsKey(string key)
		{
			return map.ContainsKey(key);
		}

		public bool ContainsValue(SiteInfo item)
		{
			// A null item matches any key whose list is empty, which is what AddSingleMap stores
			// when a new key is added with a null item.
			if (item == null)
			{
				foreach (DictionaryEntry dic in map)
				{
                    if (((List<SiteInfo>)dic.Value).Count == 0)
						return true;
				}
				return false;
			}

			foreach (DictionaryEntry dic in map)
			{
                if (((List<SiteInfo>)dic.Value).Contains(item))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Yields DictionaryEntry pairs whose Value is the whole list for that key.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return map.GetEnumerator();
		}

		protected virtual void AddSingleMap(string key, SiteInfo item)
		{
			if (map.ContainsKey(key))
			{
				// A null item is rejected for an existing key; for a new key it only registers the
				// key with an empty list.
				if (item == null)
					throw new ArgumentNullException("value", "Cannot map a null to this key");
                List<SiteInfo> value = (List<SiteInfo>)map[key];
				value.Add(item);
			}
			else
			{
				if (item == null)
				{
					map.Add(key, new List<SiteInfo>());
				}
				else
				{
                    List<SiteInfo> value = new List<SiteInfo>();
					value.Add(item);
					map.Add(key, value);
				}
			}
		}
	}
}
