/*
 * Keeps the filtered, sorted list of pictures for a thumbnail grid with one enlarged main picture,
 * lays them out, and turns keys and clicks into selection and scrolling. A filter pass runs on a
 * thread-pool task (reapply_filter, reapply_filter_task, reapply_sort) and then returns to the UI
 * dispatcher in on_after_reapply_filter_and_sort, which restores the selection and calls update.
 * In grid mode, update hands the layout to compute_picture_positions through
 * update_size_and_location. That method writes rectangles onto the pictures, marks them visible
 * and fills a fixed pool of observable items that the ItemsControl shows. sorted_pics_ is shared
 * between the background task and the UI thread and is swapped under lock(this); sel_idx_ and
 * first_pic_index_ are indexes into it. Key input goes through key_to_action_type,
 * is_action_allowed, then try_animate or on_action; the on_simulate_* methods compute the target
 * first index and selection without applying them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using common;
using common.album;
using common.filter;
using common.folders;
using common.geotags;
using common.picture;
using common.picture.process;
using common.picture_draw;
using common.picture_load;
using common.tags;
using common.ui.estimate;
using common.undo;
using common.util;
using common_ui.effects.image;
using common_ui.estimate;
using common_ui.maps;
using common_ui.preview;
using common_ui.share.facebook;
using common_ui.share.twitter;
using log4net;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Rect;
using global_sett = common.global_sett;

namespace brinorix.picture
{
  /// <summary>
  /// Exposes its state as notifying properties for WPF binding. Most setters return early on an
  /// unchanged value, so PropertyChanged fires only on a real change.
  /// </summary>
  public class picture_list_positioner : INotifyPropertyChanged
  {
    /// <summary>
    /// Caps the page size used by find_next_page_start and find_prev_page_start: with 80 fully
    /// visible pictures a page still counts as 50.
    /// </summary>
    private const int AVG_PICS_PER_PAGE = 50;
    /// <summary>
    /// Size of the placeholder pool built by init_observable_pics. put_pic_into_observable_pics
    /// reuses the slots of invisible items and appends only when no slot is free.
    /// </summary>
    private const int MAX_OBSERVABLE_PICS = 350;
    /// <summary>
    /// sort_effects_pics leaves the order alone when more than 250 original-to-copy pairs are
    /// recorded.
    /// </summary>
    private const int MAX_SORT_EFFECT_COPIES = 250;
    /// <summary>
    /// check_for_deleted_pics confirms up to this many existing files backwards from
    /// first_pic_index, and up to CHECK_DELETED_AFTER forwards. Missing files do not count toward
    /// these limits.
    /// </summary>
    private const int CHECK_DELETED_BEFORE = 20;
    private const int CHECK_DELETED_AFTER = 150;
    private static ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Index into sorted_pics_ of the first thumbnail laid out. In single picture mode it is the
    /// index of the picture being shown.
    /// </summary>
    private int first_pic_index_;
    private double width_;
    private double height_;
    private readonly applied_filter filter_;
    private bool single_pic_mode_;
    /// <summary>
    /// File names given to watch_for_cut. watch_for_cut_files tests whether the first one still
    /// exists.
    /// </summary>
    private List<string> watch_for_cut_;
    private bool is_zooming_;
    private bool selection_changed_;
    private bool needs_keyboard_focus_;
    private show_type show_type_;
    private album showing_album_;
    /// <summary>
    /// Becomes true once the saved last-selected name has been applied, or was found empty.
    /// select_on_reapply_filter_complete resets it, and preserve_selection.Dispose checks it before
    /// falling back to the top of the list.
    /// </summary>
    private bool applied_last_selected_picture_;
    private observable_folder_node root_;
    /// <summary>
    /// Passed to processes_dispatcher_ at construction. reapply_sort hands it the root, the newly
    /// sorted list and the current selection after every sort.
    /// </summary>
    private readonly all_pictures_to_process all_pictures_to_process_ = new all_pictures_to_process();
    /// <summary>
    /// One-shot flag set by the arrow simulations. The next update_size_and_location uses the
    /// no-shuffle layout once and then clears the flag.
    /// </summary>
    private bool show_current_page_no_shuffle_;
    private readonly world_map_window world_map_ = new world_map_window();
    private readonly all_processes_dispatcher processes_dispatcher_;
    private Dispatcher dispatcher_;
    /// <summary>
    /// Re-entry counter: while it is above zero, update returns at once. update_size_and_location
    /// raises it around its own first_pic_index assignment, because that setter calls update.
    /// </summary>
    private int ignore_update_;
    /// <summary>
    /// Layout engine shared by the real layout and the simulations. The simulations set its
    /// first_pic_index to a trial value and put back first_pic_index afterwards.
    /// </summary>
    private compute_picture_positions pos_computer_ = new compute_picture_positions();
    /// <summary>
    /// Index of the single selection in sorted_pics_; -1 means none. It can point past the end
    /// after the list shrinks, and get_single_sel_idx covers that case.
    /// </summary>
    private int sel_idx_ = -1;
    private ItemsControl items_ctrl_;
    private bool is_animating_;
    private bool scrolling_via_bar_;
    private bool first_time_;
    /// <summary>
    /// on_action records every action here with add_now. update_wait_ask_realsize reads the recent
    /// count and the last time from it to set when the main picture may ask for its real size.
    /// </summary>
    private monitor_adds_in_timeframe monitor_keys_ = new monitor_adds_in_timeframe(400, 25);
    /// <summary>
    /// Maps an original's full name to the full name of its effect copy, as set by
    /// after_apply_effects. sort_effects_pics uses it to place each copy directly after its
    /// original.
    /// </summary>
    private Dictionary<string, string> effect_copies_ = new Dictionary<string, string>();
    private picture_extra_info_view_model extra_model_;
    /// <summary>
    /// Created on the calling thread when reapply_filter starts. on_after_reapply_filter_and_sort
    /// disposes it to restore the selection in the new list.
    /// </summary>
    private preserve_selection sel_before_filter_reapply_;
    private int pics_per_page_ = 1;
    private bool reapply_filter_in_progress_;
    private Point mouse_pos_ = new Point(0, 0);
    /// <summary>
    /// on_slideshow_ms appends the speed tip to its message only for the first 10 calls.
    /// </summary>
    private const int SHOW_SLIDE_TIP = 10;
    private int slideshow_message_count_;
    private bool is_working_;
    /// <summary>
    /// The pictures that pass the filter, in display order. Filter passes and deletion checks
    /// replace the whole list under lock(this). reorder_pics_after_shuffle writes into it in place.
    /// Readers take the current reference through pics.
    /// </summary>
    private List<picture_ctrl_item> sorted_pics_ = new List<picture_ctrl_item>();
    /// <summary>
    /// Write-only notification triggers: assigning any value, here always just_notify.complete,
    /// raises PropertyChanged with the property's name and stores nothing.
    /// </summary>
    public just_notify reapply_filter_and_sort_complete { set { on_property_changed(nameof(reapply_filter_and_sort_complete)); } }
    public just_notify selection { set { on_property_changed(nameof(selection)); } }
    public just_notify single_selection { set { on_property_changed(nameof(single_selection)); } }
    public just_notify cache_updated { set { on_property_changed(nameof(cache_updated)); } }
    public just_notify search_complete { set { on_property_changed(nameof(search_complete)); } }
    public just_notify view_in_photawe { set { on_property_changed(nameof(view_in_photawe)); } }
    /// <summary>
    /// Pairs an original picture with its effect copy while sort_effects_pics scans the list. A
    /// pair missing either side is dropped before anything moves.
    /// </summary>
    private class found_effect_and_copy
    {
      public picture_ctrl_item original;
      public picture_ctrl_item copy;
    }

    /// <summary>
    /// Must be built on the UI thread: it captures Dispatcher.CurrentDispatcher and gives the same
    /// dispatcher to picture_loader and applied_filter, and later background work marshals back
    /// through it.
    /// </summary>
    public picture_list_positioner(ItemsControl items_ctrl)
    {
      first_time_ = global_sett.sett.inst.first_time;
      items_ctrl_ = items_ctrl;
      dispatcher_ = Dispatcher.CurrentDispatcher;
      picture_loader.inst.dispatcher = dispatcher_;
      filter_ = new applied_filter(dispatcher_);
      processes_dispatcher_ = new all_processes_dispatcher(all_pictures_to_process_);
      filter_.PropertyChanged += filter_property_changed;
      // Selection changes are batched. The flag set by the filter events is checked every 250 ms,
      // and notification plus a title update happen at most once per tick.
      common_util.new_timer(250, () =>
      {
        if (selection_changed_)
        {
          selection_changed_ = false;
          selection = just_notify.complete;
          update_title();
        }
      }, items_ctrl, "update_title").Start();
      // Subscribes to setting changes and to status messages for the positioner's lifetime.
      global_sett.sett.inst.PropertyChanged += sett_property_changed;
      success.inst.PropertyChanged += success_notify_on_property_changed;
      // Builds the observable pool before anything can be laid out, so main_pic_ already sits in
      // slot 0.
      init_observable_pics();
      world_map_.view_in_photawe = view_on_photawe;
      update_extra_rect_visibility();
    }

    /// <summary>
    /// notify_msg is shown once and then cleared. Clearing it raises another change, which the
    /// empty-string test ignores, and a repeat of the same text raises a change again. error_msg is
    /// shown but left in place.
    /// </summary>
    private void success_notify_on_property_changed(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case nameof(success.inst.notify_msg):
          if (success.inst.notify_msg != "")
          {
            set_main_pic_status(success.inst.notify_msg);
            success.inst.notify_msg = "";
          }
          break;
        case nameof(success.inst.error_msg):
          if (success.inst.error_msg != "")
          {
            set_main_pic_status(success.inst.error_msg);
          }
          break;
      }
    }

    /// <summary>
    /// Zoom settings only move the zoom rectangle. Grid settings push new sizes to the loader and
    /// lay everything out again. A left-pane change may show the zoom tip. The first complete save
    /// ends the forced snackbar started in on_load_complete.
    /// </summary>
    private void sett_property_changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case nameof(global_sett.sett.zoom_size_of_pic):
        case nameof(global_sett.sett.zoom_factor_type):
          update_zoom_rect();
          break;
        case nameof(global_sett.sett.pics_per_row):
        case nameof(global_sett.sett.main_pic_size):
        case nameof(global_sett.sett.extra_main_pic_size):
        case nameof(global_sett.sett.show_groupings):
          update_picture_loader();
          update();
          update_extra_rect_visibility();
          break;
        case nameof(global_sett.sett.left_pane):
          show_is_zooming_tooltip();
          break;
        case nameof(global_sett.sett.saved_all_pics_at_least_once):
          main_pic_.force_snackbar_forever = false;
          break;
      }
    }
    /// <summary>
    /// The extra-info rectangle shows only in grid mode and only when extra_main_pic_size is
    /// positive.
    /// </summary>
    private void update_extra_rect_visibility()
    {
      extra_rect_visibility = !single_pic_mode && extra_main_pic_size > 0;
    }

    /// <summary>
    /// Fills the collection once, with main_pic_ at index 0 followed by 350 blank items. Later
    /// layouts replace slots in this same collection rather than assigning a new one.
    /// </summary>
    private void init_observable_pics()
    {
      ObservableCollection<picture_ctrl_item> p = new ObservableCollection<picture_ctrl_item>(
        Enumerable.Range(0, MAX_OBSERVABLE_PICS).Select(i => new picture_ctrl_item()));
      p.Insert(0, main_pic_);
      observable_pics = p;
    }

    /// <summary>
    /// Only sets a flag. The 250 ms timer in the constructor turns any number of selection changes
    /// within one tick into a single notification and title update.
    /// </summary>
    private void filter_property_changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case nameof(picture_ctrl_item.is_selected):
        case nameof(picture_ctrl_item.is_multi_selected):
          selection_changed_ = true;
          break;
      }
    }

    private ObservableCollection<picture_ctrl_item> observable_pics_ =
      new ObservableCollection<picture_ctrl_item>();

    public ObservableCollection<picture_ctrl_item> observable_pics
    {
      get { return observable_pics_; }
      private set { observable_pics_ = value; on_property_changed(); }
    }

    private int max_pic_index_ = 1;

    /// <summary>
    /// The lock covers only reading the field. A caller keeps the list that was current at that
    /// moment, even if a later swap replaces sorted_pics_.
    /// </summary>
    public IReadOnlyList<picture_ctrl_item> pics
    {
      get { lock (this) { return sorted_pics_; } }
    }

    public int max_pic_index
    {
      get { return max_pic_index_; }
      set { if (max_pic_index_ == value) return; max_pic_index_ = value; on_property_changed(); }
    }

    private picture_ctrl_item main_pic_ = new picture_ctrl_item() { is_main_pic = true, show_favorite = false, show_pin = false };
    public picture_ctrl_item main_picture => main_pic_;

    public int pics_per_page
    {
      get { return pics_per_page_; }
      set { if (value == pics_per_page_) return; pics_per_page_ = value; on_property_changed(); }
    }

    /// <summary>
    /// With pics_per_row 6 and main_pic_size 2 this gives 6 - 2 = 4.
    /// </summary>
    public int pics_per_first_row => pics_per_row - main_pic_size;

    /// <summary>
    /// Clamps to 0 through Count-1; on an empty list Math.Min gives -1 and Math.Max turns it into
    /// 0. The early return compares the raw value, not the clamped one. For example, setting 500
    /// twice on 100 pictures stores 99 both times and lays out both times.
    /// </summary>
    public int first_pic_index
    {
      get { return first_pic_index_; }
      set
      {
        if (first_pic_index_ == value)
          return;
        first_pic_index_ = Math.Max(0, Math.Min(value, pics.Count - 1));
        // Stops loading unoptimized small pictures, because the page is about to change.
        picture_loader.inst.stop_loading_unoptimized_small_pics();
        update();
        on_property_changed();
      }
    }

    private sort_type sort_ = new sort_type();
    public sort_type sort => sort_;

    private grouping grouping_ = new grouping();
    public grouping grouping => grouping_;

    public Rectangle extra_info_rect
    {
      get { return extra_info_rect_; }
      set { if (value.Equals(extra_info_rect_)) return; extra_info_rect_ = value; on_property_changed(); }
    }

    private Rectangle extra_info_rect_;

    public bool extra_rect_visibility
    {
      get { return extra_rect_visibility_; }
      set
      {
        if (value == extra_rect_visibility_) return;
        extra_rect_visibility_ = value;
        on_property_changed();
      }
    }

    private bool extra_rect_visibility_;

    public bool show_groupings => global_sett.sett.inst.show_groupings;
    public int extra_main_pic_size => global_sett.sett.inst.extra_main_pic_size;
    public int main_pic_size => global_sett.sett.inst.main_pic_size;
    public int pics_per_row => global_sett.sett.inst.pics_per_row;
    public applied_filter filter => filter_;

    /// <summary>
    /// Changing the mode first recomputes whether the extra rectangle shows, then repositions
    /// through on_full_screen_changed.
    /// </summary>
    public bool single_pic_mode
    {
      get { return single_pic_mode_; }
      set
      {
        if (single_pic_mode_ == value) return;
        single_pic_mode_ = value;
        update_extra_rect_visibility();
        on_full_screen_changed();
        on_property_changed();
        logger.Debug("single_pic_mode= " + value);
      }
    }

    private bool is_full_screen_;
    /// <summary>
    /// Full screen always implies single picture mode. The flag is also copied to
    /// picture_ctrl_item's static is_full_screen, and entering full screen is recorded as a used
    /// feature.
    /// </summary>
    public bool is_full_screen
    {
      get { return is_full_screen_; }
      set
      {
        if (value == is_full_screen_) return;
        is_full_screen_ = value;
        single_pic_mode = is_full_screen_;
        on_property_changed();
        picture_ctrl_item.is_full_screen = value;
        logger.Debug("is_full_screen= " + value);
        if (is_full_screen)
          global_sett.sett.inst.features.add(global_sett.feature_type.visited_full_screen);
      }
    }

    private bool is_rating_visible_ = true;

    /// <summary>
    /// Pushes the flag into every filtered item and then lays out again. update_size_and_location
    /// also copies it onto each picture in pics.
    /// </summary>
    public bool is_rating_visible
    {
      get { return is_rating_visible_; }
      set
      {
        if (is_rating_visible_ == value) return;
        is_rating_visible_ = value;
        foreach (var p in filter_.filtered_ctrl_items)
        {
          p.is_rating_visible = is_rating_visible_;
        }
        update();
        on_property_changed();
      }
    }
    /// <summary>
    /// Private setter; it is set only to want_zoom &amp;&amp; !disable_zoom from the setters of
    /// those two properties. A change updates the loader and the effects generator, lays out again
    /// and may show the zoom tip.
    /// </summary>
    public bool is_zooming
    {
      get { return is_zooming_; }
      private set
      {
        if (is_zooming_ == value) return;
        is_zooming_ = value;
        optimize_pics_for_effects_generator.inst.is_zooming = value;
        update_picture_loader();
        update();
        on_property_changed();
        show_is_zooming_tooltip();
      }
    }

    private void show_is_zooming_tooltip()
    {
      if (is_zooming && global_sett.sett.inst.left_pane == global_sett.left_pane_type.effects)
      {
        set_main_pic_status("Right Click to see original Image");
      }
    }

    private bool want_zoom_;
    public bool want_zoom
    {
      get { return want_zoom_; }
      set
      {
        if (value == want_zoom_)
          return;
        want_zoom_ = value;
        on_property_changed();
        // Turning zoom on has an effect only while disable_zoom is false.
        is_zooming = want_zoom && !disable_zoom;
      }
    }

    private bool disable_zoom_;
    public bool disable_zoom
    {
      get { return disable_zoom_; }
      set { if (value == disable_zoom_) return; disable_zoom_ = value; on_property_changed(); is_zooming = want_zoom && !disable_zoom; }
    }

    private bool show_original_zoomed_;
    public bool show_original_zoomed
    {
      get { return show_original_zoomed_; }
      set
      {
        if (value == show_original_zoomed_)
          return;
        show_original_zoomed_ = value;
        on_property_changed();
        main_pic_.use_original = show_original_zoomed_;
        logger.Debug("show original zoomed = " + value);
      }
    }

    public double width => width_;
    public double height => height_;


    public bool needs_keyboard_focus
    {
      get { return needs_keyboard_focus_; }
      set { if (needs_keyboard_focus_ == value) return; needs_keyboard_focus_ = value; on_property_changed(); }
    }

    private bool has_keyboard_focus_ = true;
    public bool has_keyboard_focus
    {
      get { return has_keyboard_focus_; }
      set { if (has_keyboard_focus_ == value) return; has_keyboard_focus_ = value; on_property_changed(); }
    }


    private bool auto_album_worthy_ = true;
    public bool auto_album_worthy
    {
      get { return auto_album_worthy_; }
      set { if (auto_album_worthy_ == value) return; auto_album_worthy_ = value; on_property_changed(); }
    }
    private string title_ = "";
    public string title { get { return title_; }
      set
      {
        if (title_ == value) return;
        title_ = value;
        on_property_changed();
      }
    }


    /// <summary>
    /// Saved filters of the folder view and of each album, keyed by album name. save_former_filter
    /// writes them and show_album or show_current_folder_view reads them back.
    /// </summary>
    private readonly filter folders_filter_ = new filter();
    private readonly Dictionary<string, filter> album_filters_ = new Dictionary<string, filter>();

    private bool is_active_ = true;
    public bool is_active
    {
      get { return is_active_; }
      set
      {
        if (is_active_ == value) return;
        is_active_ = value;
        on_property_changed();
        picture_dirs.inst.is_active = is_active_;
      }
    }

    public bool is_working
    {
      get { return is_working_; }
      set
      {
        if (value == is_working_) return;
        is_working_ = value;
        on_property_changed();
      }
    }

    private string doing_work_msg_ = "";
    public string doing_work_msg { get { return doing_work_msg_; }
      private set
      {
        if (doing_work_msg_ == value) return;
        doing_work_msg_ = value;
        on_property_changed();
      } }

    private Rectangle zooming_show_rect_ = Rectangle.Empty;

    public Rectangle zooming_show_rect
    {
      get { return zooming_show_rect_; }
      set
      {
        if (zooming_show_rect_ == value) return;
        zooming_show_rect_ = value;
        on_property_changed();
      }
    }
    /// <summary>
    /// Every change of the mouse position recomputes the zoom rectangle, because in zoom_over_mouse
    /// mode it follows the pointer.
    /// </summary>
    public Point mouse_pos
    {
      get { return mouse_pos_; }
      set
      {
        if (value.Equals(mouse_pos_)) return;
        mouse_pos_ = value;
        on_property_changed();
        update_zoom_rect();
      }
    }
    /// <summary>
    /// Two lists count as equal when both are null, or when they have the same count and the same
    /// zero_based_index on their first item. So a list with the same count and start but different
    /// later items raises no change.
    /// </summary>
    public IReadOnlyList<picture_ctrl_item> visible_pics
    {
      get { return visible_pics_; }
      set
      {
        if (value == null && visible_pics_ == null || (value != null && visible_pics_ != null && value.Count == visible_pics_.Count && ((value.Count > 0) ? (value[0].zero_based_index == visible_pics[0].zero_based_index) : true)))
          return;
        visible_pics_ = value;
        on_property_changed();
      }
    }
    private IReadOnlyList<picture_ctrl_item> visible_pics_;

    public Action<string, string> after_sync { set => processes_dispatcher_.after_sync = value; }
    public bool is_animating => is_animating_;
    public bool scrolling_via_bar => scrolling_via_bar_;
    /// <summary>
    /// Read by on_reload to skip preloading while a filter pass is running on the background task.
    /// </summary>
    private bool applying_filter_in_progress { get { lock (this) return reapply_filter_in_progress_; } }

    /// <summary>
    /// Shows the estimate window's long message, or nothing while the estimate is paused.
    /// </summary>
    private void update_doing_work()
    {
      estimate_view_model estimate_model = estimate_window
        .inst.DataContext as estimate_view_model;
      doing_work_msg = estimate_model.is_paused ? "" : estimate_model.estimate_msg_long;
    }

    /// <summary>
    /// Runs on the filter task. It sorts a copy taken under the lock, so the lock is not held while
    /// grouping. Pictures deleted outside are dropped, grouping and sort apply only to a non-empty
    /// list, effect copies move next to their originals, and one_based_index is renumbered from 1.
    /// The new list is published last.
    /// </summary>
    private void reapply_sort()
    {
      List<picture_ctrl_item> sorted_pics;
      lock (this)
        sorted_pics = sorted_pics_
          .Where(p => !p.is_deleted_outside_photawe)
          .ToList();
      if (sorted_pics.Count > 0)
        grouping_.apply(sorted_pics, sort);

      sort_effects_pics(sorted_pics);

      for (int i = 0; i < sorted_pics.Count; i++)
      {
        sorted_pics[i].one_based_index = i + 1;
      }
      // get_single_sel_idx still reads the list published before this sort, so the index passed is
      // relative to that list.
      all_pictures_to_process_.reapply(root_, sorted_pics, get_single_sel_idx());
      lock (this)
        sorted_pics_ = sorted_pics;
    }

    /// <summary>
    /// Example: with effect_copies_ {a to a2} and the list [a2, b, a], the scan gives found[a] =
    /// {original a, copy a2}. Removing a2 gives [b, a], and inserting after a gives [b, a, a2]. The
    /// i++ after each insert steps over the inserted copy.
    /// </summary>
    private void sort_effects_pics(List<picture_ctrl_item> sorted_pics)
    {
      if(effect_copies_.Count < 1 || effect_copies_.Count > MAX_SORT_EFFECT_COPIES)
        return;
      // The inverse map. ToDictionary throws if two originals map to the same copy name.
      var copy_to_original = effect_copies_.ToDictionary(k => k.Value, k => k.Key);
      var found = new Dictionary<string, found_effect_and_copy>();
      for (int i = 0; i < sorted_pics.Count; i++)
      {
        var p = sorted_pics[i];
        if(effect_copies_.ContainsKey(p.extra.full_name))
        {
          if (!found.ContainsKey(p.extra.full_name))
          {
            found.Add(p.extra.full_name, new found_effect_and_copy());
          }
          found[p.extra.full_name].original = p;
        }
        else if (copy_to_original.ContainsKey(p.extra.full_name))
        {
          var original_full_name = copy_to_original[p.extra.full_name];
          if (!found.ContainsKey(original_full_name))
          {
            found.Add(original_full_name, new found_effect_and_copy());
          }
          found[original_full_name].copy = p;
        }
      }

      // Only pairs whose original and copy are both in the list are moved.
      found = found.Where(e => e.Value.original != null && e.Value.copy != null).ToDictionary(e => e.Key, e => e.Value);
      if(found.Count < 1)
        return;

      // Removes the copies first. i-- re-checks the item that slides into the freed index.
      var copies_to_remove = new HashSet<string>(found.Select(e => e.Value.copy.extra.full_name));
      for (int i = 0; i < sorted_pics.Count; i++)
      {
        var p = sorted_pics[i];
        if(copies_to_remove.Contains(p.extra.full_name))
        {
          sorted_pics.RemoveAt(i);
          i--;
        }
      }

      for (int i = 0; i < sorted_pics.Count; i++)
      {
        var p = sorted_pics[i];
        if (found.ContainsKey(p.extra.full_name))
        {
          sorted_pics.Insert(i + 1, found[p.extra.full_name].copy);
          i++;
        }
      }
    }

    /// <summary>
    /// Must run before the first filter pass: on_after_reapply_filter_and_sort,
    /// watch_for_cut_files, update_file_cache and the world map dereference root_.
    /// </summary>
    public void set_root(observable_folder_node root)
    {
      root_ = root;
      filter.root = root;
      root_.PropertyChanged += Root_on_property_changed;
    }

    private void Root_on_property_changed(object sender, PropertyChangedEventArgs e)
    {
    }

    public void set_searcher_estimator(estimator search_estimator)
    {
      processes_dispatcher_.searcher_estimator = search_estimator;
    }

    /// <summary>
    /// A call made while a pass is running is dropped, not queued. The selection is captured on the
    /// calling thread before the filter work moves to the thread pool.
    /// </summary>
    public void reapply_filter()
    {
      lock (this)
        if (reapply_filter_in_progress_)
          return;
      sel_before_filter_reapply_ = new preserve_selection(this);

      Task.Run(() => { reapply_filter_task(); });
    }
    /// <summary>
    /// Carries the single selection across a filter pass by the identity of its extra_info rather
    /// than by index. Multi-selection is cleared when the object is created and is not restored.
    /// </summary>
    private class preserve_selection : IDisposable
    {
      private picture_list_positioner self_;
      private extra_info old_sel_;

      public preserve_selection(picture_list_positioner self)
      {
        self_ = self;
        IReadOnlyList<picture_ctrl_item> pics = self.pics;
        var old_sel_idx = self_.get_single_sel_idx();
        // Remembers the selected picture's extra, or null when nothing is selected.
        old_sel_ = old_sel_idx >= 0 ? self_.pics[old_sel_idx].extra : null;

        foreach (var p in self.get_multi_sel().Select(i => pics[i]).ToList())
          p.is_multi_selected = false;
      }

      /// <summary>
      /// If the remembered picture is in the new list, scrolls to it and selects it. Otherwise,
      /// when the saved last selection has already been applied, goes to the top and selects 0, or
      /// -1 on an empty list. The main picture is refreshed in every case.
      /// </summary>
      public void Dispose()
      {
        IReadOnlyList<picture_ctrl_item> pics = self_.pics;
        var p = old_sel_ != null ? pics.FirstOrDefault(i => i.extra == old_sel_) : null;
        if (p != null)
        {
          var idx = ireadonlylist_util.IndexOf(pics, p);
          self_.first_pic_index = idx;
          self_.set_single_sel_idx(idx);
        }
        else if (self_.applied_last_selected_picture_)
        {
          self_.first_pic_index = 0;
          self_.set_single_sel_idx(pics.Count > 0 ? 0 : -1);
        }
        self_.update_main_pic();
      }
    }

    /// <summary>
    /// The flag is tested and set in one locked block, so concurrent tasks run at most one pass,
    /// and finally clears it even when the pass throws. The loader queue is cleared first, because
    /// indexes are about to change.
    /// </summary>
    private void reapply_filter_task()
    {
      lock (this)
      {
        if (reapply_filter_in_progress_)
          return;
        reapply_filter_in_progress_ = true;
      }
      picture_loader.inst.clear();
      try
      {
        if (filter.raw_filter.needs_reapply)
        {
          // Invoke blocks this task until the UI thread has hidden the current pictures and set
          // is_working.
          dispatcher_.Invoke(() =>
          {
            foreach (picture_ctrl_item p in pics)
            {
              p.is_visible = false;
            }
            is_working = true;
          }, DispatcherPriority.Normal);
        }
        // Publishes the unsorted filtered list at once. reapply_sort then replaces it with the
        // sorted one.
        var filtered_pics = filter.filtered_ctrl_items.ToList();
        lock (this)
          sorted_pics_ = filtered_pics;
        // Stored only when positive, so a filter that matches nothing keeps the previous count.
        if (filter.all_item_count > 0)
          global_sett.sett.inst.pic_count = filter.all_item_count;

        reapply_sort();

        dispatcher_.Invoke(() =>
        {
          on_after_reapply_filter_and_sort();
        }, DispatcherPriority.Normal);
      }
      finally
      {
        lock (this)
          reapply_filter_in_progress_ = false;
      }
    }

    /// <summary>
    /// Runs on the UI thread after the sort. Highlights are cleared first because indexes changed.
    /// The selection is then restored and re-highlighted, the saved last selection is applied, and
    /// the view is laid out again.
    /// </summary>
    private void on_after_reapply_filter_and_sort()
    {
      root_.compute_pictures_count();
      foreach (picture_ctrl_item p in pics)
      {
        p.is_selected = false;
      }

      if (sel_before_filter_reapply_ != null)
      {
        sel_before_filter_reapply_.Dispose();
        sel_before_filter_reapply_ = null;
      }
      // the restore skips a selection whose index did not change: its highlight comes back here
      if (sel_idx_ >= 0 && sel_idx_ < pics.Count)
        pics[sel_idx_].is_selected = true;
      reapply_filter_and_sort_complete = just_notify.complete;

      is_working = false;

      // Applies the saved last selection once, on the first pass that has pictures.
      apply_last_selected_picture();
      update();
      update_main_pic();
      // update has just computed max_pic_index, so a first index past the new scroll limit is
      // pulled back and laid out again.
      if (first_pic_index > max_pic_index)
      {
        first_pic_index = max_pic_index;
        update();
      }
    }

    /// <summary>
    /// Single picture mode shows only main_pic_. Otherwise the wanted items are main_pic_ plus
    /// every visible picture, and nothing changes when they equal the collection item for item.
    /// </summary>
    private void update_observable_pics()
    {
      if (single_pic_mode)
      {
        update_observable_pics(new List<picture_ctrl_item> { main_pic_ });
        return;
      }
      var pics = this.pics;
      var visible_pics = new List<picture_ctrl_item>();
      visible_pics.Add(main_pic_);
      visible_pics.AddRange(pics.Where(p => p.is_visible));
      if (visible_pics.SequenceEqual(observable_pics))
      {
        logger.Debug("update observable pics - same pics");
        return;
      }
      update_observable_pics(visible_pics);
    }
    /// <summary>
    /// In single picture mode all sorted pictures are hidden first. Each wanted item is then placed
    /// in a slot, and any item still in the collection but not wanted is marked invisible, which
    /// frees its slot for the next call.
    /// </summary>
    private void update_observable_pics(List<picture_ctrl_item> visible_pics)
    {
      if (single_pic_mode)
      {
        foreach (picture_ctrl_item p in pics)
        {
          p.is_visible = false;
        }
      }

      foreach (var p in visible_pics)
      {
        put_pic_into_observable_pics(p);
      }
      foreach (var p in observable_pics_)
      {
        if (!visible_pics.Contains(p))
          p.is_visible = false;
      }
    }

    /// <summary>
    /// Pictures already in the collection keep their slot. update_size_and_location marks the
    /// laid-out pictures visible before calling here, so a free slot is never taken from a picture
    /// currently on screen.
    /// </summary>
    private void put_pic_into_observable_pics(picture_ctrl_item pic)
    {
      if (observable_pics_.Contains(pic))
        return;
      // The first invisible item is replaced; the ObservableCollection indexer raises a Replace
      // change. update_storyboards runs on the new occupant.
      var first_not_visible = observable_pics_.FirstOrDefault(p => !p.is_visible);
      if (first_not_visible != null)
      {
        int idx = observable_pics_.IndexOf(first_not_visible);
        observable_pics_[idx] = pic;
        observable_pics_[idx].update_storyboards();
      }
      else
      {
        observable_pics_.Add(pic);
      }
    }
    /// <summary>
    /// Saves the name as the last selection and re-arms apply_last_selected_picture for the next
    /// filter pass. Resetting sel_idx_ to -1 keeps set_single_sel_idx from skipping that index as
    /// unchanged.
    /// </summary>
    public void select_on_reapply_filter_complete(string pic_full_name)
    {
      global_sett.sett.inst.last_selected_picture_full_name = pic_full_name;
      applied_last_selected_picture_ = false;
      sel_idx_ = -1;
    }

    /// <summary>
    /// An empty saved name only marks the selection as applied. An empty list returns without
    /// marking it, so the next pass tries again. A saved picture that is not found selects index 0
    /// at the top.
    /// </summary>
    private void apply_last_selected_picture()
    {
      if (global_sett.sett.inst.last_selected_picture_full_name == "")
      {
        applied_last_selected_picture_ = true;
        return;
      }
      if (applied_last_selected_picture_)
        return;

      var pics = this.pics;
      if (pics.Count < 1)
      {
        return;
      }
      applied_last_selected_picture_ = true;

      var p = pics.FirstOrDefault(i => i.extra.full_name == global_sett.sett.inst.last_selected_picture_full_name);
      if (p != null)
      {
        var idx = ireadonlylist_util.IndexOf(pics, p);
        p.load_picture();
        first_pic_index = idx;
        set_single_sel_idx(idx);
      }
      else
      {
        first_pic_index = 0;
        set_single_sel_idx(0);
      }
    }

    /// <summary>
    /// Returns -1 for an empty list. When sel_idx_ is past the end it returns first_pic_index
    /// without changing sel_idx_: sel_idx_ 120 with 100 pictures and first index 40 gives 40.
    /// </summary>
    internal int get_single_sel_idx()
    {
      int count = pics.Count;
      if (count == 0)
        return -1;
      if (sel_idx_ >= count)
        return first_pic_index;
      return sel_idx_;
    }

    /// <summary>
    /// Does nothing for an unchanged index. Otherwise it moves the is_selected highlight and
    /// records the feature. For a non-negative index it also saves the name, refreshes the main
    /// picture, title and zoom rectangle, and expects an index below pics.Count. single_selection
    /// is raised on every change.
    /// </summary>
    internal void set_single_sel_idx(int idx)
    {
      if (idx == sel_idx_)
        return;
      global_sett.sett.inst.features.add(global_sett.feature_type.changed_individual_sel);
      var pics = this.pics;
      if (sel_idx_ >= 0 && sel_idx_ < pics.Count)
        pics[sel_idx_].is_selected = false;
      sel_idx_ = idx;
      if (sel_idx_ >= 0 && sel_idx_ < pics.Count)
        pics[sel_idx_].is_selected = true;
      // -1 clears the highlight but leaves the saved name and the main picture as they were.
      if (sel_idx_ >= 0)
      {
        global_sett.sett.inst.last_selected_picture_full_name = pics[idx].extra.full_name;
        logger.Info("selected picture: " + idx);
        update_main_pic();
        update_title();
        update_zoom_rect();
      }

      single_selection = just_notify.complete;
    }

    /// <summary>
    /// Without a selection, zoom is turned off through want_zoom. Otherwise a square of
    /// zoom_size_of_pic is placed either over the mouse or at the first of several fixed spots.
    /// </summary>
    private void update_zoom_rect()
    {
      if (get_single_sel_idx() < 0)
      {
        want_zoom = false;
        return;
      }
      var pics = this.pics;
      if (pics.Count < 1)
        return;
      if (global_sett.sett.inst.zoom_over_mouse)
      {
        // Centres the square on the mouse and stops it at the main picture's left and top. With
        // the mouse at (100, 80) and size 300, x is -50 and y is -70, and both are raised to the
        // main picture's edges.
        double x = mouse_pos.X - global_sett.sett.inst.zoom_size_of_pic / 2d;
        double y = mouse_pos.Y - global_sett.sett.inst.zoom_size_of_pic / 2d;
        if (x < main_pic_.rect.Left)
          x = main_pic_.rect.Left;
        if (y < main_pic_.rect.Top)
          y = main_pic_.rect.Top;
        zooming_show_rect = new Rectangle(x, y,
          global_sett.sett.inst.zoom_size_of_pic,
          global_sett.sett.inst.zoom_size_of_pic);
        return;
      }

      Rectangle right = new Rectangle
      {
        X = main_pic_.rect.Right,
        Y = main_pic_.rect.Top,
        Width = global_sett.sett.inst.zoom_size_of_pic,
        Height = global_sett.sett.inst.zoom_size_of_pic,
      };
      Rectangle top_right = new Rectangle
      {
        X = width - global_sett.sett.inst.zoom_size_of_pic,
        Y = main_pic_.rect.Top,
        Width = global_sett.sett.inst.zoom_size_of_pic,
        Height = global_sett.sett.inst.zoom_size_of_pic,
      };

      Rectangle bottom_right = new Rectangle
      {
        X = width - global_sett.sett.inst.zoom_size_of_pic,
        Y = height - global_sett.sett.inst.zoom_size_of_pic,
        Width = global_sett.sett.inst.zoom_size_of_pic,
        Height = global_sett.sett.inst.zoom_size_of_pic,
      };

      Rectangle left = new Rectangle
      {
        X = main_pic_.rect.Left,
        Y = main_pic_.rect.Top,
        Width = global_sett.sett.inst.zoom_size_of_pic,
        Height = global_sett.sett.inst.zoom_size_of_pic,
      };

      // In grid mode the square goes right of the main picture when it fits within width.
      // Otherwise it goes to the view's top-right corner unless the mouse is inside it, then to
      // the bottom-right corner under the same test, and finally over the main picture's top-left.
      if (!single_pic_mode && right.Right <= width) zooming_show_rect = right;
      else if (!top_right.Contains(mouse_pos)) zooming_show_rect = top_right;
      else if (!bottom_right.Contains(mouse_pos)) zooming_show_rect = bottom_right;
      else zooming_show_rect = left;
    }

    /// <summary>
    /// Sets the flag on every picture, so an empty list clears the whole multi-selection.
    /// </summary>
    private void set_multi_sel(List<int> multi_sel)
    {
      var pics = this.pics;
      for (int i = 0; i < pics.Count; i++)
      {
        pics[i].is_multi_selected = multi_sel.Contains(i);
      }
    }

    /// <summary>
    /// Returns indexes in ascending order. on_shift_click relies on this when it reads shift_sel[0]
    /// as the lowest one.
    /// </summary>
    internal List<int> get_multi_sel()
    {
      var pics = this.pics;
      var multi_sel = new List<int>();
      for (int i = 0; i < pics.Count; i++)
      {
        if (pics[i].is_multi_selected)
          multi_sel.Add(i);
      }
      return multi_sel;
    }

    /// <summary>
    /// The sign gives the direction and the size gives the period: -2500 gives "Slide Backward
    /// Every 2.5 secs. ", and 0 gives the paused text.
    /// </summary>
    public void on_slideshow_ms(int ms)
    {
      string msg = "Slide " + ((ms > 0) ? "Forward" : "Backward") + " Every " +
                          string.Format("{0:0.0}", Math.Abs(ms) / 1000d) + " secs. ";
      if (ms == 0)
      {
        msg = "Mouse in the Center: Sliding Paused. ";
      }

      var tip = "Move the mouse towards the left/right edges to increase Sliding Speed. Move towards the center to decrease Sliding Speed.";
      if (++slideshow_message_count_ <= SHOW_SLIDE_TIP)
        msg += tip;

      success.inst.notify_msg = msg;
    }
    /// <summary>
    /// Only in single picture mode: asks for the main, next and previous pictures in that order. At
    /// either end of the list the missing neighbour is passed as null.
    /// </summary>
    private void preload_realsize()
    {
      if (single_pic_mode)
      {
        List<picture_ctrl_item> pics_to_load = new List<picture_ctrl_item>{main_pic_};
        var cur = get_single_sel_idx();
        var prev = cur > 0 ? pics[cur - 1] : null;
        var next = cur < pics.Count - 1 ? pics[cur + 1] : null;
        pics_to_load.Add(next);
        pics_to_load.Add(prev);

        picture_ctrl_item.preload_in_order(pics_to_load);

      }
    }

    /// <summary>
    /// can_ask_realsize becomes the last recorded time plus the time frame, or DateTime.MinValue
    /// when fewer than 3 actions are recorded.
    /// </summary>
    private void update_wait_ask_realsize()
    {
      main_pic_.can_ask_realsize = monitor_keys_.last_time_in_timeframe()
          .AddMilliseconds(monitor_keys_.timeframe_ms);
      if (monitor_keys_.count_now() < 3)
        main_pic_.can_ask_realsize = DateTime.MinValue;
    }

    /// <summary>
    /// Pushes the current main picture size and mode flags to the shared loader and to the effects
    /// generator.
    /// </summary>
    private void update_picture_loader()
    {
      picture_loader.inst.main_size = main_pic_.rect.Size;
      picture_loader.inst.is_zooming = is_zooming;
      picture_loader.inst.main_pic_size = main_pic_size;
      picture_loader.inst.is_full_screen = is_full_screen;
      optimize_pics_for_effects_generator.inst.main_size = main_pic_.rect.Size;
    }

    /// <summary>
    /// The main picture takes the extra of the selected picture, or null when there is none, and
    /// then loads.
    /// </summary>
    private void update_main_pic()
    {
      update_picture_loader();
      update_wait_ask_realsize();
      var pics = this.pics;
      picture_ctrl_item sel = get_single_sel_idx() >= 0 && get_single_sel_idx() < pics.Count ? pics[get_single_sel_idx()] : null;
      main_pic_.scale_fant = false;
      main_pic_.extra = sel?.extra;
      preload_realsize();
      main_pic_.load_picture();
      update_tags(main_pic_);
      main_pic_.is_doing_slideshow = is_full_screen;
      // With index 4 selected out of 120 pictures this reads "5 / 120"; with an empty list it
      // reads "0 / 0".
      main_pic_.x_of_y = (get_single_sel_idx() + 1) + " / " + (pics.Count);
      // A ZIndex of 1000 puts the main picture's container above the thumbnails. No container
      // exists before the ItemsControl has generated one.
      var main_pic_container = items_ctrl_.ItemContainerGenerator.ContainerFromItem(main_pic_) as FrameworkElement;
      if (main_pic_container != null)
        Panel.SetZIndex(main_pic_container, 1000);
      if (!single_pic_mode)
      {
        var main_pic_r = new Rectangle(main_pic_.x, main_pic_.y, main_pic_.width, main_pic_.height);
        var extra_r = new Rectangle(extra_info_rect.Location, extra_info_rect.Size);
        // The adjusted rectangles are applied only when the layout engine reports a change.
        if (pos_computer_.adjust_main_and_extra_rects(sel, (int)height, ref main_pic_r, ref extra_r))
        {
          main_pic_.x = main_pic_r.X;
          main_pic_.y = main_pic_r.Y;
          main_pic_.width = main_pic_r.Width;
          main_pic_.height = main_pic_r.Height;
          optimize_pics_for_effects_generator.inst.main_size = main_pic_.rect.Size;
          extra_info_rect = extra_r;
        }
      }
    }

    /// <summary>
    /// Marks pictures whose file no longer exists, walking out from first_pic_index in both
    /// directions; first_pic_index itself is checked by both loops. The list must not be empty, and
    /// on_reload returns before calling when it is.
    /// </summary>
    private void check_for_deleted_pics(out bool found_new_deleted_files)
    {
      var checked_count = 0;
      found_new_deleted_files = false;
      var pics = this.pics;
      // Stops after 20 existing files are confirmed, or at index 0. Missing files do not count, so
      // the walk goes on past them.
      for (int i = first_pic_index; i >= 0 && checked_count < CHECK_DELETED_BEFORE; i--)
      {
        var p = pics[i];
        if (p.is_deleted_outside_photawe)
          continue;
        if (File.Exists(p.extra.full_name)) checked_count++;
        else
        {
          p.is_deleted_outside_photawe = true;
          found_new_deleted_files = true;
        }
      }

      checked_count = 0;
      for (int i = first_pic_index; i < pics.Count && checked_count < CHECK_DELETED_AFTER; i++)
      {
        var p = pics[i];
        if (p.is_deleted_outside_photawe)
          continue;
        if (File.Exists(p.extra.full_name)) checked_count++;
        else
        {
          p.is_deleted_outside_photawe = true;
          found_new_deleted_files = true;
        }
      }
    }

    /// <summary>
    /// When new deletions are found, it picks a new first picture, rebuilds the list without
    /// is_deleted pictures and keeps the view on that picture.
    /// </summary>
    private void check_for_deleted_pics()
    {
      bool found_new_deleted_files;
      check_for_deleted_pics(out found_new_deleted_files);
      if (found_new_deleted_files)
      {
        int i;
        // Moves forward past pictures flagged is_deleted. If none remain after first_pic_index, it
        // searches backward for a file that still exists.
        for (i = first_pic_index; i < pics.Count && pics[i].is_deleted; i++)
        {
        }
        if (i < pics.Count)
          first_pic_index = i;
        else
        {
          // If no file exists at or before first_pic_index, the list is emptied and the view
          // starts at 0.
          for (i = first_pic_index; i >= 0; i--)
          {
            if (File.Exists(pics[i].extra.full_name))
              break;
          }
          if (i >= 0)
          {
            first_pic_index = i;
          }
          else
          {
            lock (this)
              sorted_pics_ = new List<picture_ctrl_item>();
            first_pic_index = 0;
          }
        }
        if (pics.Count > 0)
        {
          int new_first_idx = 0;
          lock (this)
          {
            // The first picture is found again by reference in the rebuilt list. If it was
            // dropped, IndexOf returns -1 and the setter clamps it to 0, so the selection becomes
            // 0 too.
            var first_pic = sorted_pics_[first_pic_index];
            sorted_pics_ = sorted_pics_.Where(p => !p.is_deleted).ToList();
            new_first_idx = sorted_pics_.IndexOf(first_pic);
          }
          first_pic_index = new_first_idx;
          sel_idx_ = first_pic_index;
          var pics = this.pics;
          for (i = 0; i < pics.Count; i++)
          {
            pics[i].one_based_index = i + 1;
          }
        }

        update();
        update_main_pic();
      }
    }

    /// <summary>
    /// Does one round of upkeep per call: cut files, a pending filter pass, one step of background
    /// processing, a deletion check near the current page, loading the main picture, preloading
    /// neighbours unless a filter pass is running, and the work message.
    /// </summary>
    public void on_reload()
    {
      // Runs before the needs_reapply test, because a completed cut can request a reapply.
      watch_for_cut_files();
      if (filter.raw_filter.needs_reapply)
      {
        reapply_filter();
      }

      preview_pics_ctrl.is_still_caching = processes_dispatcher_.is_resizing();

      // Advances the background processes by one step on every call.
      processes_dispatcher_.next_step();

      var pics = this.pics;
      if (pics.Count < 1)
      {
        return;
      }

      check_for_deleted_pics();

      if (pics.Count < 1)
        return;

      main_pic_.load_picture();
      if (!applying_filter_in_progress)
      {
        preload_realsize();
        preload_close_pictures();
      }
      update_doing_work();
    }

    public IReadOnlyList<string> pictures_from_folder_and_subfolders(string folder_name)
    {
      return filter.get_filtered_items_for_folder(folder_name);
    }

    public bool is_updating_file_cache()
    {
      return processes_dispatcher_.is_updating_file_cache();
    }

    /// <summary>
    /// Counts the pictures of every folder reached by a file-system walk, on the calling thread.
    /// The map is then marked as not yet knowing locations, asynchronously on the dispatcher.
    /// </summary>
    private void init_world_map_first_time(Dispatcher dispatcher)
    {
      var file_count = 0;
      root_.walk(n =>
      {
        file_count += n.picture_folders.Sum(p => p.Item2.pictures.Count);
      }, observable_folder_node.walk_type.file_system);
      world_map_.pics_to_load_count = file_count;
      dispatcher.BeginInvoke(
        (Action)(() =>
        {
          world_map_.pics_locations_known = false;
        }), DispatcherPriority.Normal);
    }

    public void init_world_map_first_time()
    {
      init_world_map_first_time(dispatcher_);
    }

    /// <summary>
    /// The sync callback is set before the cache update starts. When the update finishes, its
    /// callback blocks until the UI thread has raised cache_updated and started a forced filter
    /// pass.
    /// </summary>
    public void update_file_cache()
    {
      logger.Debug("positioner: update file cache");
      // Called on every sync completion. It marks map locations and folder counts as known, and
      // raises search_complete.
      processes_dispatcher_.on_update_sync_complete = on_file_cache_update_sync_complete;
      processes_dispatcher_.update_cache(root_, () =>
      {
        dispatcher_.Invoke(() =>
        {
          cache_updated = just_notify.complete;
          filter.force_reapply();
          reapply_filter();
        }, DispatcherPriority.Normal);
      });
    }

    private void on_file_cache_update_sync_complete()
    {
      on_file_cache_update_sync_complete_first_time();

      dispatcher_.BeginInvoke((Action)(() =>
      {
        search_complete = just_notify.complete;
      }), DispatcherPriority.Normal);
    }

    /// <summary>
    /// Runs on every sync completion, but the full cache save happens only while
    /// saved_all_pics_at_least_once is false. The save runs on a background task and the flag is
    /// set on the UI thread. Setting the flag triggers sett_property_changed, which ends the forced
    /// snackbar.
    /// </summary>
    private void on_file_cache_update_sync_complete_first_time()
    {
      dispatcher_.BeginInvoke((Action)(() =>
      {
        world_map_.pics_locations_known = true;
        root_.root.picture_counts_known = true;
      }), DispatcherPriority.Normal);
      // Settings are saved after the flag is set, so the flag is saved with them.
      if(!global_sett.sett.inst.saved_all_pics_at_least_once)
      {
        Task.Run(() =>
        {
          logger.Info("saving picture cache FIRST TIME");
          picture_cache.picture_cache_collection.inst.save_sync();
          dispatcher_.Invoke(() =>
          {
            global_sett.sett.inst.saved_all_pics_at_least_once = true;
          }, DispatcherPriority.Normal);
          sett_util.save_settings();
          logger.Info("saving picture cache FIRST TIME - complete");
        });
      }
    }

    /// <summary>
    /// Preloads small pictures from the previous page start up to the page after next. Example:
    /// first 100 and 30 fully visible pictures give pages at 70, 130 and 160, so indexes 70 to 160
    /// (91 pictures) are asked for, and 100 to 129 form the current page.
    /// </summary>
    private void preload_close_pictures()
    {
      var pics = this.pics;
      if (pics.Count < 1)
        return;
      // Kept in range before it is used as an index.
      if (first_pic_index >= pics.Count)
        first_pic_index = 0;
      // A first picture without a laid-out size means no layout has run yet, so page sizes cannot
      // be measured.
      if (pics[first_pic_index].width < 1 || pics[first_pic_index].height < 1)
        return;
      int prev_page_idx = find_prev_page_start(first_pic_index); // >= 0
      int next_page_idx = find_next_page_start(first_pic_index); // < pics.Count
      int next_next_page_idx = find_next_page_start(next_page_idx); // < pics.Count
      var pics_to_load = Enumerable.Range(prev_page_idx, next_next_page_idx + 1 - prev_page_idx)
        .Select(i => pics[i]).ToList();
      picture_ctrl_item.preload_small_pics(pics_to_load);

      var page_pics = Enumerable.Range(first_pic_index, next_page_idx - first_pic_index)
        .Select(i => pics[i]).ToList();
      // Resizing pauses while any picture on the current page still lacks an image.
      picture_loader.inst.pause_resize = page_pics.Any(p => p.image_source == null);

      // Tags are filled and the current page is reported to the processes only after the first
      // complete save.
      if (global_sett.sett.inst.saved_all_pics_at_least_once)
      {
        update_tags(page_pics);
        processes_dispatcher_.current_page_pics(
          page_pics.Select(p => p.extra.full_name).ToList());
      }
    }

    /// <summary>
    /// Fills tags only for pictures that have none yet, then refreshes the main picture's tags
    /// every time.
    /// </summary>
    private void update_tags(IReadOnlyList<picture_ctrl_item> pics)
    {
      foreach (var p in pics)
      {
        if (p.auto_tags == null)
          update_tags(p);
      }
      update_tags(main_pic_);
    }
  
    /// <summary>
    /// Needs an extra and the store permission. Cached auto tags win; otherwise a "Computing" text
    /// shows when recognition may run now, and "N/A" when it may not. The user's own tags string is
    /// copied in every case that gets past the first check.
    /// </summary>
    private void update_tags(picture_ctrl_item p)
    {
      if (p.extra == null || !ms_store.can_run_find_auto_tags())
        return;
      if (used_tags.inst.get_auto_tags_for_single_file(p.extra.full_name) != null)
        p.auto_tags = used_tags.inst.get_auto_tags_for_single_file(p.extra.full_name);
      else if (global_sett.sett.inst.can_run_recognize_auto_tags_now())
        p.auto_tags_string = "Computing " + common_util.dots_suffix(5);
      else
        p.auto_tags_string = "N/A";
      p.myown_tags_string = p.extra?.sorted_tags_string;
    }

    public bool is_within_selection(picture_ctrl_item p)
    {
      if (p.is_multi_selected)
        return true;
      var pics = this.pics;
      return pics[get_single_sel_idx()] == p;
    }

    /// <summary>
    /// When the first watched file no longer exists, the whole list goes to filter_.after_cut, a
    /// reapply is forced and watching stops. Separately, the cut folder node is hidden once its
    /// directory is gone.
    /// </summary>
    private void watch_for_cut_files()
    {
      var watch = watch_for_cut_;
      if (watch == null || watch.Count < 1)
        return;
      if (!File.Exists(watch[0]))
      {
        filter_.after_cut(watch);
        filter_.force_reapply();
        watch_for_cut_ = null;
      }
      // This check runs on every call, whether or not a list is being watched.
      var cut_folder_full_name = root_.cut_folder?.full_name;
      if (cut_folder_full_name != null && root_.cut_folder.is_visible
          && !Directory.Exists(cut_folder_full_name))
      {
        root_.cut_folder.is_visible = false;
        filter.force_reapply();
      }
    }

    /// <summary>
    /// Copies the sequence to a list; null ends the watch.
    /// </summary>
    public void watch_for_cut(IEnumerable<string> watch)
    {
      lock (this)
        watch_for_cut_ = watch?.ToList();
    }

    /// <summary>
    /// Matches names without regard to case by lower-casing both sides. Names not in the current
    /// list are ignored. ToDictionary throws if two listed pictures differ only in case.
    /// </summary>
    public void hide_pics(IReadOnlyList<string> pic_names)
    {
      var to_hide = new List<picture_ctrl_item>();
      var pics_by_name = this.pics.ToDictionary(p => p.extra.full_name.ToLower(), p => p);
      foreach (var name in pic_names.Select(p => p.ToLower()))
      {
        if (pics_by_name.ContainsKey(name))
          to_hide.Add(pics_by_name[name]);
      }

      foreach (picture_ctrl_item p in to_hide)
      {
        p.is_hidden = true;
      }
      undo_action.inst.add_action(to_hide, undo_action.action_type.hide);
      success.inst.notify_msg = to_hide.Count + " Photos Have been Hidden. You can Undo this action.";
      filter.force_reapply();
    }

    /// <summary>
    /// Flags the pictures and records the undo on this thread, shows how many were deleted, and
    /// writes the deletion to picture_settings on a thread-pool task.
    /// </summary>
    public void delete_pics(IReadOnlyList<string> pic_names)
    {
      // Found among all the filter's pictures, not only those shown: Delete Folder passes a folder's
      // pictures whether it is checked or not.
      var to_delete = filter.items_of(pic_names);

      foreach (picture_ctrl_item p in to_delete)
      {
        p.is_deleted_from_photawe = true;
      }
      success.inst.notify_msg = to_delete.Count + " Photos Have been Deleted. You can Undo this action.";

      Task.Run(() =>
      {
        picture_settings.inst.delete_pics(to_delete.Select(p => p.extra.full_name).ToList());
      });
      undo_action.inst.add_action(to_delete, undo_action.action_type.delete);
      filter.force_reapply();
    }

    /// <summary>
    /// The clicked picture always becomes the single selection. The range logic runs only when
    /// something was selected before.
    /// </summary>
    private void on_shift_click(int click_idx)
    {
      var cur_sel_idx = get_single_sel_idx();
      set_single_sel_idx(click_idx);
      var shift_sel = get_multi_sel();
      if (cur_sel_idx >= 0)
      {
        var lo = cur_sel_idx;
        var hi = click_idx;
        if (lo > hi) common_util.swap(ref lo, ref hi);
        // If the whole range is already multi-selected, it shrinks to end at the click. Example:
        // {3..7} with 7 current, clicking 5 removes 6 and 7 and leaves {3,4,5}.
        if (Enumerable.Range(lo, hi + 1 - lo).All(i => shift_sel.Contains(i)))
        {
          for (int i = lo; i <= hi; i++)
          {
            if (i != click_idx)
              shift_sel.Remove(i);
          }
        }
        else
        {
          // Otherwise it grows from the lowest multi-selected index, or from the previous
          // selection when nothing is multi-selected. Example: {3,4,5} with 5 current, clicking 9
          // gives {3..9}.
          lo = shift_sel.Count > 0 ? shift_sel[0] : cur_sel_idx;
          hi = click_idx;
          if (lo > hi) common_util.swap(ref lo, ref hi);
          for (int i = lo; i <= hi; i++)
          {
            if (!shift_sel.Contains(i))
              shift_sel.Add(i);
          }
        }

        set_multi_sel(shift_sel);
      }
    }

    /// <summary>
    /// The first ctrl-click, with no multi-selection, seeds the set with the previous selection.
    /// With 2 selected, ctrl-clicking 5 gives {2,5}; ctrl-clicking 5 again gives {2}.
    /// </summary>
    private void on_ctrl_click(int click_idx)
    {
      var cur_sel_idx = get_single_sel_idx();
      set_single_sel_idx(click_idx);
      var ctrl_sel = get_multi_sel();
      if (ctrl_sel.Count == 0 && cur_sel_idx >= 0)
        ctrl_sel.Add(cur_sel_idx);
      if (ctrl_sel.Contains(click_idx))
        ctrl_sel.Remove(click_idx);
      else
        ctrl_sel.Add(click_idx);
      set_multi_sel(ctrl_sel);
    }

    public void on_click(picture_ctrl_item pic)
    {
      var is_ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
      var is_alt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
      var is_shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
      var is_windows = (Keyboard.Modifiers & ModifierKeys.Windows) == ModifierKeys.Windows;

      var only_shift = is_shift && !is_ctrl && !is_alt && !is_windows;
      var only_ctrl = is_ctrl && !is_shift && !is_alt && !is_windows;
      // Only three cases go on: no modifier, shift alone or ctrl alone. Clicks with Alt, the
      // Windows key or ctrl+shift together are ignored.
      if (!(!is_ctrl && !is_shift && !is_alt && !is_windows) && !only_shift && !only_ctrl)
        return;

      var click_idx = ireadonlylist_util.IndexOf(pics, pic);
      if (click_idx >= 0)
      {
        if (is_shift)
        {
          on_shift_click(click_idx);
          return;
        }

        if (is_ctrl)
        {
          on_ctrl_click(click_idx);
          return;
        }

        set_single_sel_idx(click_idx);
        set_multi_sel(new List<int>());
      }
    }

    /// <summary>
    /// Returns the first index and the selection that an action would lead to, without applying
    /// either. Shift and ctrl variants move like the plain keys.
    /// </summary>
    private Tuple<int, int> on_simulate_move_key(picture_action_type action)
    {
      // full screen lays out no thumbnails: nothing to simulate, on_action steps one picture
      if (single_pic_mode)
        return new Tuple<int, int>(first_pic_index_, get_single_sel_idx());
      // The one side effect: a selection scrolled out of view is moved to first_pic_index first,
      // so movement starts from the screen.
      if (get_single_sel_idx() >= 0 && get_single_sel_idx() < pics.Count && !pics[get_single_sel_idx()].is_visible)
      {
        set_single_sel_idx(first_pic_index);
      }

      switch (action)
      {
        case picture_action_type.scroll_down:
          return on_simulate_arrow_key(picture_action_type.scroll_down);
        case picture_action_type.move_down:
        case picture_action_type.shift_down:
        case picture_action_type.ctrl_down:
          return on_simulate_arrow_key(picture_action_type.move_down);
        case picture_action_type.scroll_up:
          return on_simulate_arrow_key(picture_action_type.scroll_up);
        case picture_action_type.move_up:
        case picture_action_type.shift_up:
        case picture_action_type.ctrl_up:
          return on_simulate_arrow_key(picture_action_type.move_up);
        case picture_action_type.move_left:
        case picture_action_type.shift_left:
        case picture_action_type.ctrl_left:
          return on_simulate_arrow_key(picture_action_type.move_left);
        case picture_action_type.move_right:
        case picture_action_type.shift_right:
        case picture_action_type.ctrl_right:
          return on_simulate_arrow_key(picture_action_type.move_right);
        case picture_action_type.move_pagedown:
        case picture_action_type.shift_pagedown:
        case picture_action_type.ctrl_pagedown:
          return on_simulate_page_key(picture_action_type.move_pagedown);
        case picture_action_type.move_pageup:
        case picture_action_type.shift_pageup:
        case picture_action_type.ctrl_pageup:
          return on_simulate_page_key(picture_action_type.move_pageup);
        case picture_action_type.move_home:
        case picture_action_type.shift_home:
        case picture_action_type.ctrl_home:
          return on_simulate_homeend_key(picture_action_type.move_home);
        case picture_action_type.move_end:
        case picture_action_type.shift_end:
        case picture_action_type.ctrl_end:
          return on_simulate_homeend_key(picture_action_type.move_end);
      }
      return new Tuple<int, int>(first_pic_index_, get_single_sel_idx());
    }

    /// <summary>
    /// Arrow moves are found by screen coordinates among the visible pictures. The new selection
    /// comes from one_based_index - 1 of the picture chosen.
    /// </summary>
    private Tuple<int, int> on_simulate_arrow_key(picture_action_type action)
    {
      var pics_org = this.pics;
      picture_ctrl_item sel = pics_org[get_single_sel_idx()];
      List<picture_ctrl_item> pics = pics_org.Where(p => p.is_visible).ToList();

      var first = first_pic_index;
      var sel_idx = get_single_sel_idx();

      switch (action)
      {
        case picture_action_type.move_down:
          {
            // The next row is the first visible picture, in list order, that ends within height
            // and lies below the selected one.
            var next_row =
              pics.Where(p => p.y + p.height <= height).FirstOrDefault(p => p.y > sel.y);
            if (next_row != null)
            {
              // Picks the picture in that row nearest in x. With the selection at x 220 and the
              // row at 0, 180 and 360, the distances 220, 40 and 140 pick 180.
              var closest_x = pics.Where(p => p.y == next_row.y).Min(p => Math.Abs(p.x - sel.x));
              var to_sel = pics.FirstOrDefault(p => p.y == next_row.y && Math.Abs(p.x - sel.x) == closest_x);
              if (to_sel.y + to_sel.height <= height)
                sel_idx = to_sel.one_based_index - 1;
            }

            // If no row below could be chosen and the last picture is off screen, it simulates
            // scrolling one row and selects the first picture of the last fully visible row.
            if (sel_idx == get_single_sel_idx() && !pics_org.Last().is_visible)
            {
              {
                var m = pos_computer_.simulate_arrow_down(main_pic_.rect, extra_info_rect,
                  pics.Select(p => p.y).Distinct().Count());
                first = m.visible_pics.Min(p => p.Item2);
                var last_row_y = m.visible_pics.Where(r => r.Item1.Bottom <= height).Max(r => r.Item1.Y);
                show_current_page_no_shuffle_ = true;
                sel_idx = m.visible_pics.First(r => r.Item1.Y == last_row_y).Item2;
              }
            }
          }
          break;
        // Scrolls one row without moving the selection if it stays on screen; otherwise selects
        // the new first picture.
        case picture_action_type.scroll_down:
          if (!pics_org.Last().is_visible)
          {
            var m = pos_computer_.simulate_arrow_down(main_pic_.rect, extra_info_rect,
              pics.Select(p => p.y).Distinct().Count());
            first = m.visible_pics.Min(p => p.Item2);
            show_current_page_no_shuffle_ = true;
            // The selection is kept when it is among the pictures laid out after scrolling.
            if (m.visible_pics.All(r => r.Item2 != get_single_sel_idx()))
              sel_idx = first;
          }
          break;

        // The previous row is the visible picture with the greatest y above the selection. At the
        // top of the screen it scrolls up a row and selects the new first picture.
        case picture_action_type.move_up:
          {
            var prev_row =
              pics.Where(p => p.y < sel.y).OrderByDescending(p => p.y).FirstOrDefault();
            if (prev_row != null)
            {
              var closest_x = pics.Where(p => p.y == prev_row.y).Min(p => Math.Abs(p.x - sel.x));
              sel_idx = pics.FirstOrDefault(p => p.y == prev_row.y && Math.Abs(p.x - sel.x) == closest_x).one_based_index - 1;
            }

            if (sel_idx == get_single_sel_idx() && !pics_org[0].is_visible)
            {
              var m = pos_computer_.simulate_arrow_up(main_pic_.rect, extra_info_rect,
                pics.Select(p => p.y).Distinct().Count());
              show_current_page_no_shuffle_ = true;
              first = m.visible_pics.Min(p => p.Item2);
              sel_idx = first;
            }
          }
          break;
        case picture_action_type.scroll_up:
          if (!pics_org[0].is_visible)
          {
            var m = pos_computer_.simulate_arrow_up(main_pic_.rect, extra_info_rect,
               pics.Select(p => p.y).Distinct().Count());
            show_current_page_no_shuffle_ = true;
            first = m.visible_pics.Min(p => p.Item2);
            if (m.visible_pics.All(r => r.Item2 != get_single_sel_idx()))
              sel_idx = first;
          }
          break;
        // Steps back within the page. At the page's first picture it pages up and selects the
        // picture just before the old first one.
        case picture_action_type.move_left:
          if (get_single_sel_idx() > first_pic_index)
          {
            sel_idx = get_single_sel_idx() - 1;
          }
          else if (get_single_sel_idx() > 0 && get_single_sel_idx() == first_pic_index)
          {
            first = on_simulate_page_key(picture_action_type.move_pageup).Item1;
            sel_idx = first_pic_index - 1;
          }
          break;
        // Steps forward while the next picture is fully on screen; otherwise pages down and
        // selects the new first picture.
        case picture_action_type.move_right:
          if (get_single_sel_idx() + 1 < pics_org.Count && is_rect_fully_visible(pics_org[get_single_sel_idx() + 1]))
          {
            sel_idx = get_single_sel_idx() + 1;
          }
          else if (get_single_sel_idx() + 1 < pics_org.Count && !is_rect_fully_visible(pics_org[get_single_sel_idx() + 1]))
          {
            first = sel_idx = on_simulate_page_key(picture_action_type.move_pagedown).Item1;
          }
          break;
      }

      return new Tuple<int, int>(first, sel_idx);
    }

    /// <summary>
    /// Tests only the left, top and bottom edges; the right edge is not compared with width.
    /// </summary>
    private bool is_rect_fully_visible(Rectangle r)
    {
      return r.X >= 0 && r.Y >= 0 && r.Y + r.Height <= height;
    }
    private bool is_rect_fully_visible(picture_ctrl_item p)
    {
      if (!p.is_visible)
        return false;
      return is_rect_fully_visible(p.rect);
    }

    /// <summary>
    /// Page down acts only when the last picture is not fully on screen. Page up acts only when the
    /// view is not already at index 0.
    /// </summary>
    private Tuple<int, int> on_simulate_page_key(picture_action_type action)
    {
      var pics = this.pics;
      var first = first_pic_index;
      var sel_idx = get_single_sel_idx();
      switch (action)
      {
        case picture_action_type.move_pagedown:
          {
            if (!is_rect_fully_visible(pics.Last()))
            {
              // Advances to the first picture not fully on screen. The loop stops at the last
              // picture at the latest, because that one was just found not fully visible.
              for (; is_rect_fully_visible(pics[first]); first++) ;
              sel_idx = first;
            }
          }
          break;

        // The new first index is the one at which the picture just before the old first is still
        // fully visible.
        case picture_action_type.move_pageup:
          {
            if (first_pic_index > 0)
            {
              first = simulate_find_last_index(first_pic_index - 1);
              sel_idx = first;
            }
          }
          break;
      }
      return new Tuple<int, int>(first, sel_idx);
    }

    /// <summary>
    /// Finds the smallest first index for which find_last_index is fully on screen. It steps back
    /// in strides of 10 until the target falls off screen, then walks forward one at a
    /// time to the exact start. The positions are computed at each trial index, and
    /// pos_computer_.first_pic_index is put back afterwards.
    /// </summary>
    private int simulate_find_last_index(int find_last_index)
    {
      // Example for index 95: trials at 85, 75, 65 and so on, until 95 no longer fits fully. If
      // the backward loop reaches 0 without that happening, the forward walk starts at 0.
      var first_pic_check_at = Math.Max(find_last_index - 10, 0);
      for (; first_pic_check_at > 0; first_pic_check_at =
        Math.Max(first_pic_check_at - 10, 0))
      {
        pos_computer_.first_pic_index = first_pic_check_at;
        var positions = pos_computer_.find_rectangle_positions();
        if (!positions.visible_pics.Any(r => r.Item2 == find_last_index && is_rect_fully_visible(r.Item1)))
          break;
      }
      // Walks forward one at a time to the first trial that shows the target fully. If none does,
      // it returns pics.Count.
      for (; first_pic_check_at < pics.Count; first_pic_check_at++)
      {
        pos_computer_.first_pic_index = first_pic_check_at;
        var positions = pos_computer_.find_rectangle_positions();
        if(positions.visible_pics.Any(r => r.Item2 == find_last_index && is_rect_fully_visible(r.Item1)))
          break;
      }
      pos_computer_.first_pic_index = first_pic_index;
      return first_pic_check_at;
    }

    /// <summary>
    /// Home goes to (0, 0). End picks the smallest first index that still shows the last picture
    /// and selects that last picture.
    /// </summary>
    private Tuple<int, int> on_simulate_homeend_key(picture_action_type action)
    {
      var pics = this.pics;
      switch (action)
      {
        case picture_action_type.move_home:
          return new Tuple<int, int>(0, 0);
          
        case picture_action_type.move_end:
          return new Tuple<int, int>(simulate_find_last_index(pics.Count - 1), pics.Count - 1);

      }
      return new Tuple<int, int>(first_pic_index_, 0);
    }

    /// <summary>
    /// One picture per step: first_pic_index is the picture shown, and the selection follows it.
    /// The setter's clamp keeps End and the steps within the list.
    /// </summary>
    private void on_move_key_fullscreen(picture_action_type action)
    {
      var pics = this.pics;
      switch (action)
      {
        case picture_action_type.move_down:
        case picture_action_type.move_right:
        case picture_action_type.move_pagedown:
        case picture_action_type.scroll_down:
          if (first_pic_index_ < pics.Count - 1)
            first_pic_index += 1;
          break;

        case picture_action_type.move_up:
        case picture_action_type.move_left:
        case picture_action_type.move_pageup:
        case picture_action_type.scroll_up:
          if (first_pic_index > 0)
            first_pic_index -= 1;
          break;

        case picture_action_type.move_home:
          first_pic_index = 0;
          break;

        case picture_action_type.move_end:
          first_pic_index = pics.Count - 1;
          break;
      }
      set_single_sel_idx(first_pic_index_);
    }

    /// <summary>
    /// Must be called before keys are handled: key_to_action_type, is_action_allowed and on_action
    /// read extra_model_.
    /// </summary>
    internal void set_extra_model(picture_extra_info_view_model model)
    {
      extra_model_ = model;
      extra_model_.PropertyChanged += Extra_model_on_property_changed;
    }

    /// <summary>
    /// While comments are being edited, the list gives up keyboard focus; when editing ends, it
    /// asks for focus again.
    /// </summary>
    private void Extra_model_on_property_changed(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case nameof(extra_model_.is_editing_comments):
          if (extra_model_.is_editing_comments)
          {
            has_keyboard_focus = needs_keyboard_focus = false;
          }
          else
            needs_keyboard_focus = true;
          break;
      }
    }

    /// <summary>
    /// Maps keys by modifier group, and the order of groups matters. Plain Space is not in the
    /// first switch, so it reaches toggle_album_worthy later, while shift+Space returns shift_space
    /// from the second group.
    /// </summary>
    public picture_action_type key_to_action_type(System.Windows.Input.Key key)
    {
      var is_ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
      var is_alt = (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt;
      var is_shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
      var is_windows = (Keyboard.Modifiers & ModifierKeys.Windows) == ModifierKeys.Windows;

      if (!is_ctrl && !is_alt && !is_shift && !is_windows)
      {
        switch (key)
        {
          case System.Windows.Input.Key.Down:
            return picture_action_type.move_down;
          case System.Windows.Input.Key.Up:
            return picture_action_type.move_up;
          case System.Windows.Input.Key.Left:
            return picture_action_type.move_left;
          case System.Windows.Input.Key.Right:
            return picture_action_type.move_right;
          case System.Windows.Input.Key.Next:
            return picture_action_type.move_pagedown;
          case System.Windows.Input.Key.Prior:
            return picture_action_type.move_pageup;
          case System.Windows.Input.Key.Home:
            return picture_action_type.move_home;
          case System.Windows.Input.Key.End:
            return picture_action_type.move_end;
          case System.Windows.Input.Key.A:
            return picture_action_type.toggle_filter_by_album_worthy;
          case System.Windows.Input.Key.S:
            return picture_action_type.toggle_filter_by_album_selection;
          case System.Windows.Input.Key.Add:
            return picture_action_type.decrease_pics_per_row;
          case System.Windows.Input.Key.Subtract:
            return picture_action_type.increase_pics_per_row;
          case System.Windows.Input.Key.D7:
            return picture_action_type.rating_7;
          case System.Windows.Input.Key.D8:
            return picture_action_type.rating_8;
          case System.Windows.Input.Key.D9:
            return picture_action_type.rating_9;
          case System.Windows.Input.Key.D0:
            return picture_action_type.rating_10;
          case System.Windows.Input.Key.R:
            return picture_action_type.rotate_right;
          case System.Windows.Input.Key.L:
            return picture_action_type.rotate_left;
          default:
            break;
        }
      }

      // True when exactly one of ctrl and shift is held, with neither Alt nor the Windows key.
      if ((is_ctrl || is_shift) && (!is_ctrl || !is_shift) && !is_alt && !is_windows)
      {
        switch (key)
        {
          case System.Windows.Input.Key.Down:
            return is_ctrl ? picture_action_type.ctrl_down : picture_action_type.shift_down;
          case System.Windows.Input.Key.Up:
            return is_ctrl ? picture_action_type.ctrl_up : picture_action_type.shift_up;
          case System.Windows.Input.Key.Left:
            return is_ctrl ? picture_action_type.ctrl_left : picture_action_type.shift_left;
          case System.Windows.Input.Key.Right:
            return is_ctrl ? picture_action_type.ctrl_right : picture_action_type.shift_right;
          case System.Windows.Input.Key.Next:
            return is_ctrl ? picture_action_type.ctrl_pagedown : picture_action_type.shift_pagedown;
          case System.Windows.Input.Key.Prior:
            return is_ctrl ? picture_action_type.ctrl_pageup : picture_action_type.shift_pageup;
          case System.Windows.Input.Key.Home:
            return is_ctrl ? picture_action_type.ctrl_home : picture_action_type.shift_home;
          case System.Windows.Input.Key.End:
            return is_ctrl ? picture_action_type.ctrl_end : picture_action_type.shift_end;
          case System.Windows.Input.Key.Space:
            return is_ctrl ? picture_action_type.ctrl_space : picture_action_type.shift_space;
          default:
            break;
        }
      }

      if (is_ctrl && !is_shift && !is_alt && !is_windows)
      {
        switch (key)
        {
          case System.Windows.Input.Key.A:
            return picture_action_type.select_all;
          case System.Windows.Input.Key.C:
            return picture_action_type.copy_selection;
          case System.Windows.Input.Key.X:
            return picture_action_type.cut_selection;
          case System.Windows.Input.Key.Z:
            return picture_action_type.undo;
          default:
            break;
        }
      }
      if (!is_ctrl && !is_alt && !is_shift && !is_windows)
      {
        switch (key)
        {
          case System.Windows.Input.Key.F2:
            return picture_action_type.start_edit_comments;
          default:
            break;
        }

        var is_enter = key == System.Windows.Input.Key.Return;
        var is_esc = key == System.Windows.Input.Key.Escape;
        // While comments are being edited, Enter saves and Esc cancels. Otherwise Enter toggles
        // full screen, and Esc does so only in single picture mode.
        if ((is_enter || is_esc) && extra_model_.is_editing_comments)
        {
          return !is_enter ? picture_action_type.cancel_edit_comments :
                             picture_action_type.save_edit_comments;
        }
        if (is_enter || (single_pic_mode && is_esc))
        {
          return picture_action_type.toggle_full_screen_on_single_picture;
        }

        if (key == System.Windows.Input.Key.Delete || key == System.Windows.Input.Key.Back)
          return picture_action_type.delete_selection;

        if (key == System.Windows.Input.Key.Space)
          return picture_action_type.toggle_album_worthy;
      }

      // Shift is allowed here, so both 3 and shift+3 open tag editing.
      if (!is_ctrl && !is_alt && !is_windows)
      {
        switch (key)
        {
          case System.Windows.Input.Key.D3:
            return picture_action_type.edit_tags;
          default:
            break;
        }
      }



      return picture_action_type.nothing;
    }

    /// <summary>
    /// Nothing is allowed during an animation. Navigation, selection, rating, rotation, copy and
    /// cut need at least one picture. Editing comments needs the extra pane shown and a picture in
    /// the main slot. Every other action is allowed.
    /// </summary>
    public bool is_action_allowed(picture_action_type action)
    {
      if (is_animating) return false;
      switch (action)
      {
        case picture_action_type.nothing:
          return false;
        case picture_action_type.move_down:
        case picture_action_type.move_up:
        case picture_action_type.move_left:
        case picture_action_type.move_right:
        case picture_action_type.move_pagedown:
        case picture_action_type.move_pageup:
        case picture_action_type.move_home:
        case picture_action_type.move_end:

        case picture_action_type.shift_down:
        case picture_action_type.shift_up:
        case picture_action_type.shift_left:
        case picture_action_type.shift_right:
        case picture_action_type.shift_pagedown:
        case picture_action_type.shift_pageup:
        case picture_action_type.shift_home:
        case picture_action_type.shift_end:

        case picture_action_type.ctrl_down:
        case picture_action_type.ctrl_up:
        case picture_action_type.ctrl_left:
        case picture_action_type.ctrl_right:
        case picture_action_type.ctrl_pagedown:
        case picture_action_type.ctrl_pageup:
        case picture_action_type.ctrl_home:
        case picture_action_type.ctrl_end:

        case picture_action_type.scroll_up:
        case picture_action_type.scroll_down:

        case picture_action_type.shift_space:
        case picture_action_type.ctrl_space:

        case picture_action_type.select_all:

        case picture_action_type.to_fullscreen:
        case picture_action_type.copy_selection:
        case picture_action_type.cut_selection:
        case picture_action_type.rating_7:
        case picture_action_type.rating_8:
        case picture_action_type.rating_9:
        case picture_action_type.rating_10:
        case picture_action_type.rotate_left:
        case picture_action_type.rotate_right:
          return pics.Count > 0;
        case picture_action_type.start_edit_comments:
          return extra_rect_visibility && main_pic_.extra != null;
      }
      return true;
    }

    /// <summary>
    /// Animates a move whose first index changes. When the animation ends, on_action runs after a
    /// delay of 50 ms. It recomputes the move from the real state, so the final
    /// layout does not depend on the animation. is_animating_ blocks other actions until then.
    /// </summary>
    public bool try_animate(picture_action_type action)
    {
      switch (action)
      {
        case picture_action_type.move_down:
        case picture_action_type.move_up:
        case picture_action_type.ctrl_down:
        case picture_action_type.ctrl_up:
          {
            var sim_move = on_simulate_move_key(action);
            // With an unchanged first index there is nothing to animate; the method returns false.
            if (sim_move.Item1 == first_pic_index)
              break;
            // The target layout is computed with a trial first index, which is put back at once.
            pos_computer_.first_pic_index = sim_move.Item1;
            var after_pos = pos_computer_.find_rectangle_positions_no_shuffle();
            pos_computer_.first_pic_index = first_pic_index;
            is_animating_ = true;
            picture_animate.inst.animate_arrow_move(items_ctrl_, pics, first_pic_index, after_pos.visible_pics,
              0.3, () =>
              {
                common_util.postpone(() =>
                {
                  is_animating_ = false;
                  on_action(action);// get exact same state. the algo is not good, neither the animation
                }, 50); // wait for images to load since animation updates only visible images
              });
            return true;
          }
        case picture_action_type.move_left:
        case picture_action_type.move_right:
        case picture_action_type.move_pagedown:
        case picture_action_type.move_pageup:
        case picture_action_type.move_home:
        case picture_action_type.move_end:
          {
            var sim_move = on_simulate_move_key(action);
            if (sim_move.Item1 != first_pic_index)
            {
              pos_computer_.first_pic_index = sim_move.Item1;
              var after_pos = pos_computer_.find_rectangle_positions_no_shuffle();
              pos_computer_.first_pic_index = first_pic_index;
              is_animating_ = true;
              picture_animate.inst.animate_page_move(items_ctrl_, pics, first_pic_index, after_pos.visible_pics,
                0.2, () =>
                {
                  common_util.postpone(() =>
                  {
                    is_animating_ = false;
                    on_action(action); // get exact same state. the algo is not good, neither the animation
                  }, 50); // wait for images to load since animation updates only visible images
                });
              return true;
            }
            break;
          }
      }
      return false;
    }

    /// <summary>
    /// Every action is recorded in monitor_keys_ first, including those that then do nothing.
    /// </summary>
    public void on_action(picture_action_type action)
    {
      monitor_keys_.add_now();

      // This range test depends on the enum order: move_down through move_end must be consecutive.
      // The mouse wheel steps pictures too.
      if (single_pic_mode && (picture_action_type.move_down <= action && action <= picture_action_type.move_end
        || action == picture_action_type.scroll_up || action == picture_action_type.scroll_down))
      {
        on_move_key_fullscreen(action); // home/end can be asked even if no pics
        return;
      }

      switch (action)
      {
        case picture_action_type.move_down:
        case picture_action_type.move_up:
        case picture_action_type.move_left:
        case picture_action_type.move_right:
        case picture_action_type.move_pagedown:
        case picture_action_type.move_pageup:
        case picture_action_type.move_home:
        case picture_action_type.move_end:
        case picture_action_type.scroll_up:
        case picture_action_type.scroll_down:
          {
            if (pics.Count <= 0)
              return;
            var sim_move = on_simulate_move_key(action);
            // Applies the simulated first index before the selection; this clears the
            // multi-selection.
            first_pic_index = sim_move.Item1;
            set_single_sel_idx(sim_move.Item2);
            set_multi_sel(new List<int>());
          }
          break;

        case picture_action_type.toggle_filter_by_album_worthy:
          filter.raw_filter.toggle_only_heart();
          break;

        case picture_action_type.toggle_filter_by_album_selection:
          filter.raw_filter.only_selection = !filter.raw_filter.only_selection;
          break;

        // Decrements only while the value is above zero, so the lowest value this key reaches is
        // 0.
        case picture_action_type.decrease_pics_per_row:
          if (pics_per_row <= 0)
            return;
          global_sett.sett.inst.pics_per_row--;
          break;
        case picture_action_type.increase_pics_per_row:
          global_sett.sett.inst.pics_per_row++;
          break;

        case picture_action_type.select_all:
          on_select_all();
          break;

        case picture_action_type.shift_down:
        case picture_action_type.shift_up:
        case picture_action_type.shift_left:
        case picture_action_type.shift_right:
        case picture_action_type.shift_pagedown:
        case picture_action_type.shift_pageup:
        case picture_action_type.shift_home:
        case picture_action_type.shift_end:

        case picture_action_type.ctrl_down:
        case picture_action_type.ctrl_up:
        case picture_action_type.ctrl_left:
        case picture_action_type.ctrl_right:
        case picture_action_type.ctrl_pagedown:
        case picture_action_type.ctrl_pageup:
        case picture_action_type.ctrl_home:
        case picture_action_type.ctrl_end:
          if (pics.Count <= 0)
            return;
          on_extend_sel(action);
          break;

        case picture_action_type.ctrl_space:
          if (pics.Count <= 0)
            return;
          on_extend_sel_by_space(true);
          break;

        case picture_action_type.shift_space:
          if (pics.Count <= 0)
            return;
          on_extend_sel_by_space(false);
          break;

        case picture_action_type.rating_7:
          set_rating_to_sel(7);
          break;

        case picture_action_type.rating_8:
          set_rating_to_sel(8);
          break;

        case picture_action_type.rating_9:
          set_rating_to_sel(9);
          break;

        case picture_action_type.rating_10:
          set_rating_to_sel(10);
          break;

        case picture_action_type.rotate_right:
          rotate_sel_right();
          break;

        case picture_action_type.rotate_left:
          rotate_sel_left();
          break;

        case picture_action_type.undo:
          undo();
          break;

        case picture_action_type.start_edit_comments:
          extra_model_.is_editing_comments = true;
          break;

        case picture_action_type.toggle_full_screen_on_single_picture:
          // Entering full screen needs at least one picture; leaving it does not.
          if (pics.Count > 0 || is_full_screen)
            is_full_screen = !is_full_screen;
          break;

        // The whole selection follows the first selected picture.
        case picture_action_type.toggle_album_worthy:
          {
            var sel = get_sel_indexes().Select(i => pics[i]).ToList();
            // Example: if the first selected picture is not a favorite, every selected one becomes
            // a favorite.
            var favorite = sel.Count > 0 && !sel[0].is_favorite;
            foreach (var p in sel)
              p.is_favorite = favorite;
          }
          break;
      }
    }
    /// <summary>
    /// Multi-selects every index; the single selection is not moved.
    /// </summary>
    private void on_select_all()
    {
      set_multi_sel(Enumerable.Range(0, pics.Count).ToList());
    }

    /// <summary>
    /// Shift keys move the view and the single selection, first seeding the multi-selection with
    /// the current picture if it is empty. Ctrl keys add the range between the old and new
    /// selection to the existing run, or trim that run when moving back into it.
    /// </summary>
    private void on_extend_sel(picture_action_type action)
    {
      var to_sel = on_simulate_move_key(action);
      bool is_shift_keyboard = false;
      switch (action)
      {
        case picture_action_type.shift_down:
        case picture_action_type.shift_up:
        case picture_action_type.shift_left:
        case picture_action_type.shift_right:
        case picture_action_type.shift_pagedown:
        case picture_action_type.shift_pageup:
        case picture_action_type.shift_home:
        case picture_action_type.shift_end:
          is_shift_keyboard = true;
          break;
      }
      if (is_shift_keyboard)
      {
        if (get_multi_sel().Count == 0)
          set_multi_sel(new List<int> { get_single_sel_idx() });
        first_pic_index = to_sel.Item1;
        set_single_sel_idx(to_sel.Item2);
      }
      else
      {
        var old_sel_idx = get_single_sel_idx();
        var new_sel_idx = to_sel.Item2;
        var old_multi_sel = get_multi_sel();
        // An existing multi-selection is kept only if it is one gapless run containing the old
        // selection; otherwise the range starts fresh.
        var shift_sel = old_multi_sel.Count >= 2 && !Enumerable.Range(0, old_multi_sel.Count - 1).All(i => old_multi_sel[i] + 1 == old_multi_sel[i + 1]) ||
                        !old_multi_sel.Contains(old_sel_idx) ?
          new List<int>() :
          old_multi_sel; // handle case where you shift select but then press ctrl down - on page down you select
        // but you'd expect to continue from previous selection
        var lo = Math.Min(old_sel_idx, new_sel_idx);
        var hi = Math.Max(old_sel_idx, new_sel_idx);
        for (int i = lo; i <= hi; i++)
        {
          if (!shift_sel.Contains(i))
            shift_sel.Add(i);
        }
        // A count mismatch means the run extends beyond the moved range. Example: {3,4,5} with 5
        // current and a move up to 4 removes 5 and leaves {3,4}; with 3 current and a move down to
        // 4, 3 is removed and {4,5} remains.
        if (shift_sel.Count != (Math.Abs(old_sel_idx - new_sel_idx) + 1))
        {
          if (new_sel_idx < old_sel_idx && shift_sel.Last() == old_sel_idx)
          {
            for (int i = new_sel_idx + 1; i <= old_sel_idx; i++)
            {
              shift_sel.Remove(i);
            }
          }
          else if (new_sel_idx > old_sel_idx && shift_sel.First() == old_sel_idx)
          {
            for (int i = old_sel_idx; i < new_sel_idx; i++)
            {
              shift_sel.Remove(i);
            }
          }
        }
        first_pic_index = to_sel.Item1;
        set_multi_sel(shift_sel);
        set_single_sel_idx(new_sel_idx);
      }
    }

    /// <summary>
    /// Ctrl+Space toggles the current picture. Shift+Space adds the range between the first
    /// multi-selected index and the current one, for example {8} with 3 current adds 3 through 8.
    /// Duplicates in the list do no harm, because set_multi_sel only tests membership.
    /// </summary>
    private void on_extend_sel_by_space(bool ctrl)
    {
      var sel = get_multi_sel();
      var sel_idx = get_single_sel_idx();
      if (ctrl)
      {
        if (sel.Contains(sel_idx))
          sel.Remove(sel_idx);
        else
          sel.Add(sel_idx);
      }
      else
      {
        if (sel.Count == 0)
          return;
        // The range runs either way, also when the current picture lies before the first one.
        var lo = Math.Min(sel.First(), sel_idx);
        var hi = Math.Max(sel.First(), sel_idx) + 1;
        sel.AddRange(Enumerable.Range(lo, hi - lo));
      }
      set_multi_sel(sel);
    }
    /// <summary>
    /// Entering single picture mode shows the selected picture over the whole view and hides the
    /// thumbnails. Leaving it lays out the grid again.
    /// </summary>
    private void on_full_screen_changed()
    {
      if (single_pic_mode)
      {
        // With no selection, -1 is clamped to 0 by the setter.
        first_pic_index = get_single_sel_idx();
        foreach (picture_ctrl_item p in pics)
        {
          p.is_visible = false;
        }
        update_main_pic_position();
        // the loader takes the screen's size also when first_pic_index did not move
        update();
      }
      else
      {
        update();
      }
    }

    /// <summary>
    /// Returns at once while ignore_update_ is raised.
    /// </summary>
    private void update()
    {
      if (ignore_update_ > 0)
        return;
      if (single_pic_mode)
      {
        update_main_pic();
      }
      else
      {
        // Grid layout waits until both dimensions are known.
        if (width_ > 0 && height_ > 0)
          update_size_and_location(width_, height_);
      }
    }

    /// <summary>
    /// Example: first index 100 with 30 fully visible pictures gives 130, capped at the last index.
    /// </summary>
    private int find_next_page_start(int idx)
    {
      var page_size = Math.Min(AVG_PICS_PER_PAGE, fully_visible_count());
      return Math.Min(idx + page_size, pics.Count - 1);
    }

    private int find_prev_page_start(int idx)
    {
      var page_size = Math.Min(AVG_PICS_PER_PAGE, fully_visible_count());
      return Math.Max(idx - page_size, 0);
    }

    /// <summary>
    /// Counts from first_pic_index up to the first picture that is not fully on screen, so hidden
    /// pictures end the count.
    /// </summary>
    private int fully_visible_count()
    {
      var pics = this.pics;
      if (pics.Count < 1)
        return 0;
      var count = 0;
      for (int i = first_pic_index; i < pics.Count; i++)
      {
        if (!is_rect_fully_visible(pics[i]))
          break;
        count++;
      }
      return count;
    }

    /// <summary>
    /// The main picture shows only when main_pic_size is positive and always starts at the origin.
    /// In single picture mode it takes the whole view.
    /// </summary>
    private void update_main_pic_position()
    {
      main_pic_.is_visible = main_pic_size > 0;
      main_pic_.x = main_pic_.y = 0;
      if (single_pic_mode)
      {
        main_pic_.width = width_;
        main_pic_.height = height_;
      }
    }

    /// <summary>
    /// Stores the view size and runs the full grid layout: configure the engine, choose a layout,
    /// place the main and extra rectangles, reorder, write each picture's rectangle and visibility,
    /// then refresh the observable pool, containers, groupings, title, zoom and scroll limit.
    /// </summary>
    public void update_size_and_location(double width, double height)
    {
      width_ = width;
      height_ = height;
      update_main_pic_position();
      var pics = this.pics;
      if (single_pic_mode)
      {
        update_observable_pics();
        // In single picture mode every picture is its own page, so the scroll limit is the last
        // index.
        max_pic_index = (pics?.Count ?? 0) - 1;
        return;
      }
      pos_computer_.width = (int)width;
      pos_computer_.height = (int)height;
      pos_computer_.main_pic_size = main_pic_size;
      pos_computer_.show_extra_info = extra_main_pic_size > 0;
      pos_computer_.pics_per_row = pics_per_row;
      pos_computer_.pics = pics;
      pos_computer_.first_pic_index = first_pic_index;
      pos_computer_.sel = get_single_sel_idx();

      pics_per_page = pos_computer_.avg_pics_per_page();
      // The fast layout is used while the scrollbar is dragged; the no-shuffle layout once after
      // an arrow simulation; otherwise the layout with a cached main rectangle height.
      var positions = scrolling_via_bar_ ? pos_computer_.find_rectangle_positions_fast() :
        show_current_page_no_shuffle_ ? pos_computer_.find_rectangle_positions_no_shuffle_cache_main_rect_height() :
        pos_computer_.find_rectangle_positions_cache_main_rect_height();
      show_current_page_no_shuffle_ = false;

      pos_computer_.adjust_main_and_extra_rects(main_pic_, (int)height, ref positions.main_pic, ref positions.extra_info);
      extra_info_rect = positions.extra_info;
      main_pic_.x = positions.main_pic.X;
      main_pic_.y = positions.main_pic.Y;
      main_pic_.width = positions.main_pic.Width;
      main_pic_.height = positions.main_pic.Height;
      // The engine may have moved the first index. The counter keeps the setter's update call from
      // starting a nested layout.
      ++ignore_update_;
      first_pic_index = pos_computer_.first_pic_index;
      --ignore_update_;

      // Must run before the rectangles are applied, because it rewrites the indexes inside
      // positions.visible_pics.
      reorder_pics_after_shuffle(positions);
      foreach (Tuple<Rectangle, int> r in positions.visible_pics)
      {
        Rectangle rect = r.Item1;
        picture_ctrl_item p = pics[r.Item2];
        p.x = rect.X;
        p.y = rect.Y;
        p.width = rect.Width;
        p.height = rect.Height;
      }
      // Pictures from first_pic_index up to the highest laid-out index become visible and all
      // others hidden: first 40 and highest 63 show 40 through 63.
      var max_last_idx = positions.visible_pics.Count > 0 ? positions.visible_pics.Max(p => p.Item2) : 0;
      for (int i = 0; i < pics.Count; i++)
      {
        var p = pics[i];
        p.is_visible = i >= first_pic_index && !(i > max_last_idx);
        p.is_rating_visible = is_rating_visible;
      }

      update_observable_pics();
      update_visible_pic_rects();
      update_visible_pics();
      update_grouping_texts();
      update_title();
      update_zoom_rect();
      // The scroll limit is the smallest first index that still shows the last picture fully.
      max_pic_index = pics.Count > 0 ? simulate_find_last_index(pics.Count - 1) : 0;
    }

    /// <summary>
    /// Copies each visible picture's rectangle onto its generated container's Canvas position and
    /// size. Pictures without a container yet are skipped.
    /// </summary>
    private void update_visible_pic_rects()
    {
      var pics = this.pics;
      for (int i = first_pic_index; i < pics.Count; i++)
      {
        if (!pics[i].is_visible)
          break;
        var container = items_ctrl_.ItemContainerGenerator.ContainerFromItem(pics[i]) as FrameworkElement;
        if (container != null)
        {
          Rectangle r = pics[i].rect;
          Canvas.SetLeft(container, r.Left);
          Canvas.SetTop(container, r.Top);
          container.Width = r.Width;
          container.Height = r.Height;
        }
      }
    }

    /// <summary>
    /// Publishes the run of visible pictures from first_pic_index, which ends at the first hidden
    /// one.
    /// </summary>
    private void update_visible_pics()
    {
      var pics = this.pics;
      var vis = new List<picture_ctrl_item>();
      for (int i = first_pic_index; i < pics.Count; i++)
      {
        if (!pics[i].is_visible)
          break;
        vis.Add(pics[i]);
      }
      visible_pics = vis;
    }

    /// <summary>
    /// Each visible picture that starts a group gets a short text from the first grouping level it
    /// does not share with the grouped picture before it on screen. Marks of "..." show omitted
    /// levels before or after.
    /// </summary>
    private void update_grouping_texts()
    {
      var pics = this.pics;
      var has_grouping_pics = new List<picture_ctrl_item>();
      for (int i = first_pic_index; i < pics.Count; i++)
      {
        if (!pics[i].is_visible)
          break;
        if (pics[i].has_grouping && show_groupings)
          has_grouping_pics.Add(pics[i]);
        else // no longer starts a group after a re-sort, or groupings are off
          pics[i].short_grouping_text = pics[i].long_grouping_text = "";
      }

      // Example: previous levels [(A, x), (B, y)] and current [(A, x), (C, z)]. A is shared and C
      // is not, so the short text is "...z". The first grouped picture on screen shows its first
      // level, plus "..." when it has more.
      for (int pic_idx = 0; pic_idx < has_grouping_pics.Count; pic_idx++)
      {
        var cur = has_grouping_pics[pic_idx];
        if (pic_idx > 0)
        {
          var prev = has_grouping_pics[pic_idx - 1];
          int grouping_idx;
          for (grouping_idx = 0; grouping_idx < cur.grouping_texts.Count; grouping_idx++)
          {
            if (prev.grouping_texts.All(g => g.Item1 != cur.grouping_texts[grouping_idx].Item1))
              break;
          }
          // When every level is shared with the previous picture, the last level is shown.
          if (grouping_idx == cur.grouping_texts.Count)
            grouping_idx = cur.grouping_texts.Count - 1;
          cur.short_grouping_text = (grouping_idx <= 0 ? "" : "...") + cur.grouping_texts[grouping_idx].Item2 + (grouping_idx < cur.grouping_texts.Count - 1 ? "..." : "");
        }
        else
        {
          cur.short_grouping_text = cur.grouping_texts[0].Item2 + (cur.grouping_texts.Count > 1 ? "..." : "");
        }
      }
      // The long text lists every level's text, one per line.
      foreach (picture_ctrl_item p in has_grouping_pics)
      {
        p.long_grouping_text = string.Join("\r\n", p.grouping_texts.Select(g => g.Item2));
      }
    }

    /// <summary>
    /// The layout can place pictures out of index order. The list is rewritten so that list order
    /// follows the on-screen order of the laid-out pictures, and the tuples get matching indexes.
    /// </summary>
    private void reorder_pics_after_shuffle(compute_picture_positions.rectangle_positions visible_rects)
    {
      if (visible_rects.visible_pics.Count < 1)
        return;
      // re-order pics from first_sel - because the shuffle of existing pics changed the order.
      var pics = sorted_pics_;
      if (sel_idx_ >= pics.Count)
        sel_idx_ = pics.Count > 0 ? first_pic_index : -1;
      var sel_idx = sel_idx_;
      var rect_offset = 0;
      // offset records each entry's position in the layout. The Select runs as OrderBy buffers it,
      // in layout order, before the sort by old index.
      var rect_pics =
        visible_rects.visible_pics.Where(p => p.Item2 >= 0 && p.Item2 < pics.Count)
          .Select(p => new { index = p.Item2, pic = pics[p.Item2], offset = rect_offset++ }).OrderBy(p => p.index).ToList();

      var start_idx = rect_pics.Min(i => i.index);

      lock (this)
      {
        for (int i = 0; i < rect_pics.Count; i++)
        {
          // Example: layout order [12, 10, 11] puts picture 12 in slot 10, picture 10 in slot 11
          // and picture 11 in slot 12.
          var new_idx = start_idx + rect_pics[i].offset;
          var n = rect_pics[i].offset;
          visible_rects.visible_pics[n] = new Tuple<Rectangle, int>(visible_rects.visible_pics[n].Item1, new_idx);
          pics[new_idx] = rect_pics[i].pic;
          // The selection follows its picture to the new slot.
          if (pics[new_idx].zero_based_index == sel_idx)
          {
            sel_idx_ = new_idx;
          }

          pics[new_idx].one_based_index = new_idx + 1;
        }
      }
    }

    /// <summary>
    /// The multi-selection when there is one; otherwise the single selection as a one-item list, or
    /// an empty list.
    /// </summary>
    public List<int> get_sel_indexes()
    {
      var single_sel = get_single_sel_idx();
      var multi_sel = get_multi_sel();
      if (multi_sel.Count <= 0)
        return single_sel < 0 ? new List<int>() : new List<int>() { single_sel };
      return multi_sel;
    }

    /// <summary>
    /// Adds 90 degrees modulo 360, so 270 becomes 0. The main picture then takes its angle from its
    /// extra's safe_angle, or 0 without an extra.
    /// </summary>
    public void rotate_sel_right()
    {
      var pics = this.pics;
      var sel = get_sel_indexes();
      foreach (picture_ctrl_item p in Enumerable.Range(0, sel.Count).Select(p => pics[sel[p]]))
      {
        p.angle = (p.angle + 90) % 360;
      }
      main_pic_.angle = main_pic_.extra?.safe_angle ?? 0;
    }

    /// <summary>
    /// Adding 270 modulo 360 turns left without a negative angle: 0 becomes 270.
    /// </summary>
    public void rotate_sel_left()
    {
      var pics = this.pics;
      var sel = get_sel_indexes();
      foreach (picture_ctrl_item p in Enumerable.Range(0, sel.Count).Select(p => pics[sel[p]]))
      {
        p.angle = (p.angle + 270) % 360;
      }
      main_pic_.angle = main_pic_.extra?.safe_angle ?? 0;
    }

    /// <summary>
    /// Unlike hide and delete, the filter pass is started here directly.
    /// </summary>
    public void undo()
    {
      undo_action.inst.undo_last();
      filter_.force_reapply();
      reapply_filter();
    }

    /// <summary>
    /// Pressing a rating that every selected picture already has clears it to 0. With an empty
    /// selection All is true, so the rating becomes 0, but there are no pictures to change.
    /// </summary>
    public void set_rating_to_sel(int rating)
    {
      List<int> sel = get_sel_indexes();
      var pics = this.pics;
      IEnumerable<picture_ctrl_item> sel_items = Enumerable.Range(0, sel.Count).Select(p => pics[sel[p]]);
      if (sel_items.All(p => p.rating == rating))
        rating = 0;
      foreach (picture_ctrl_item p in sel_items)
      {
        p.set_rating_and_favorite(rating, auto_album_worthy);
      }
      resync_extra_info();
    }

    // the details pane and the main picture show the new rating
    internal void resync_extra_info() => extra_model_.resync();

    /// <summary>
    /// Status messages are dropped until every picture has been saved once; after that they show as
    /// a snackbar on the main picture.
    /// </summary>
    private void set_main_pic_status(string msg)
    {
      if (!global_sett.sett.inst.saved_all_pics_at_least_once)
        return;
      main_pic_.show_snackbar_msg(msg);
    }

    /// <summary>
    /// Example: first 40 with 40 through 63 visible stops the loop at 64, which is hidden, so 63 is
    /// returned. update_title calls this only when pictures exist.
    /// </summary>
    private int last_visible_index()
    {
      var pics = this.pics;
      int i;
      for (i = first_pic_index; i < pics.Count && pics[i].is_visible; i++)
      {
      }
      if (i >= pics.Count)
        i = pics.Count - 1;
      if (!pics[i].is_visible)
        --i;
      return i;
    }

    /// <summary>
    /// After the version, the title lists the visible range, then the selection or selected count,
    /// the total, the hidden and filtered-out counts, and the grouping text of the selection.
    /// </summary>
    public void update_title()
    {
      string title = "Phot-Awe BETA " + common_util.version();
      if (pics.Count > 0)
      {
        var pics = this.pics;
        title += " - ";
        var sel_idx = get_single_sel_idx();
        var multi_sel_count = get_sel_indexes().Count;
        title += (first_pic_index + 1) + "-" + (last_visible_index() + 1);
        title += " (" + (multi_sel_count >= 2 ? (multi_sel_count + " Selected") : ((sel_idx + 1) + "")) + ")";
        title += (" of " + pics.Count);
        // Example: 320 items in all, 12 hidden and 300 shown leave 8 filtered out. A negative
        // result is shown as 0.
        var filtered_out = filter.all_item_count - filter_.hidden_count - pics.Count;
        if (filtered_out < 0)
          filtered_out = 0;
        // Hidden pictures are counted only while show_hidden_files is not true.
        var hidden_count = !filter_.raw_filter.show_hidden_files == true ?
          filter_.hidden_count : 0;
        if (filtered_out > 0 || hidden_count > 0)
        {
          title += " (";
          if (hidden_count > 0)
          {
            title += hidden_count + " Hidden";
          }
          if (filtered_out > 0)
          {
            if (hidden_count > 0)
              title += ", ";
            title += filtered_out + " Filtered Out";
          }
          title += ")";
        }

        if (show_groupings)
        {
          string full_grouping_text = "";
          // Uses the nearest picture at or before the selection that has grouping text. With no
          // selection the loop does not run.
          for (int i = sel_idx; i >= 0 && full_grouping_text == ""; i--)
          {
            full_grouping_text = pics[i].full_grouping_text();
          }
          if (full_grouping_text != "")
          {
            title += (" [" + full_grouping_text + "]");
          }
        }
      }
      this.title = title;
    }

    /// <summary>
    /// Which view is showing; it decides where save_former_filter stores the current filter.
    /// </summary>
    private enum show_type
    {
      folders_filtered,
      folders_unfiltered,
      album
    }

    /// <summary>
    /// The unfiltered folder view saves nothing, so changes made there are not kept. Albums are
    /// keyed by name, so two albums with the same name share one saved filter.
    /// </summary>
    private void save_former_filter()
    {
      lock (this)
      {
        switch (show_type_)
        {
          case show_type.folders_filtered:
            folders_filter_.copy_from(filter_.raw_filter);
            break;
          case show_type.album:
            if (!album_filters_.ContainsKey(showing_album_.name))
              album_filters_[showing_album_.name] = new filter();
            album_filters_[showing_album_.name].copy_from(filter_.raw_filter);
            break;
          default:
            break;
        }
      }
    }

    /// <summary>
    /// Showing the same album again does nothing. Otherwise the leaving view's filter is saved, the
    /// album's saved filter or a fresh one is loaded, the files are limited to the album's valid
    /// files, and a pass starts.
    /// </summary>
    public void show_album(album a)
    {
      if (show_type_ == show_type.album && showing_album_ == a)
        return;

      save_former_filter();

      showing_album_ = a;
      show_type_ = show_type.album;
      lock (this)
      {
        filter_.raw_filter.copy_from(album_filters_.ContainsKey(a.name) ?
          album_filters_[a.name] : new filter());
      }
      filter_.files = a.valid_files;
      reapply_filter();
    }

    /// <summary>
    /// Brings back the saved folder filter.
    /// </summary>
    public void show_current_folder_view() => show_folders(show_type.folders_filtered, folders_filter_);

    /// <summary>
    /// Starts from a fresh filter on every call.
    /// </summary>
    public void show_current_folder_view_unfiltered() => show_folders(show_type.folders_unfiltered, new filter());

    /// <summary>
    /// The checked folders' pictures again, through f; the filter of the view left is saved first.
    /// </summary>
    private void show_folders(show_type type, filter f)
    {
      if (show_type_ == type)
        return;

      save_former_filter();

      show_type_ = type;
      lock (this)
        filter_.raw_filter.copy_from(f);
      // Clears the file list that show_album sets.
      filter_.files = null;
      reapply_filter();
    }

    public void on_load_picture_folders_complete()
    {
      Task.Run(() =>
      {
        logger.Debug("load picture folders complete - start");
        logger.Debug("load picture folders complete - end");
      });
    }

    /// <summary>
    /// After a non-startup load, synchronizing is allowed 10 seconds later. Before the first
    /// complete save, a snackbar is forced to stay until sett_property_changed releases it.
    /// </summary>
    public void on_load_complete(bool is_startup)
    {
      if (!is_startup)
        common_util.postpone(() => { processes_dispatcher_.allow_synchronizing = true; },10000);

      if (!global_sett.sett.inst.saved_all_pics_at_least_once)
      {
        main_pic_.force_snackbar_forever = true;
        main_pic_.show_snackbar_msg(
          "While Indexing/Optimizing, Photos will Load Slower. We're Working as fast as we can ;)");
      }
    }

    /// <summary>
    /// The map window is hidden rather than closed, so it is reused, and it gets the current root
    /// each time.
    /// </summary>
    public void show_map(bool show)
    {
      world_map_.root = root_;
      world_map_.Visibility = show ? Visibility.Visible : Visibility.Hidden;
      if (show)
        common_util.bring_to_fg(world_map_);
    }

    /// <summary>
    /// Map callback: hides the map, limits the filter to the given guids and reapplies it across
    /// all folders.
    /// </summary>
    private void view_on_photawe(List<string> guids)
    {
      show_map(false);
      view_in_photawe = just_notify.complete;
      filter.raw_filter.match_guids(guids);
      filter.reapply_to_all_folders();
    }

    public void go_to_location(gps_coordinate gps)
    {
      world_map_.go_to_location(gps);
      show_map(true);
    }

    /// <summary>
    /// While the scrollbar is dragged, layout uses the fast method. Pictures without an image show
    /// their index, and in debug builds every picture does.
    /// </summary>
    public void on_start_drag_scroll()
    {
      scrolling_via_bar_ = true;
      foreach (picture_ctrl_item p in pics)
      {
        if (p.image_source == null || common_util.is_debug)
          p.show_index = true;
      }
      update();
    }

    /// <summary>
    /// Clears the drag state and the indexes but does not lay out again itself.
    /// </summary>
    public void on_end_drag_scroll()
    {
      scrolling_via_bar_ = false;
      foreach (picture_ctrl_item p in pics)
      {
        p.show_index = false;
      }
    }

    /// <summary>
    /// Snapshots the selected pictures on the UI thread, shows the window at once and copies the
    /// files on a thread-pool task.
    /// </summary>
    public void to_facebook()
    {
      var pics = this.pics;
      var sel = get_sel_indexes().Select(i => pics[i]).ToList();
      facebook_window.inst.Show();
      Task.Run(() =>
      {
        copy_files_to_facebook_dir(sel);
      });
    }

    public void to_twitter()
    {
      var pics = this.pics;
      var sel = get_sel_indexes().Select(i => pics[i]).ToList();
      twitter_window.inst.Show();
      Task.Run(() =>
      {
        copy_files_to_twitter_dir(sel);
      });
    }

    /// <summary>
    /// Empties the share directory first, ignoring any failure to list or delete. The window is
    /// told on the UI thread once copying is done.
    /// </summary>
    private void copy_files_to_facebook_dir(List<picture_ctrl_item> sel)
    {
      try
      {
        foreach (var file in Directory.EnumerateFiles(picture_dirs.inst.facebook_dir))
        {
          File.Delete(file);
        }
      }
      catch
      {
      }
      common_util.copy_files_to_dir(sel.Select(p => p.extra.full_name), picture_dirs.inst.facebook_dir);

      dispatcher_.Invoke(() =>
      {
        facebook_window.inst.on_files_copied_to_dir();
      }, DispatcherPriority.Normal);
    }

    private void copy_files_to_twitter_dir(List<picture_ctrl_item> sel)
    {
      try
      {
        foreach (var file in Directory.EnumerateFiles(picture_dirs.inst.twitter_dir))
        {
          File.Delete(file);
        }
      }
      catch
      {
      }
      common_util.copy_files_to_dir(sel.Select(p => p.extra.full_name), picture_dirs.inst.twitter_dir);

      dispatcher_.Invoke(() =>
      {
        twitter_window.inst.on_files_copied_to_dir();
      }, DispatcherPriority.Normal);
    }

    /// <summary>
    /// Each tuple pairs a source picture with an output path. The same path means the effect was
    /// applied in place; a different path means a copy was made. Cache entries, write times and
    /// parent links are updated accordingly.
    /// </summary>
    public void after_apply_effects(IReadOnlyList<Tuple<picture_ctrl_item, string>> applied_to, bool with_backup)
    {
      bool applied_to_main = false;
      foreach (Tuple<picture_ctrl_item, string> p in applied_to)
      {
        // Compared without regard to case.
        bool is_same = p.Item1.extra.full_name.ToLower() == p.Item2.ToLower();
        if (is_same)
          applied_to_main = true;

        var prev_writetime = p.Item1.extra.write_time;

        // this will cause the picture_cache_info to load the same item.
        p.Item1.extra.cache.is_backup = true;
        if (is_same) // just a new pic created
        {
          picture_cache.picture_cache_collection.inst.force_save(p.Item1.extra.cache.guid, p.Item1.extra.cache);
        }
        else
        {
          picture_cache.picture_cache_collection.inst.force_save(p.Item1.extra.full_name, p.Item1.extra.cache); // otherwise picture_info returns the same info
        }

        try
        {
          // The output keeps the source's previous write time only for an in-place result without
          // backup; otherwise it is set 100 ms later.
          new FileInfo(p.Item2).LastWriteTime = (is_same && !with_backup) ? prev_writetime :
            prev_writetime.AddMilliseconds(100);
        }
        catch (Exception) // can happen in linux
        {
          logger.Error("could not set pic writetime " + p.Item2);
        }
        if (is_same) // just a new pic created
        {
          extra_info info = p.Item1.extra;
          // same file - new effect applied - new cacheable_info will be created
          picture_cache.picture_cache_collection.inst.file_info_fully_computed(p.Item1.extra.full_name).full_info_computed = false;
          picture_cache.picture_cache_collection.inst.file_info_fully_computed(p.Item1.extra.full_name);
          p.Item1.extra = picture_settings.inst.reload_picture_info(p.Item2);
          p.Item1.extra.parent_guid = info.cache.guid;
        }
        else
        {
          picture_cache.picture_cache_collection.inst.file_info_fully_computed(p.Item2);
          picture_settings.inst.picture_info(p.Item2).parent_guid = p.Item1.extra.cache.guid;
        }
      }
      // When only copies were made, originals are mapped to copies and the filter is forced to the
      // copies' guids. An in-place result clears both. ToDictionary throws if one original appears
      // twice.
      if(!applied_to_main)
      {
        effect_copies_ = applied_to.ToDictionary(a => a.Item1.extra.full_name, a => a.Item2);
        filter.raw_filter.force_guids(
          applied_to.Select(p => picture_cache.picture_cache_collection.inst.file_info(p.Item2).guid).ToList());
      }
      else
      {
        effect_copies_ = new Dictionary<string, string>();
        filter.raw_filter.force_guids(new List<string>());

      }
      // The cache is saved on a thread-pool task, so this method returns without waiting.
      Task.Run(() => { picture_cache.picture_cache_collection.inst.save_sync(); });
    }

    /// <summary>
    /// Clears the pins on the current list and in the stored picture settings.
    /// </summary>
    public void unpin_all()
    {
      foreach (var p in pics)
      {
        p.is_pinned = false;
      }
      picture_settings.inst.unpin_all();
    }
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name when setters call this without an
    /// argument.
    /// </summary>
    [brinorix.Annotations.NotifyPropertyChangedInvocator]
    protected virtual void on_property_changed([System.Runtime.CompilerServices
                                                    .CallerMemberName] string property_name = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
    }
  }
}
