/*
 * One JSON-serializable shard of the cache, mapping names to picture entries and guarded by
 * locking on itself. The owner supplies how to create, update and default entries through public
 * delegates. update_sync copies the map, runs update_func on each entry without holding the lock,
 * and then swaps in the results unless a cancel arrived. add_to_cache empties this shard into
 * another, keeping the other's entries on key clashes.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;

using log4net;
using Newtonsoft.Json;

namespace picture_cache
{
	/// <summary>
	/// OptIn means only the three JsonProperty members are serialized; needs_save and the delegates
	/// are not, so a shard from from_json needs its delegates assigned before use.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	[Obfuscation(Feature ="renaming", Exclude = true)]
	internal class single_cache<picture_type> where picture_type : class
	{
		private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod ().DeclaringType);

		[JsonProperty]
		internal long index
		{
			get { return index_; }
			set{ index_ = value; }
		}

		[JsonProperty]
		internal long parent_index
		{
			get { return parent_index_; }
			set { parent_index_ = value; }
		}

		[JsonProperty]
		internal Dictionary<string, picture_type> name_to_picture
		{
			get { return name_to_picture_; }
			set { name_to_picture_ = value; }
		}

		/// <summary>
		/// The creation time in ticks by default; deserialization replaces it with the saved value.
		/// </summary>
		private long index_ = DateTime.Now.Ticks;
		private long parent_index_ = -1;

		private bool needs_save_ = false;
		public bool needs_save {
			get { return needs_save_; } 
			internal set { needs_save_ = value; }
		}

		public System.Func<String, picture_type> create_func;
		public System.Func<string, picture_type, picture_type> update_func;
		
		public System.Func<picture_type, bool> is_valid_func;
		public System.Func<picture_type> null_func;

		private Dictionary<string, picture_type> name_to_picture_ = new Dictionary<string, picture_type>();
		private bool is_updating_ = false;

		private bool cancel_update_ = false;

		public static single_cache<picture_type> from_json(string txt)
		{
			return JsonConvert.DeserializeObject<single_cache<picture_type>>(txt);
		}

		public string to_json()
		{
			lock (this)
			{
				return JsonConvert.SerializeObject(this);
			}
		}

		public void update_sync()
		{
			var to_update = new Dictionary<string, picture_type>();
			lock(this)
			{
				is_updating_ = true;
				// Working on a copy lets get and set keep using the live map while update_func
				// runs.
				to_update = name_to_picture_.ToDictionary (t => t.Key, t => t.Value); ;
			}
			update_task (to_update);
			lock(this)
			{
				is_updating_ = false;
			}
		}

		public void cancel_update_sync()
		{
			logger.Debug ("cache " + index + " - cancelling update");
			lock(this)
			{
				// A cancel counts only while an update is running; one sent before an update
				// starts is ignored.
				if (is_updating_) cancel_update_ = true;
			}
		}

		private void update_task(Dictionary<string, picture_type> to_update)
		{
			try
			{
				Dictionary<string, picture_type> dict = new Dictionary<string, picture_type> ();
				foreach (var p in to_update)
				{
					// update_func runs without the lock; a null result drops the entry from the
					// new map.
					var pic = update_func (p.Key, p.Value);
					if (pic != null)
						dict.Add (p.Key, pic);
					lock(this)
					{
						// Checked after each entry, so a cancel stops the loop once the current
						// entry is done.
						if (cancel_update_)
							break;
					}
				}
				lock(this)
				{
					if (!cancel_update_)
					{
						// On success the whole map is replaced by the updated entries and the
						// shard is marked for saving.
						name_to_picture_ = dict;
						needs_save_ = true;
					}
					else
					{
						// On cancel the old map is kept and the flag is reset for the next update.
						cancel_update_ = false;
						logger.Debug ("cache " + index + " - cancelling update COMPLETE");
					}
				}
			}
			catch (Exception ex)
			{
				logger.Fatal ("error while updating cache " + ex.Message);
				// A cancel asked for this update must not abort the next one.
				lock(this)
				{
					cancel_update_ = false;
				}
			}
		}

		public picture_type get(string name, bool create_if_not_found)
		{
			lock(this)
			{
				if (name_to_picture_.ContainsKey (name))
					return name_to_picture_ [name];
			}
			// A missing name without create gives null_func's default object, which is not stored.
			if (!create_if_not_found)
				return null_func();

			// create_func runs outside the lock. If another thread stores the name first, its
			// value stays in the map and this call returns its own p.
			picture_type p = create_func (name);

			lock(this)
			{
				if (!name_to_picture_.ContainsKey (name))
				{
					name_to_picture_.Add (name, p);
					needs_save_ = true;
				}
			}

			return p;
		}

		public void set(string name, picture_type p)
		{
			lock(this)
			{
				if (name_to_picture_.ContainsKey (name))
					name_to_picture_ [name] = p;
				else
					name_to_picture_.Add (name, p);
				needs_save_ = true;
			}
		}

		public List<Tuple<string, picture_type>> all_matching_pics(System.Func<string, picture_type, bool> match_func)
		{
			lock(this)
			{
				// match_func runs while the lock is held.
				return name_to_picture_.Where (f => match_func (f.Key, f.Value))
					.Select(f => new Tuple<string, picture_type>(f.Key, name_to_picture_[f.Key])).ToList();
			}
		}

		public void add_to_cache(single_cache<picture_type> other)
		{
			Dictionary<string, picture_type> old;
			lock(this)
			{
				// This shard is left empty; its old entries go into other only for keys other does
				// not already have.
				old = name_to_picture_;
				name_to_picture_ = new Dictionary<string, picture_type> ();
			}
			lock(other)
			{
				foreach (var one in old)
				{
					if (!other.name_to_picture_.ContainsKey (one.Key))
					{
						other.name_to_picture_.Add (one.Key, one.Value);
					}
				}
			}
		}
	}
}
