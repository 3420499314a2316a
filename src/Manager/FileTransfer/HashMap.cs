/*
 * Wraps a string-keyed Hashtable and takes one private lock object around lookups, inserts,
 * removals and key checks. Several threads can share one map through these methods.
 */
using System;
using System.Collections;

namespace VELLENO.Manager.FileTransfer
{
	public class HashMap
	{
		private Hashtable ht = new Hashtable();
		private Object thisLock = new Object();

		public void clear()
		{
			this.ht.Clear();
		}

		public int Count()
		{
			return this.ht.Count;
		}

		/// <summary>
		/// Returns null both when the key is absent and when the stored value is itself null.
		/// </summary>
		public object getValue(string key)
		{
			object obj = null;
			lock (this.thisLock)
			{
				if (this.ht.ContainsKey(key))
				{
					obj = this.ht[key];
				}
			}
			return obj;
		}

		/// <summary>
		/// Replaces any existing entry: adding "a" twice keeps only the second value, where
		/// Hashtable.Add alone would throw on the duplicate key.
		/// </summary>
		public void Add(string key, object value)
		{
			lock (this.thisLock)
			{
				if (this.ht.ContainsKey(key))
				{
					this.ht.Remove(key);
				}
				this.ht.Add(key, value);
			}
		}

		public void Remove(string key)
		{
			lock (this.thisLock)
			{
				this.ht.Remove(key);
			}
		}

		public bool ContainsKey(string key)
		{
			bool contain;
			lock (this.thisLock)
			{
				contain = this.ht.ContainsKey(key);
			}
			return contain;
		}

		public System.Collections.Hashtable Entrys()
		{
			return this.ht;
		}
	}
}
