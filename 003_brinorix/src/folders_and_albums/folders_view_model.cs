/*
 * Keeps a WPF-bound folder tree in step with a background picture searcher, and turns the user's
 * folder checks into the picture filter of a positioner. The root node has four top-level nodes:
 * My Photos, My Albums, My Shortcuts and My Devices. Folder searches go through add_search_folder.
 * Only one search chain runs at a time, and further requests wait in a lock-guarded queue that
 * on_search_complete drains. The UI thread calls refresh_folders to merge the searcher's tree into
 * the observable one, and refresh_checked_folders to reapply the filter after a debounce.
 * set_positioner must run before most members, since they dereference positioner_ without a check;
 * start/end/cancel_promoting_to_album form the flow that turns the current selection into an
 * album.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using brinorix.Annotations;
using common;
using common.album;
using common.folders;
using common.global_sett;
using common.picture;
using common.picture_draw;
using common.util;
using log4net;
using brinorix.picture;

namespace brinorix.folders_and_albums
{
    /// <summary>
    /// Every property setter here returns early when the value is unchanged, so PropertyChanged is
    /// raised only on a real change.
    /// </summary>
    class folders_view_model : INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null until set_positioner runs; on_sel_changed is the only member that checks it
        /// for null.
        /// </summary>
        private picture_list_positioner positioner_;
        /// <summary>
        /// Serves twice: as the debounce delay after a folder check, and as the interval handed to
        /// postpone_until in first_time.
        /// </summary>
        private const int WAIT_BEFORE_REFRESH_FOLDERS_MS = 1000;
        /// <summary>
        /// Its four children are added in the constructor in this order: folders, albums,
        /// shortcuts, external devices.
        /// </summary>
        private readonly observable_folder_node root_;
        private readonly observable_folder_node folders_root_;
        private readonly observable_folder_node albums_root_;
        private readonly observable_folder_node shortcuts_root_;
        private readonly observable_folder_node external_devices_root_;
        private ObservableCollection<observable_folder_node> children_;
        private folder_pictures_searcher searcher_;
        /// <summary>
        /// UI-facing flag; refresh_folders also reads it back as "was searching on the previous
        /// call" to detect the moment a search ends.
        /// </summary>
        private volatile bool is_searching_;
        /// <summary>
        /// Guarded by lock(this); add_search_folder raises it only from 0, and on_search_complete
        /// lowers it only when the queue is empty, so it counts running search chains, not queued
        /// folders.
        /// </summary>
        private volatile int active_search_count_;
        private int pictures_count_;
        /// <summary>
        /// Set when the filter must be reapplied; it works with refresh_checked_folders_at_, which
        /// holds the earliest time that may happen.
        /// </summary>
        private bool needs_checked_folders_;
        private DateTime refresh_checked_folders_at_ = DateTime.MinValue;
        private bool is_promoting_to_album_;
        private string promote_text_ = "Promoting";
        private string promote_album_name_ = "";
        private bool is_doing_work_;
        private string doing_work_msg_ = "";
        private bool select_multiple_folders_;
        private observable_folder_node last_sync_node_;
        /// <summary>
        /// Captures the dispatcher of the constructing thread, so search callbacks can marshal
        /// their UI updates back onto it.
        /// </summary>
        private Dispatcher dispatcher_ = Dispatcher.CurrentDispatcher;
        private bool load_complete_;
        /// <summary>
        /// FIFO queue of searches requested while one is running, touched only under lock(this).
        /// </summary>
        private List<folder_to_search> folders_to_search_ = new List<folder_to_search>();
        /// <summary>
        /// Paths of the first-run search folders that have not finished yet; on_search_complete
        /// removes each by name and detects when the list empties.
        /// </summary>
        private List<string> first_time_search_folders_ = new List<string>();
        /// <summary>
        /// False during a first run until first_time's postponed step, so refresh_folders does not
        /// rebuild the file cache from a partial search.
        /// </summary>
        private bool can_update_cache_ = true;
        private bool is_first_time_;
        /// <summary>
        /// Requested by first_time and consumed once by refresh_folders when a search finishes.
        /// </summary>
        private bool force_expand_folders_root_;
        private bool folder_nodes_fully_loaded_;
        private Color sel_fg_color_;
        private Color sel_bg_color_;

        public bool folder_nodes_fully_loaded
        {
            get { return folder_nodes_fully_loaded_; }
            set
            {
                if (value == folder_nodes_fully_loaded_) return;
                folder_nodes_fully_loaded_ = value;
                on_property_changed();
            }
        }

        public bool select_multiple_folders
        {
            get { return select_multiple_folders_; }
            set
            {
                if (value == select_multiple_folders_) return;
                select_multiple_folders_ = value;
                on_updated_select_multiple_folders();
                on_property_changed();
                sett.inst.select_multiple_folders = value;
                // Pushes the new mode to every node the checked_only walk visits;
                // on_updated_select_multiple_folders dereferences positioner_, so this setter
                // needs a positioner already set.
                root_?.walk(n => { n.select_multi_folders = select_multiple_folders_; }, observable_folder_node.walk_type.checked_only);
            }
        }
        /// <summary>
        /// Builds the fixed top-level nodes, hooks the searcher's completion callback and reads the
        /// selection colours from the theme.
        /// </summary>
        public folders_view_model()
        {
            root_ = observable_folder_node.create_new_root();
            children_ = new ObservableCollection<observable_folder_node>();
            searcher_ = folder_pictures_searcher.inst;
            
            // Binds the view to the root node's own collection, so later changes to the tree show
            // up without replacing the collection.
            children_ = root_.children;
            root_.PropertyChanged += root_PropertyChanged;

            folders_root_ = root_.add_child(picture_folder_node.create_new_root());
            folders_root_.dummy_name = "My Photos";
            albums_root_ = root_.add_child_dummy("My Albums");
            shortcuts_root_ = root_.add_child_dummy("My Shortcuts");
            external_devices_root_ = root_.add_child_link(picture_dirs.inst.local_my_devices_dir);
            external_devices_root_.dummy_name = "My Devices";
            
            // Albums and devices do not push their changes up to the root, and three of the nodes
            // start hidden.
            albums_root_.propagate_change_upwards_to_root = false;
            external_devices_root_.propagate_change_upwards_to_root = false;
            external_devices_root_.is_visible = false;
            albums_root_.is_visible = false;
            shortcuts_root_.is_visible = false;

            searcher_.on_search_complete = on_search_complete;
            // Clears the change flag so that building the initial nodes does not count as a user
            // change.
            root_.any_change = false;

            // The paper colour becomes the selection foreground and the light background colour
            // becomes the selection background.
            SolidColorBrush background = Application.Current.FindResource("MaterialDesignPaper") as SolidColorBrush;
            sel_fg_color = background.Color;
            background = Application.Current.FindResource("MaterialDesignLightBackground") as SolidColorBrush;
            sel_bg_color = background.Color;
        }

        public Color sel_fg_color
        {
            get { return sel_fg_color_; }
            set
            {
                if (value.Equals(sel_fg_color_)) return;
                sel_fg_color_ = value;
                on_property_changed();
            }
        }

        public Color sel_bg_color
        {
            get { return sel_bg_color_; }
            set
            {
                if (value.Equals(sel_bg_color_)) return;
                sel_bg_color_ = value;
                on_property_changed();
            }
        }

        private void build_custom_folders()
        {
            // Fills the albums, shortcuts and devices subtrees, then clears any_change so this
            // rebuild is not reported as a change.
            custom_folder_builder builder = new custom_folder_builder();
            builder.build_my_devices_nodes(external_devices_root_);
            builder.build_my_albums_nodes(albums_root_);
            builder.build_my_shortcuts_nodes(shortcuts_root_);
            root_.any_change = false;
        }

        /// <summary>
        /// On a first run, holds back cache updates and records the first-run folder paths (Item1
        /// of each tuple) before any search can complete.
        /// </summary>
        public void on_loaded()
        {
            if (sett.inst.first_time)
            {
                can_update_cache_ = false;
                first_time_search_folders_ = common_util.first_time_search_dirs.Select(f => f.Item1).ToList();
            }
            build_custom_folders();
            // Queues the temp copy folder with force_if_no_subfolders at one level; it starts at
            // once if no search is running.
            add_search_folder(picture_dirs.inst.temp_copy_dir,
                        new search_info { force_type = node_force_type.force_if_no_subfolders, force_levels = 1 });
        }

        public ObservableCollection<observable_folder_node> children
        {
            get { return children_; }
            set
            {
                if (ReferenceEquals(children_, value)) return;
                children_ = value;
                on_property_changed();
            }
        }

        // alternate between true, false for any children toggle check
        // need to reset flag if false as often only pass through as true
        public bool any_toggle_done
        {
            get { return root_.any_toggle_done; }
            set
            {
                if (root_.any_toggle_done == value) return;
                root_.any_toggle_done = value;
                on_property_changed();
            }
        }

        public bool load_complete
        {
            get { return load_complete_; }
            set
            {
                if (value == load_complete_) return;
                load_complete_ = value;
                on_property_changed();
            }
        }
        /// <summary>
        /// Relays two root-node events: toggle pulses and the moment picture counts become known.
        /// </summary>
        private void root_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "any_toggle_done"  :
                    // Only a true value is forwarded; the root flag is cleared first, so the next
                    // child toggle can set it true again.
                    if (!root_.any_toggle_done) return;
                    root_.any_toggle_done = false;
                    on_property_changed(e.PropertyName);
                    break;
                case "picture_counts_known":
                    // Once counts are known, the folders subtree recomputes its display counts.
                    folders_root_.update_friendly_pictures_count_after_picture_counts_known();
                    break;
            }

        }

        void node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

    

        public bool is_searching
        {
            get { return is_searching_; }
            set
            {
                if (is_searching_ == value) return;
                is_searching_ = value;
                on_property_changed();
                // Logs each transition, so search start and stop show up in the debug log.
                logger.Debug("folders is_searching = " + value);
            }
        }

        public bool is_first_time
        {
            get { return is_first_time_; }
            set
            {
                if (value == is_first_time_) return;
                is_first_time_ = value;
                on_property_changed();
            }
        }

        public int pictures_count
        {
            get { return pictures_count_; }
            set
            {
                if (pictures_count_ == value) return;
                pictures_count_ = value;
                on_property_changed();
            }
        }

        public bool is_promoting_to_album
        {
            get { return is_promoting_to_album_; }
            set
            {
                if (is_promoting_to_album_ == value) return;
                is_promoting_to_album_ = value;
                on_property_changed();
            }
        }

        public string promote_text
        {
            get { return promote_text_; }
            set
            {
                if (promote_text_ == value) return;
                promote_text_ = value;
                on_property_changed();
            }
        }

        public string promote_album_name
        {
            get { return promote_album_name_; }
            set
            {
                if (promote_album_name_ == value) return;
                promote_album_name_ = value;
                on_property_changed();
            }
        }

        public observable_folder_node root { get { return root_;  } }
        public observable_folder_node folders_root { get { return folders_root_;  } }
    
        public bool is_doing_work
        {
            get { return is_doing_work_; }
            private set
            {
                if (is_doing_work_ == value) return;
                is_doing_work_ = value;
                on_property_changed();
            }
        }

        public string doing_work_msg
        {
            get { return doing_work_msg_; }
            private set
            {
                if (doing_work_msg_ == value) return;
                doing_work_msg_ = value;
                on_property_changed();
            }
        }

        public observable_folder_node last_sync_node
        {
            get { return last_sync_node_; }
            set
            {
                if (Equals(value,last_sync_node_)) return;
                last_sync_node_ = value;
                on_property_changed();
            }
        }

        /// <summary>
        /// Reads under the same lock the writers use.
        /// </summary>
        private int active_search_count
        {
            get { lock(this) return active_search_count_; }
        }

        /// <summary>
        /// Returns at once until loading completes or while the positioner is updating its file
        /// cache.
        /// </summary>
        public void refresh_folders()
        {        
            if (!load_complete) return;
            if (positioner_.is_updating_file_cache()) return;
            bool searching = active_search_count > 0;
                  bool old_searching = is_searching;

            // Merges while a search runs, and once more on the call where it has just stopped, so
            // the last results reach the view.
            if (searching || old_searching)
            {
                update_our_observable_tree();
                searcher_.update_search_text();
            }

            // The cache is rebuilt only on the falling edge. For example, call 1 with count 1
            // merges and sets is_searching; call 2 with count 0 merges, updates the cache and
            // expands the root once; call 3 does nothing.
            if (!searching && old_searching && can_update_cache_)
            {
                positioner_.update_file_cache();
                searcher_.update_search_text();
                if (force_expand_folders_root_)
                {
                    force_expand_folders_root_ = false;
                    folders_root.is_expanded = true;
                }
            }
            // Written last, so the next call compares against this call's state.
            is_searching = searching;
          
        }

        /// <summary>
        /// Copies the searcher's tree into the observable nodes only when the two differ, then
        /// recomputes the counts.
        /// </summary>
        private void update_our_observable_tree()
        {
            picture_folder_node tree = searcher_.picture_folders();
            if (!tree.is_same_tree(folders_root_))
            {
                tree.update_observable_collection(folders_root_);
        
                // The children setter raises a change only if root_.children is now a different
                // collection object.
                children = root_.children;
                folders_root_.compute_pictures_count();
            }
        }

        // check last time we checked folders
        // when enough time passes, apply filter
        // don't check when user still clicking, as this causes a freeze
        public void refresh_checked_folders()
        {
            // Debounce: after_toggle_check pushes refresh_checked_folders_at_ one second ahead on every
            // click, so the filter is reapplied only after the user stops clicking for
            // WAIT_BEFORE_REFRESH_FOLDERS_MS.
            if (!needs_checked_folders_) return;
            if (DateTime.Now < refresh_checked_folders_at_) return;
            // Cleared before reapplying, so a check made during the reapply schedules another
            // pass.
            needs_checked_folders_ = false;                        
            // force_reapply comes first, so reapply_filter does not skip work it considers already
            // done.
            positioner_.filter.force_reapply();
            positioner_.reapply_filter();
        }

        /// <summary>
        /// Delegates to the positioner's picture list for this folder and everything below it.
        /// </summary>
        public IReadOnlyList<string> pictures_from_folder_and_subfolders(string folder_name)
        {
            return positioner_.pictures_from_folder_and_subfolders(folder_name);
        }


        public void watch_for_cut(IEnumerable<string> pics)
        {
            positioner_.watch_for_cut(pics);
        }

        public void hide_pics(IReadOnlyList<string> pics)
        {
            positioner_.hide_pics(pics);
        }
        public void delete_pics(IReadOnlyList<string> pics)
        {
            positioner_.delete_pics(pics);
        }

        public bool is_part_of_current_filter(observable_folder_node folder)
        {
            // True when the filter's start node is found by has_ascendant on this folder.
            return folder.has_ascendant(positioner_.filter.start_node());
        }

        /// <summary>
        /// Routes the text through the shared notification singleton instead of a property on this
        /// class.
        /// </summary>
        public void set_status(string msg)
        {
            success.inst.notify_msg = msg;
        }

        /// <summary>
        /// Adds a folder to My Shortcuts at most once, comparing paths case-insensitively.
        /// </summary>
        public void create_shortcut(observable_folder_node folder)
        {
            if (sett.inst.folder_shortcuts.Any(s => string.Equals(s, folder.full_name, StringComparison.OrdinalIgnoreCase))) return;
            
            string folder_name = folder.full_name;
            // Skips null paths and folders that no longer exist on disk.
            if (folder_name == null || !Directory.Exists(folder_name)) return;
            // Assigns a new list to the setting instead of adding to the stored one in place.
            List<string> shortcuts = sett.inst.folder_shortcuts.ToList();
            shortcuts.Add(folder.full_name);
            sett.inst.folder_shortcuts = shortcuts;
            observable_folder_node node = shortcuts_root_.add_child_link(folder_name);
            DirectoryInfo info = new DirectoryInfo(folder_name);
            // Labels the node with its name and parent path, e.g. C:\Photos\Trips becomes "Trips
            // (C:\Photos)"; a drive root has no parent and keeps its bare name.
            node.dummy_name = info.Parent != null ? $"{info.Name} ({info.Parent.FullName})" : info.Name;

            // Showing the shortcuts node and copying counts straight away keeps the new link from
            // showing zero until the next filter pass.
            shortcuts_root_.is_visible = true;
            update_shortcuts_on_filter_reapply();
        }

        /// <summary>
        /// Called after each check box click. It cascades the check to the node's descendants,
        /// updates the total count, and arms the debounce.
        /// </summary>
        public void after_toggle_check(observable_folder_node node)
        {
            // Every click moves the deadline another second ahead, so rapid clicks keep postponing
            // the filter pass.
            refresh_checked_folders_at_ = DateTime.Now.AddMilliseconds(WAIT_BEFORE_REFRESH_FOLDERS_MS);
            if (node.is_checked)
                node.check_descendants();
            else
                node.uncheck_descendants();
            // The displayed count updates at once, even though the filter itself waits for the
            // debounce.
            pictures_count = folders_root_.checked_pictures_count();

            needs_checked_folders_ = true;
        }

        /// <summary>
        /// The order matters: positioner_ is assigned before select_multiple_folders, whose change
        /// handler uses it; then the filter is applied to all folders and the sync callback is
        /// hooked.
        /// </summary>
        public void set_positioner(picture_list_positioner positioner)
        {
            positioner_ = positioner;
            positioner_.PropertyChanged += positioner_property_changed;
            positioner_.set_root(folders_root_);
            positioner_.set_searcher_estimator(searcher_.estimator);
            select_multiple_folders = sett.inst.select_multiple_folders;
            positioner.filter.reapply_to_all_folders();
            positioner.filter.PropertyChanged += Filter_on_property_changed;
            positioner.after_sync = after_sync;
            is_first_time = sett.inst.first_time;
        }

        /// <summary>
        /// Called by the positioner after a sync into local_dir. It feeds the copied files to the
        /// searcher, then updates the devices tree on the UI thread.
        /// </summary>
        private void after_sync(string unique_id, string local_dir)
        {
            List<string> copied_files = new List<string>();
            try
            {
                // Lists only files directly in local_dir, not in its subfolders.
                copied_files = new DirectoryInfo(local_dir).EnumerateFiles("*.*")
                                                    .Select(f => f.FullName).ToList();
            }catch (Exception e)
            {
                // On failure the list stays empty, and add_files_sync then returns without doing
                // anything.
                logger.Error("can't enumerate copied files " + e.Message);
            }
            add_files_sync(copied_files);

            // our  folder list will no longer have it
            dispatcher_.BeginInvoke(new Action(() =>
                                        {
                                            // Adds a My Devices node for the synced folder; a null
                                            // result leaves last_sync_node unchanged.
                                            observable_folder_node node =
                                                new custom_folder_builder().add_my_device_node(external_devices_root_,
                                                    local_dir);
                                            if (node != null)
                                                last_sync_node = node;
                                            update_our_observable_tree();
                                            positioner_.filter.force_reapply();
                                        }), DispatcherPriority.Normal);
        }

        private void Filter_on_property_changed(object sender, PropertyChangedEventArgs e)
        {
        }

        private void after_filter_reapply()
        {
            update_shortcuts_on_filter_reapply();
        }

        /// <summary>
        /// For each shortcut link, copies counts from the real folder node with the same path, then
        /// totals them on the shortcuts root.
        /// </summary>
        private void update_shortcuts_on_filter_reapply()
        {
            shortcuts_root_.safe_walk(n =>
            {
                if (!n.is_link) return;
                observable_folder_node folder = root_.find_by_folder_name(n.link_path);
                if (folder != null)
                {
                    logger.Debug("link " + folder.full_name + " = " + folder.filtered_count);
                    n.pictures_count = folder.pictures_count;
                    n.filtered_count = folder.filtered_count;
                }
                else
                {
                    // A shortcut whose folder is no longer in the tree is hidden and zeroed rather
                    // than removed.
                    n.is_visible = false;
                    n.pictures_count = n.filtered_count = 0;
                }
            });
            // The totals sum only direct children, which are the link nodes create_shortcut adds.
            shortcuts_root_.pictures_count = shortcuts_root_.children.Sum(c => c.pictures_count);
            shortcuts_root_.filtered_count = shortcuts_root_.children.Sum(c => c.filtered_count);
        }

        /// <summary>
        /// Mirrors positioner state into this view model.
        /// </summary>
        private void positioner_property_changed(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "doing_work_msg":                 
                    doing_work_msg = positioner_.doing_work_msg;
                    // An empty message means no work is running; any other text shows the busy
                    // state.
                    is_doing_work = doing_work_msg != "";
                    break;
                case "cache_updated":
                    // A cache rebuild makes the searcher ignore images with unusual aspect ratios.
                    searcher_.ignore_weird_ratios();
                    break;
                case "reapply_filter_and_sort_complete":
                    after_filter_reapply();
                    break;
            }
            
        }

        /// <summary>
        /// Starts the search right away when none is running; otherwise queues it for
        /// on_search_complete to start later.
        /// </summary>
        public void add_search_folder(string folder, search_info si)
        {
            bool search_now = false;
            lock (this)
            {
                    if (active_search_count_ == 0)
                    {
                        active_search_count_++;
                        search_now = true;
                    }
                    else
                    {
                        folders_to_search_.Add(new folder_to_search {path = folder, si = si});
                        logger.Debug("search - postpone " + folder);

                    }

                
            }
            if (search_now)
            {
                logger.Debug("search - async " + folder);
                // Invoke is synchronous, so is_searching is true on the UI thread before the
                // search starts; the search itself starts outside the lock.
                dispatcher_.Invoke(() => is_searching = true, DispatcherPriority.Normal);
                searcher_.search_async(folder, si);
            }
        }

        private class folder_to_search
        {
            public string path;
            public search_info si;
        }
        
        /// <summary>
        /// Empties the queue under the lock, then tells the searcher to clear; active_search_count_
        /// is left unchanged.
        /// </summary>
        public void stop_all_searches_and_clear()
        {
            lock (this)
            {
                folders_to_search_.Clear();
            }

            searcher_.clear();
        }

        /// <summary>
        /// Runs as the searcher's completion callback. It either starts the next queued folder or
        /// ends the chain, and tracks first-run progress.
        /// </summary>
        private void on_search_complete(string folder_name)
        {
            folder_to_search folder = null;
            bool first_time_search_complete = false;
            lock (this)
            {
                if (folders_to_search_.Count > 0)
                {
                    // Taking the next folder keeps the count at its current value, since the chain
                    // continues.
                    folder = folders_to_search_[0];
                    folders_to_search_.RemoveAt(0);
              
                }
                else
                {
                    active_search_count_--;
                }
             
                // First-run completion fires only when the list goes from non-empty to empty. With
                // A and B pending, A finishing leaves one, B finishing sets the flag, and later
                // searches see an empty list and do nothing.
                bool was_first_time_search_count_gt_zero = first_time_search_folders_.Count > 0;
                first_time_search_folders_.Remove(folder_name);
                if (sett.inst.first_time && first_time_search_folders_.Count == 0 && was_first_time_search_count_gt_zero)
                    first_time_search_complete = true;
            }

            // The next search starts outside the lock, so the searcher is never called while the
            // lock is held.
            if (folder != null)
                searcher_.search_async(folder.path, folder.si);

            if (active_search_count_ == 0)
            {
                logger.Debug("folders: seach complete");
                dispatcher_.BeginInvoke(new Action(() =>
                                        {
                                            // Marks the tree as changed on the UI thread once the
                                            // whole chain has finished.
                                            root.any_change = true;
                                        }), DispatcherPriority.Normal);
                
            }

            if (first_time_search_complete)
            {
                logger.Debug("folders: initial first dirs complete");
                dispatcher_.BeginInvoke(new Action(() =>
                                        {
                                            // Merges the first-run results and lets the positioner
                                            // set up its world map once.
                                            refresh_folders();
                                            positioner_.init_world_map_first_time();
                                        }), DispatcherPriority.Normal);
                
            }

          
        }

        public void add_files_sync(IReadOnlyList<string> files)
        {
            // Empty lists are ignored; other lists are added to the searcher's files_sync with +=.
            if (files.Count == 0) return;
            searcher_.files_sync += files;
        }

        /// <summary>
        /// Converts the current check or selection state when the mode changes, then forces a
        /// filter pass.
        /// </summary>
        private void on_updated_select_multiple_folders()
        {
            if (select_multiple_folders)
            {
                observable_folder_node sel = null;
                // If several nodes report selected, the last one the walk visits wins.
                root_.walk(n =>
                {
                    if (n.is_selected)
                        sel = n;
                },  observable_folder_node.walk_type.checked_only);

                // In multi-select mode, the selected folder becomes the only checked folder.
                root_.walk(n => {n.is_checked = false;}, observable_folder_node.walk_type.checked_only);
                if (sel != null)
                    sel.is_checked = true;
            }
            else
            {
                // Single-select mode picks the checked node with the fewest ascendants, i.e. the
                // one nearest the root; the strict < keeps the first one visited on a tie.
                int ascendant_count = int.MaxValue; 
                observable_folder_node closest_to_root = null;
                root_.walk(n =>
                {
                    if (n.is_checked && n.ascendant_count() < ascendant_count)
                    {
                        ascendant_count = n.ascendant_count();
                        closest_to_root = n;
                    }
                }, observable_folder_node.walk_type.checked_only);
                if (closest_to_root == null)
                    closest_to_root = folders_root_;
                positioner_.filter.filter_root = closest_to_root;
                closest_to_root.is_selected = true;
            }
            positioner_.filter.force_reapply();
        }

        public void toggle_ignore_folder(observable_folder_node folder)
        {
            folder.is_ignored = !folder.is_ignored;
            // Collapses a folder once it is ignored; un-ignoring does not expand it again.
            if (folder.is_ignored)
                folder.is_expanded = false;
            positioner_.filter.force_reapply();
        }


        /// <summary>
        /// Runs the first-run search sequence and calls on_complete once the searches settle; if
        /// first-run search is off, it calls on_complete straight away.
        /// </summary>
        public void first_time(Action on_complete)
        {
           if (!sett.inst.search_folders_first_time)
            {
                load_complete = true;
                needs_checked_folders_ = true;
                on_complete();
                return;
            }

            root.picture_counts_known = false;
           string sample_album_dir = picture_dirs.inst.local_sample_album_dir;
            if (sett.inst.search_sample_album_first_time)
                searcher_.search_single_folder(sample_album_dir);
            var first_time_folders = common_util.first_time_search_dirs;
            if (sett.inst.search_my_devices_first_time)
            add_search_folder(picture_dirs.inst.local_my_devices_dir, 
                new search_info() {force_type = node_force_type.force_all, force_levels = 0});
            // add these in this sequence, in case any new folder added gets for first time
            if (sett.inst.search_sample_album_first_time)
            {
                // assume some won't finish if parent folder gets re-searched, so just add to view to be refreshed later
                searcher_.picture_folders().update_observable_collection(folders_root_);
            }
            children = root_.children;
            // give it a bit of time to update things
            load_complete = true;
            needs_checked_folders_ = true;
            refresh_checked_folders();
            // After 1500 ms, queues each first-run folder with its level count (Item2), then waits
            // until no search is active before calling on_complete.
            common_util.postpone(() =>
            {
                foreach (var f in first_time_folders)
                {
                    add_search_folder(f.Item1, new search_info { force_levels = f.Item2 });
                }

                // Cache updates are allowed again, so the falling edge in refresh_folders can
                // rebuild the cache once these searches finish.
                can_update_cache_ = true;
                force_expand_folders_root_ = true;
                common_util.postpone_until(on_complete, WAIT_BEFORE_REFRESH_FOLDERS_MS, () => active_search_count <= 0);
         
                
            }, 1500);
        }

        /// <summary>
        /// Uses the filter's folders-only answer, but turns it into a file-based promotion if any
        /// checked node holds a picture folder with ignored pictures.
        /// </summary>
        private bool is_folders_only()
        {
            bool folders_only = positioner_.filter.is_folders_only();
            if (folders_only)
                folders_root_.walk(n =>
                {
                    if (n.is_checked)
                        foreach (var p in n.picture_folders)
                        {
                            if (p.Item2.contains_ignored_pictures)
                                folders_only = false;
                        }

                }, observable_folder_node.walk_type.checked_only);
            return folders_only;
        }

        /// <summary>
        /// Does nothing when the positioner has no pictures. Otherwise it prepares the promotion
        /// text and opens the naming step.
        /// </summary>
        public void start_promoting_to_album()
        {
            if (positioner_.pics.Count < 1) return;
            bool folders_only = is_folders_only();
                
                


            int folder_count = 0;
            if (folders_only)
                folders_root_.walk(n =>
                {
                    if (!n.children.Any(c => c.is_checked))
                        if (n.is_checked)
                            folder_count++;

                }, observable_folder_node.walk_type.checked_only);
            promote_text = "Promoting " + (folders_only ? $"{folder_count} Folders" : $"{positioner_.filter.filtered_ctrl_items.Count} Files")
                + " To Album";
            promote_album_name = "";
            is_promoting_to_album = true;
            // Takes keyboard focus away from the positioner while the album name is entered; end
            // and cancel ask for it back.
            positioner_.needs_keyboard_focus = false;
            positioner_.has_keyboard_focus = false;
        }

        /// <summary>
        /// Builds the album either from checked picture folder paths or from the filtered file
        /// list, using the same test that chose the promotion text.
        /// </summary>
        public void end_promoting_to_album()
        {
            album a;
            if (is_folders_only())
            {
                var folders = new List<string>();
                // Adds the path (Item1) of each picture folder of each checked node, so a checked
                // parent and its checked child both add their own folders.
                folders_root_.walk(n =>
                {
                    if (n.is_checked)
                        foreach (var p in n.picture_folders)
                        {
                            folders.Add(p.Item1);
                        }

                }, observable_folder_node.walk_type.checked_only);
                a = album.from_folders(promote_album_name, folders);
            }
            else
            {
                var files = positioner_.filter.filtered_ctrl_items.Select(p => p.extra.full_name);
                a = album.from_files(promote_album_name, files);
            }
            
            albums_list.inst.add(a);
            // Counting after the add means a list of exactly one album is the user's first album.
            bool first_time = albums_list.inst.albums.Count == 1;
            success.inst.notify_msg = first_time
                ? "Congrats! You've made your First Album!"
                : "We've added " + promote_album_name + " to your Album List!";
            is_promoting_to_album = false;
            positioner_.needs_keyboard_focus = true;
        }

        public void cancel_promoting_to_album()
        {
            // Clears the name so the next promotion starts empty.
            promote_album_name = "";
            is_promoting_to_album = false;
            positioner_.needs_keyboard_focus = true;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void on_property_changed([CallerMemberName]string property_name = null)
        {
            // The CallerMemberName default means each setter raises the event with its own
            // property name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
        }


        public void on_drop_file(string file_or_folder)
        {
            string folder = file_or_folder;
            // A dropped file is replaced by its folder; a dropped folder is searched as is.
            if (File.Exists(file_or_folder))
            {
                folder = new FileInfo(file_or_folder).DirectoryName;
            }
            // Queued with add_if_no_add_subfolder, through the same one-at-a-time search queue.
            add_search_folder(folder, new search_info() { add = add_search_type.add_if_no_add_subfolder});
        }

        /// <summary>
        /// Restores the folder tree from saved JSON. It shows the cached tree first, then finishes
        /// when the searcher has rebuilt its state from it. An empty string skips all of this,
        /// including on_load_complete.
        /// </summary>
        public void load_folder_nodes(string folder_tree_json, Action on_load_complete, System.Windows.Threading.Dispatcher dispatcher)
        {
            try
            {
                if (folder_tree_json != "")
                {
                    observable_folder_node former_root = observable_folder_node.from_json(folder_tree_json);
                    // The searcher posts the completion step to the given dispatcher when it
                    // finishes building from the saved tree.
                    searcher_.from_observable_node_tree(former_root,
                                                        () =>
                                                        {
                                                            dispatcher.BeginInvoke(
                                                                new Action(() => { on_load_folder_nodes_complete(on_load_complete); }),
                                                                DispatcherPriority.Normal);
                                                        }, true);
                    // Shows the cached tree on the UI thread without waiting for the searcher's
                    // callback.
                    dispatcher.BeginInvoke(
                        new Action(() => { on_load_folder_nodes_from_cache_complete(former_root); }),
                        DispatcherPriority.Normal);
                }
            }
            catch (Exception e)
            {
                logger.Error("can't load folder nodes "  + e.Message);
                // On error the view is still marked loaded and the caller is notified
                // synchronously, so startup is not left waiting.
                dispatcher.Invoke(() =>
                                  {
                                      load_complete = true;
                                      on_load_complete();
                                  }, DispatcherPriority.Normal);
            }
        }

        private void on_load_folder_nodes_from_cache_complete(observable_folder_node former_root)
        {
            // update from this before we store searches
            searcher_.picture_folders().update_observable_collection(folders_root_);
            // Refreshes bindings and counts after the merge and before per-node state is copied
            // over.
            children = root_.children;
            folders_root_.compute_pictures_count();
            // copy over visible app state properties for sub folders
            former_root.walk(n =>
            {
                // if path no longer exists in _cache folders, we wont update it, and so the app state
                // wont be included in the subtree - we don't  worry about the app state of missing files
                folders_root_.find_by_id(n.unique_id)?.copy_properties_from(n);
            });

            // Marking the view loaded lets refresh_folders run; the checked-folder filter is
            // applied right away, without waiting for the debounce.
            load_complete = true;
            needs_checked_folders_ = true;
            refresh_checked_folders();
            
        }

        /// <summary>
        /// Reapplies the checked filter, tells the positioner the folders are loaded, and then
        /// calls the caller's callback.
        /// </summary>
        private void on_load_folder_nodes_complete(Action on_load_complete)
        {
            needs_checked_folders_ = true;
            refresh_checked_folders();
            positioner_.on_load_picture_folders_complete();
            on_load_complete();
        }

        public void on_sel_changed()
        {
            // Guarded, since the selection can change before a positioner is set.
            if (positioner_ != null)
                positioner_.needs_keyboard_focus = true;
        }


        /// <summary>
        /// After a clear, merges the searcher's tree, runs the refresh step, then forces the filter
        /// to be applied again.
        /// </summary>
        public void on_clear_complete()
        {
            update_our_observable_tree();
            refresh_folders();
            positioner_.filter.force_reapply();
            positioner_.reapply_filter();
        }

        /// <summary>
        /// One logger shared by all instances, named after this class.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
