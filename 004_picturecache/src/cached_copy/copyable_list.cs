/*
 * A thread-safe list paired with a reader-side snapshot that re-copies the list only after it has
 * changed. Every change to copyable_list under its lock adds one to cache_id_, except clear on an
 * already empty list. copied_list keeps a copy together with the id it was taken at. Each copy()
 * call compares that id with the source's current one and returns the stored list when they match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace picture_cache.cached_copy
{
	internal class copied_list<value_type>
	{
		public copied_list(copyable_list<value_type> original)
		{
			this.original_ = original;

			var data = original.copy ();
			this.copy_ = data.Item1;
			this.cache_id_ = data.Item2;
		}

		public IReadOnlyList<value_type> copy()
		{
			int cache_id = this.cache_id_;
			// If the ids match, the source has not changed since the snapshot, so the stored list
			// is returned without copying.
			if (this.original_.cache_id == cache_id)
			{
				return this.copy_;
			}

			var data = original_.copy ();
			lock(this)
			{
				this.copy_ = data.Item1;
				this.cache_id_ = data.Item2;
			}
			return this.copy_;
		}

		private readonly copyable_list<value_type> original_ = null;

		private List<value_type> copy_ = null;
		private volatile int cache_id_ = 0;
	}

	internal class copyable_list<value_type>
	{
		public int cache_id { get { lock (this) { return cache_id_; } } }

		public void clear()
		{
			lock(this)
			{
				// Clearing an empty list keeps the id, so readers keep their current snapshot.
				if (this.cache_.Count < 1)
					return;
				this.cache_.Clear ();
				this.cache_id_ += 1;
			}
		}

		public void clear_and_add(value_type v)
		{
			lock(this)
			{
				this.cache_.Clear ();
				this.cache_.Add (v);
				this.cache_id_ += 1;
			}			
		}

		public void add(value_type v)
		{
			lock(this)
			{
				this.cache_.Add (v);
				this.cache_id_ += 1;
			}
		}

		public void insert(int idx, value_type v)
		{
			lock(this)
			{
				this.cache_.Insert (idx, v);
				this.cache_id_ += 1;
			}
		}

		public int count
		{
			get {lock(this) { return this.cache_.Count; }}
		}

		public Tuple<List<value_type>, int> copy()
		{
			lock(this)
			{
				// The list copy and the id are read under the same lock, so the pair always
				// matches the same state of the list.
				return new Tuple<List<value_type>, int> (this.cache_.ToList (), cache_id_);
			}
		}

		private List<value_type> cache_ = new List<value_type>();
		private int cache_id_ = 0;
	}
}
