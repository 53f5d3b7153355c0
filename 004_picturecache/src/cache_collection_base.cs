/*
 * Keeps named pictures in a chain of single_cache objects, newest first, each saved as its own
 * text file that names its parent by index. The constructor loads the chain on a worker task,
 * starts a background thread that calls save_sync every save_period_ms, and only then sets
 * inited_. Lookups search every cache, newest first, while writes go to the head only. When the
 * head is full a new head is pushed, and once the chain reaches max_single_cache_count a save
 * merges it into one root. Subclasses supply the create, update, validity and null hooks that
 * every cache receives.
 */
using common.geotags;
using log4net;
using Newtonsoft.Json;
using picture_cache.cached_copy;
using picture_cache.util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace picture_cache
{
    /// <summary>
    /// picture_type needs a public parameterless constructor because create_picture defaults to new
    /// picture_type().
    /// </summary>
    public class cache_collection_base<picture_type> where picture_type : class, new()
    {
        /// <summary>
        /// Reads of the chain go through copy() on this wrapper around caches_, while changes go to
        /// caches_ itself.
        /// </summary>
        copied_list<single_cache<picture_type>> cache_copy_;

        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set on the loader task once load has finished and the save thread has started;
        /// get_from_cache throws until then.
        /// </summary>
        bool inited_;

        public bool inited { get { return inited_; } }

        /// <summary>
        /// Chain length at which save merges every cache into one before writing.
        /// </summary>
        protected int max_single_cache_count { get; set; } = 15;
        /// <summary>
        /// Head size at which get may push a new head.
        /// </summary>
        protected int max_entries_per_single_cache { get; set; } = 2048;
        /// <summary>
        /// 600000 ms, so the background save runs every ten minutes.
        /// </summary>
        protected int save_period_ms { get; set; } = 600000;
        /// <summary>
        /// Computed once when the object is built, and it creates the folder as a side effect.
        /// </summary>
        public string cache_folder { get; } = cache_dir_impl();

        public bool has_been_cleared
        {
            get { lock (this) { return has_been_cleared_; } }
            set { lock (this) { has_been_cleared_ = value; } }
        }
        bool has_been_cleared_;

        /// <summary>
        /// Makes save write even when the head has no unsaved change; save resets it, and a failed
        /// write sets it again.
        /// </summary>
        bool force_save_;
        /// <summary>
        /// The newest cache is at index 0, and each cache's parent_index is the index of the next
        /// one.
        /// </summary>
        copyable_list<single_cache<picture_type>> caches_ = new copyable_list<single_cache<picture_type>>();

        /// <summary>
        /// Cache files are named prefix_, then the cache index, then .txt.
        /// </summary>
        protected string prefix_ = "files_";

        waitable_action save_task_;
        /// <summary>
        /// Time of the last pushed head; a new head is pushed at most once per 2500 ms unless
        /// forced.
        /// </summary>
        DateTime last_add_cache_ = DateTime.MinValue;
        DateTime cancel_update_started_ = DateTime.MinValue;

        protected cache_collection_base()
        {
            save_task_ = new waitable_action(save, "save cache");
            cache_copy_ = new copied_list<single_cache<picture_type>>(caches_);
            // Loading reads the disk, so it runs off the constructing thread; callers wait for it
            // through init() or inited.
            System.Threading.Tasks.Task.Run(() =>
            {
                load();
                new_bg_thread(save_thread);
                inited_ = true;
            });
        }

        /// <summary>
        /// Background threads don't keep the process alive. An exception ends the action and is
        /// only logged, so if save_thread throws, periodic saving stops.
        /// </summary>
        static void new_bg_thread(Action a)
        {
            new Thread(() =>
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    logger.Error(@"background thread exception " + e.Message);
                }
            }) { IsBackground = true }.Start();
        }


        /// <summary>
        /// Polls every 25 ms until the loader task has set inited_.
        /// </summary>
        public void init() { while (!inited_) { System.Threading.Thread.Sleep(25); } }

        /// <summary>
        /// Holds get back while to_single_cache is rebuilding the chain, checking working_ under
        /// the lock every 50 ms.
        /// </summary>
        void wait_work_finish()
        {
            while (true)
            {
                lock (this)
                {
                    if (working_ < 1)
                    {
                        break;
                    }
                }
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Looks the name up in every cache. On a miss it may push a fresh head, then asks the head
        /// with get's second argument true, which get_from_cache never passes. Invalid results and
        /// any exception give null_picture().
        /// </summary>
        protected picture_type get(string name)
        {
            wait_work_finish();
            try
            {
                var p = get_from_cache(name);
                if (p != null) { return p; }

                // A new head is saved at once on a worker task, so its file joins the chain on
                // disk.
                if (add_one_more_cache(false))
                {
                    lock (this) { force_save_ = true; }
                    System.Threading.Tasks.Task.Run(() => { save_sync(); });
                }

                var picture = cache_copy_.copy()[0].get(name, true);
                if (is_picture_valid(picture))
                { return picture; }

                return null_picture();
            }
            catch (Exception e)
            {
                logger.Fatal(@"can't get picture " + name + ": " + e.Message);
                return null_picture();
            }
        }

        /// <summary>
        /// Returns false while the head holds fewer than max_entries_per_single_cache names.
        /// Otherwise, unless forced, it also refuses within 2500 ms of the last push; for example,
        /// a head with 2048 names pushed 1 s ago gets no new head yet. The new head's parent is the
        /// old head's index, which keeps the file chain linked.
        /// </summary>
        bool add_one_more_cache(bool force_add)
        {
            if (last_cache().name_to_picture.Count < max_entries_per_single_cache) { return false; }

            lock (this)
            {
                if (!force_add)
                {
                    var ms_since_add_cache = (DateTime.Now - last_add_cache_).TotalMilliseconds;
                    if (ms_since_add_cache < 2500) { return false; }
                }
                last_add_cache_ = DateTime.Now;
            }

            caches_.insert(0, new_cache(cache_copy_.copy().First().index));
            logger.Info(@"added one more cache: " + cache_copy_.copy().Count);
            return true;
        }


        /// <summary>
        /// Despite its name, this returns index 0: the newest cache, the one set writes into.
        /// </summary>
        single_cache<picture_type> last_cache() { return cache_copy_.copy().First(); }

        /// <summary>
        /// Returns the first valid hit, newest cache first, so a newer value shadows an older one;
        /// returns null when no cache has one.
        /// </summary>
        picture_type get_from_cache(string name)
        {
            if (!inited_) { throw new Exception("cache not initialized yet"); }

            var copy = cache_copy_.copy();
            foreach (var cached in copy)
            {
                var p = cached.get(name, false);
                if (is_picture_valid(p))
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>
        /// Unless forced, the write is skipped when an equal, valid value is already cached
        /// anywhere in the chain.
        /// </summary>
        protected void set(string name, picture_type value, bool force = false)
        {
            if (!force)
            {
                var cached_value = get_from_cache(name);
                if (cached_value != null && cached_value.Equals(value))
                {
                    return;
                }
            }


            last_cache().set(name, value);
        }

        /// <summary>
        /// Sums entry counts, so a name stored in two caches counts twice; caches holding 10 and 5
        /// names with 3 shared give 15, not 12.
        /// </summary>
        public int guess_count()
        {
            return cache_copy_.copy().Sum(c => c.name_to_picture.Count);
        }

        /// <summary>
        /// An exception in one cache skips the caches after it, but the forced save still runs.
        /// </summary>
        public virtual void update_sync()
        {

            try
            {
                foreach (var c in cache_copy_.copy())
                {
                    c.update_sync();
                }
            }
            catch (Exception e) { logger.Fatal(@"exception in update_sync " + e.Message); }

            lock (this) { force_save_ = true; }
            save_sync();
        }


        void cancel_update_sync()
        {

            try
            {
                foreach (var c in cache_copy_.copy())
                {
                    c.cancel_update_sync();
                }
            }
            catch (Exception e) { logger.Fatal(@"exception in update_sync " + e.Message); }

            cancel_update_started_ = DateTime.Now;
        }


        /// <summary>
        /// The root is a subfolder of the local app-data folder, unless a root_folder.txt in it
        /// gives another root on its first line.
        /// </summary>
        static string local_dir_impl()
        {
            var local_app_data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\phot-awe\";
            if (File.Exists(local_app_data + "root_folder.txt")) { return File.ReadAllLines(local_app_data + "root_folder.txt")[0] + @"\"; }
            return local_app_data;
        }

        /// <summary>
        /// Creation errors are swallowed; a missing folder then shows up as logged failures in load
        /// or save.
        /// </summary>
        static string cache_dir_impl()
        {
            var s = local_dir_impl() + @"picture_cache\";
            try { Directory.CreateDirectory(s); } catch { }
            return s;
        }


        /// <summary>
        /// Starts at the file with the highest index, follows parent_index until -1 or a missing
        /// file, and appends each cache, so caches_ stays newest first. Any read failure drops what
        /// was loaded, and a fresh root is made. Files outside the chain are then deleted.
        /// </summary>
        void load()
        {
            List<FileInfo> cache_index_files = new List<FileInfo>();
            try
            {
                for (int i = 0; i < 3; ++i) // try several times to ensure there's some cache.
                {

                    // The index is the text between the first underscore and the last four
                    // characters. For files_123.txt, IndexOf gives 5, so the start is 6 and the
                    // length is 13-5-5=3, which yields 123. A name that won't parse throws, and
                    // the catch leaves the list empty.
                    cache_index_files = new DirectoryInfo(cache_dir_impl())
                        .EnumerateFiles($"{prefix_}*.txt")
                        .Select(f => new
                        {
                            file = f,
                            index = long.Parse(
                                f.Name.Substring(f.Name.IndexOf("_") + 1,
                                    f.Name.Length - f.Name.IndexOf("_") - 5))
                        })
                        .OrderByDescending(f => f.index)
                        .Select(f => f.file)
                        .ToList();

                    if (cache_index_files.Count == 0) { Thread.Sleep(150); continue; }
                }
            }
            catch (Exception e)
            {
                logger.Fatal(@"could not load picture cache collerction " + e.Message);
                cache_index_files = new List<FileInfo>();
            }

            if (cache_index_files.Count > 0)
            {
                var filename = cache_index_files.First().FullName;
                while (true)
                {
                    try
                    {
                        if (!File.Exists(filename))
                        {
                            break;
                        }
                        var c = single_cache<picture_type>.from_json(File.ReadAllText(filename));
                        update_cache_delegates(c);
                        caches_.add(c);
                        // A parent_index of -1 marks the root, so the walk ends there.
                        if (c.parent_index < 0) { break; }
                        filename = cache_dir_impl() + $"{prefix_}{c.parent_index}.txt";
                    }
                    catch (Exception e)
                    {
                        logger.Fatal(@"can't load picture cache " + e.Message);
                        // A half-loaded chain is discarded rather than used.
                        caches_.clear();
                        break;
                    }
                }
            }

            // Empty or unreadable disk state still yields one root head with parent -1.
            if (caches_.count < 1)
            {
                caches_.insert(0, new_cache(-1));
            }

            try
            {
                cache_index_files = new DirectoryInfo(cache_dir_impl())
                        .EnumerateFiles($"{prefix_}*.txt")
                        .ToList();
                // Removes the chain's own files from the listing; what remains, such as files
                // merged away or left over from a broken chain, is deleted.
                foreach (var cached in cache_copy_.copy())
                {
                    var name = $"{prefix_}{cached.index}.txt";
                    var file_name_info = cache_index_files.FirstOrDefault(f => f.Name.ToLower() == name);
                    if (file_name_info != null) { cache_index_files.Remove(file_name_info); }
                }

                foreach (var file in cache_index_files)
                {
                    logger.Debug(@"deleting old cache file " + file.Name);
                    file.Delete();
                }
            }
            catch (Exception e)
            {
                logger.Fatal(@"could not load picture cache collerction " + e.Message);
            }
        }


        /// <summary>
        /// The index comes from DateTime.Now.Ticks, so a newer cache gets a larger index, and load
        /// picks the newest file by that order.
        /// </summary>
        single_cache<picture_type> new_cache(long parent_index)
        {
            var r = new single_cache<picture_type>()
            {
                index = DateTime.Now.Ticks,
                parent_index = parent_index
            };
            update_cache_delegates(r);
            return r;
        }



        /// <summary>
        /// Loaded caches need the same hooks, so load calls this on each cache built by from_json.
        /// </summary>
        void update_cache_delegates(single_cache<picture_type> c)
        {
            c.create_func = create_picture;
            c.update_func = update_picture;
            c.is_valid_func = is_picture_valid;
            c.null_func = null_picture;
        }

        /// <summary>
        /// Each cache with needs_save is written to a .copy file first and then moved over its old
        /// file, so a failed write leaves the previous file in place. On failure the cache is
        /// marked again and force_save_ is set, so a later save retries.
        /// </summary>
        void save()
        {
            lock (this)
            {
                if (!last_cache().needs_save && !force_save_) { return; }
                force_save_ = false;
            }

            // Once the chain reaches max_single_cache_count caches, they are merged before saving.
            // The merged result keeps the newest cache's index; the older files are no longer in
            // the chain and are deleted on the next load.
            if (caches_.count >= max_single_cache_count)
            {
                to_single_cache();
            }


            var copy = cache_copy_.copy();
            foreach (var cached in copy)
            {
                if (cached.needs_save)
                {
                    cached.needs_save = false;
                    var filename = cache_dir_impl() + $"{prefix_}{cached.index}.txt";
                    try
                    {
                        File.WriteAllText(filename + ".copy", cached.to_json());
                        if (File.Exists(filename)) { File.Delete(filename); }

                        File.Move(filename + ".copy", filename);
                    }
                    catch (Exception e)
                    {
                        logger.Error($"can't properly save cache{filename}: {e.Message}");
                        cached.needs_save = true;
                        lock (this) { force_save_ = true; }
                    }
                }
            }
        }

        public void save_sync()
        {
            save_task_.do_action_sync();
        }

        /// <summary>
        /// Repeatedly saves, if there are changes in the cache.
        /// </summary>
        void save_thread()
        {
            while (true)
            {
                // Sleeps first, so the first periodic save comes one full period after startup.
                Thread.Sleep(save_period_ms);
                save_sync();
            }
        }
        /// <summary>
        /// Default hooks: a new picture_type for a miss, no update, non-null counts as valid, and
        /// null for failures.
        /// </summary>
        protected virtual picture_type create_picture(string name) { return new picture_type(); }

        protected virtual picture_type update_picture(string name, picture_type p) { return p; }

        protected virtual bool is_picture_valid(picture_type p) { return p != null; }


        protected virtual picture_type null_picture() { return null; }

        /// <summary>
        /// Replaces the whole chain with one empty root. The old files stay on disk until the next
        /// load deletes them as outside the chain.
        /// </summary>
        public virtual void clear()
        {

            cancel_update_sync();
            caches_.clear_and_add(new_cache(-1));
            // The empty head is saved like any change, so the next load starts from it.
            last_cache().needs_save = true;
            has_been_cleared = true;

        }

        /// <summary>
        /// True once 2500 ms have passed since the last cancel; before any cancel the start time is
        /// MinValue, so it is true.
        /// </summary>
        public bool has_clear_finished()
        {
            return DateTime.Now >= cancel_update_started_.AddMilliseconds(2500);
        }

        /// <summary>
        /// Count of running merges, changed only under the lock; get waits while it is above zero.
        /// </summary>
        int working_;

        /// <summary>
        /// Folds each cache into the next newer one, from oldest to newest. add_to_cache adds only
        /// the names the newer cache lacks, so newer values win. The newest cache becomes the root
        /// with parent -1 and is marked for saving, so its file starts the chain on the next load;
        /// a fresh head is then forced on top.
        /// </summary>
        void to_single_cache()
        {
            lock (this) { working_++; }

            try
            {
                // 1. if too many caches, squash
                var list = cache_copy_.copy().ToList();
                // Reversing gives oldest first; with a chain of 15, the 14 older caches fold
                // forward into the newest one.
                list.Reverse();
                for (int i = 0; i < list.Count - 1; ++i)
                {
                    list[i].add_to_cache(list[i + 1]);
                }

                single_cache<picture_type> root = list.Last();
                root.parent_index = -1;
                root.needs_save = true;

                caches_.clear_and_add(root);
                // force only skips the 2500 ms throttle; a head is still added only when the
                // merged root holds at least max_entries_per_single_cache names.
                add_one_more_cache(true);
            }
            finally { lock (this) { working_--; } }

        }



        /// <summary>
        /// Walks the caches from oldest to newest and overwrites repeated names, so the newest
        /// match wins; a name matching in both the root and the head gets the head's value.
        /// </summary>
        protected IReadOnlyDictionary<string, picture_type> all_matching_pics(
            Func<string, picture_type, bool> match_func)
        {
            Dictionary<string, picture_type> all = new Dictionary<string, picture_type>();
            var list = cache_copy_.copy().ToList();
            list.Reverse();
            foreach (var c in list)
            {
                var all_pics = c.all_matching_pics(match_func);

                foreach (var i in all_pics)
                {
                    if (all.ContainsKey(i.Item1)) { all[i.Item1] = i.Item2; } else { all.Add(i.Item1, i.Item2); }
                }
            }
            return all;
        }
    }
}
