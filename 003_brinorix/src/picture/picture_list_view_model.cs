/*
 * Keeps a WPF picture list view in step with a picture_list_positioner, which does the layout,
 * selection, filtering and scrolling work. set_positioner must run first, since most members use
 * positioner_ directly. After that, each positioner change comes through
 * positioner_property_change and is copied into a matching property here. That property's setter
 * then raises this object's own PropertyChanged. The scroll bar position (scroll_idx) and the
 * first shown picture (first_pic_index) are converted into each other through scroll_step(). The
 * positioner's scrolling_via_bar flag decides which of the two drives the other. Copy and cut put
 * picture file paths on the system clipboard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using common;
using common.picture;
using common.util;
using log4net;
using brinorix.Annotations;

namespace brinorix.picture {
internal class picture_list_view_model : INotifyPropertyChanged {
  public event PropertyChangedEventHandler PropertyChanged;
  private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

  /// <summary>
  /// Null until set_positioner runs; members that use it without ?. need that call to have happened
  /// first.
  /// </summary>
  private picture_list_positioner positioner_;
  /// <summary>
  /// Counted in scroll steps, not pictures; see the max_pic_index case below.
  /// </summary>
  private int max_scroll_idx_;
  private int pics_per_page_;
  /// <summary>
  /// Local copy of the positioner's first_pic_index, kept here so the scroll bar can be updated
  /// from it.
  /// </summary>
  private int first_pic_index_;

  public picture_list_view_model() { }

  // this sets the positioner as property changed, the picture positioner tells this page px/py for each picture to show, also which page we are on
  public void set_positioner(picture_list_positioner positioner) {
    positioner_ = positioner;
    // Copied at once, because the subscription on the next line only reports later changes.
    observable_pics = positioner_.observable_pics;
    positioner_.PropertyChanged += positioner_property_change;
  }

  /// <summary>
  /// Property names not listed in the switch are ignored; each case goes through a local setter, so
  /// bindings are notified only when a value really changes.
  /// </summary>
  private void positioner_property_change(object sender, PropertyChangedEventArgs e) {
    switch (e.PropertyName) {
      case "selection":
        logger.Debug("selection changed");
        break;
      case "observable_pics":
        observable_pics = positioner_.observable_pics;
        break;
      case "max_pic_index":
        // Ceiling division so the last partial step is still reachable, e.g. max_pic_index 25 with
        // step 8 gives (25+7)/8 = 4.
        max_scroll_idx = (positioner_.max_pic_index + scroll_step() - 1)/scroll_step();
        break;
      case "zooming_show_rect":
        // Split into four plain doubles so XAML can bind each edge of the rectangle on its own.
        zooming_left = positioner_.zooming_show_rect.Left;
        zooming_top = positioner_.zooming_show_rect.Top;
        zooming_width = positioner_.zooming_show_rect.Width;
        zooming_height = positioner_.zooming_show_rect.Height;
        break;
      case "is_working":
        is_working = positioner_.is_working;
        break;
      case "pics_per_page":
        pics_per_page = positioner_.pics_per_page;
        break;
      case "first_pic_index":
        first_pic_index = positioner_.first_pic_index;
        break;
      case "single_pic_mode":
        // In single picture mode the scroll bar is hidden, not collapsed, so the layout keeps its
        // space.
        scroll_visibility = positioner_.single_pic_mode ? Visibility.Hidden : Visibility.Visible;
        break;
    }
  }

  public void reload_images() {
    if (positioner_ == null) {
      return;
    }
    positioner_.on_reload();
  }

  // the number of pictures that we scroll down
  private int scroll_step() {
    // One step is two first-row widths, e.g. 4 pictures per row gives 8; with no positioner, or a
    // result of 0 or less, it is 1, so the divisions that use it never divide by zero.
    return Math.Max(positioner_?.pics_per_first_row*2 ?? 1, 1);
  }

  public void set_size(double width, double height) {
    // A height of zero or less is ignored, as happens before the view is laid out; width is passed
    // on unchecked.
    if (height <= 0 || positioner_ == null) {
      return;
    }
    positioner_.update_size_and_location(width, height);
  }

  // sets the list of pictures that will be displayed
  private ObservableCollection<picture_ctrl_item> observable_pics_ = new ObservableCollection<picture_ctrl_item>();
  public ObservableCollection<picture_ctrl_item> observable_pics {
    get { return observable_pics_; }
    set {
      observable_pics_ = value;
      // Raises the change even when the same collection instance is set again.
      on_property_changed();
    }
  }

  public bool has_keyboard_focus {
    get { return positioner_?.has_keyboard_focus ?? false; }
    set {
      if (positioner_ != null) {
        positioner_.has_keyboard_focus = value;
      }
    }
  }

  public picture_ctrl_item main_picture => positioner_?.main_picture;

  /// <summary>
  /// With no positioner the lifted comparison null &gt; 0 is false.
  /// </summary>
  public bool show_picture_details => positioner_?.extra_main_pic_size > 0;

  public double width => positioner_.width;
  public double height => positioner_.height;

  // large picture mode
  public int max_scroll_idx {
    get { return max_scroll_idx_; }
    set {
      if (max_scroll_idx_ == value) {
        return;
      }
      max_scroll_idx_ = value;
      on_property_changed();
    }
  }

  // large picture mode
  public int pics_per_page {
    get { return pics_per_page_; }
    set {
      if (value == pics_per_page_) {
        return;
      }
      pics_per_page_ = value;
      on_property_changed();
    }
  }

  // large picture mode
  // the first picture index shown in this page
  public int first_pic_index {
    get { return first_pic_index_; }
    set {
      if (value == first_pic_index_) {
        return;
      }
      first_pic_index_ = value;
      on_property_changed();
      // While the user drags the bar, scroll_idx drives first_pic_index; pushing the value back
      // here would loop between the two setters.
      if (!positioner_.scrolling_via_bar) {
        first_pic_index_to_scroll();
      }
    }
  }

  public sort_type sort => positioner_?.sort;
  public grouping grouping => positioner_?.grouping;
  public bool? show_hidden_files => positioner_.filter.raw_filter.show_hidden_files;

  /// <summary>
  /// An index at or past Count gives null instead of throwing.
  /// </summary>
  public picture_ctrl_item picture(int idx) {
    var items = positioner_.pics;
    if (idx >= items.Count) {
      return null;
    }
    return items[idx];
  }
  /// <summary>
  /// Getter and setter for the single selected index, written as two overloads.
  /// </summary>
  public int single_sel() => positioner_.get_single_sel_idx();
  public void single_sel(int sel) => positioner_.set_single_sel_idx(sel);

  public List<int> sel_indexes() => positioner_.get_sel_indexes();

  public void after_hide() {
    after_hide_or_del();
    // Only hiding refreshes the title; delete leaves it unchanged.
    success.inst.notify_msg = "Pictures have been Hidden. You can Undo this action";
    positioner_.update_title();
  }

  public void after_del() {
    after_hide_or_del();
    success.inst.notify_msg = "Pictures have been Deleted. You can Undo this action";
  }

  private void after_hide_or_del() {
    // Shared by hide and delete: the filter is forced to run again, then the positioner applies
    // it, so the changed files leave the list.
    positioner_.filter.force_reapply();
    positioner_.reapply_filter();
  }

  private bool is_working_ = false;

  public bool is_working {
    get { return is_working_; }
    set {
      if (value == is_working_) {
        return;
      }
      is_working_ = value;
      on_property_changed();
    }
  }

  private Visibility scroll_visibility_ = Visibility.Visible;

  // large picture mode
  public Visibility scroll_visibility {
    get { return scroll_visibility_; }
    set {
      if (scroll_visibility_ == value) {
        return;
      }
      scroll_visibility_ = value;
      on_property_changed();
    }
  }

  private int scroll_idx_;

  // large picture mode
  public int scroll_idx {
    get { return scroll_idx_; }
    set {
      if (scroll_idx_ == value) {
        return;
      }
      scroll_idx_ = value;
      on_property_changed();
      // Mirror of first_pic_index: bar moves only become a picture position while
      // scrolling_via_bar is set, which stops the two setters from feeding each other.
      if (positioner_.scrolling_via_bar) {
        scroll_to_first_pic_index();
      }
    }
  }

  // zooming into picture
  private double zooming_left_;
  public double zooming_left {
    get { return zooming_left_; }
    set {
      if (zooming_left_ == value) {
        return;
      }
      zooming_left_ = value;
      on_property_changed();
    }
  }

  // zooming into picture
  private double zooming_top_;

  public double zooming_top {
    get { return zooming_top_; }
    set {
      if (zooming_top_ == value) {
        return;
      }
      zooming_top_ = value;
      on_property_changed();
    }
  }

  // zooming into picture
  private double zooming_width_;

  public double zooming_width {
    get { return zooming_width_; }
    set {
      if (zooming_width_ == value) {
        return;
      }
      zooming_width_ = value;
      on_property_changed();
    }
  }

  // zooming into picture
  private double zooming_height_;

  public double zooming_height {
    get { return zooming_height_; }
    set {
      if (zooming_height_ == value) {
        return;
      }
      zooming_height_ = value;
      on_property_changed();
    }
  }

  // zooming into picture
  private double zooming_src_left_;

  public double zooming_src_left {
    get { return zooming_src_left_; }
    set {
      if (zooming_src_left_ == value) {
        return;
      }
      zooming_src_left_ = value;
      on_property_changed();
    }
  }

  // zooming into picture
  private double zooming_src_top_;

  public double zooming_src_top {
    get { return zooming_src_top_; }
    set {
      if (zooming_src_top_ == value) {
        return;
      }
      zooming_src_top_ = value;
      on_property_changed();
    }
  }

  // zooming into picture
  private double zooming_src_width_;

  public double zooming_src_width {
    get { return zooming_src_width_; }
    set {
      if (zooming_src_width_ == value) {
        return;
      }
      zooming_src_width_ = value;
      on_property_changed();
    }
  }

  // zooming into picture
  private double zooming_src_height_;

  public double zooming_src_height {
    get { return zooming_src_height_; }
    set {
      if (zooming_src_height_ == value) {
        return;
      }
      zooming_src_height_ = value;
      on_property_changed();
    }
  }

  // zooming into picture
  private bool is_zooming_and_hovering_main_pic_;
  public bool is_zooming_and_hovering_main_pic {
    get { return is_zooming_and_hovering_main_pic_; }
    set {
      if (is_zooming_and_hovering_main_pic_ == value) {
        return;
      }
      is_zooming_and_hovering_main_pic_ = value;
      on_property_changed();
    }
  }

  // large picture mode
  private void scroll_to_first_pic_index() {
    // e.g. scroll_idx 3 with step 8 sets the positioner's first picture to 24; the positioner then
    // reports it back through first_pic_index.
    positioner_.first_pic_index = scroll_idx*scroll_step();
  }

  // large picture mode
  private void first_pic_index_to_scroll() {
    // e.g. first_pic_index 5 with step 8 gives 0; it is raised to 1 below so the bar leaves the
    // top whenever the first picture is not shown.
    var idx = first_pic_index/scroll_step();
    if (idx == 0 && first_pic_index > 0) {
      idx = 1;
    }
    scroll_idx = idx;
  }

  public void on_scroll(ScrollEventType event_type) {
    // EndScroll and ThumbTrack only start or end drag scrolling and keep action at nothing;
    // unlisted event types do nothing at all.
    picture_action_type action = picture_action_type.nothing;
    switch (event_type) {
      case ScrollEventType.EndScroll:
        positioner_.on_end_drag_scroll();
        break;
      case ScrollEventType.First:
        action = picture_action_type.move_home;
        break;
      case ScrollEventType.LargeDecrement:
        action = picture_action_type.move_pageup;
        break;
      case ScrollEventType.LargeIncrement:
        action = picture_action_type.move_pagedown;
        break;
      case ScrollEventType.Last:
        action = picture_action_type.move_end;
        break;
      case ScrollEventType.SmallDecrement:
        action = picture_action_type.scroll_up;
        break;
      case ScrollEventType.SmallIncrement:
        action = picture_action_type.scroll_down;
        break;
      case ScrollEventType.ThumbTrack:
        positioner_.on_start_drag_scroll();
        logger.Debug("scroll " + event_type);
        break;
    }
    // try animation first
    if (action != picture_action_type.nothing) {
      // If try_animate returns false, the same action is done at once through on_action.
      if (!positioner_.try_animate(action)) {
        positioner_.on_action(action);
      }
    }
  }

  public void on_slideshow_change_ms(int ms) => positioner_.on_slideshow_ms(ms);

  /// <summary>
  /// The positioner gets null from watch_for_cut here, while do_cut passes the cut names.
  /// </summary>
  public void do_copy(List<picture_ctrl_item> pics) {
    var paths = new StringCollection();
    // full_name from each picture's extra data is what goes on the clipboard.
    var names = pics.Select(p => p.extra.full_name);
    foreach (var name in names) {
      paths.Add(name);
    }
    Clipboard.SetFileDropList(paths);
    positioner_.watch_for_cut(null);
    success.inst.notify_msg = "Photos have been Copied to Clipboard. You can Paste them to any folder you want, in My Computer.";
  }

  public void do_cut(List<picture_ctrl_item> pics) {
    // names is a deferred Select query; watch_for_cut receives the query itself, which re-reads
    // pics each time it is enumerated.
    var names = pics.Select(p => p.extra.full_name);
    var paths = new StringCollection();
    foreach (var name in names) {
      paths.Add(name);
    }
    cut_to_clipboard(paths);
    positioner_.watch_for_cut(names);
    success.inst.notify_msg = "Photos have been Cut to Clipboard. You can Paste them to any folder you want, in My Computer.";
  }

  // The files go on the clipboard marked as a move (the folder menu's cuts use this too).
  public static void cut_to_clipboard(StringCollection paths) {
    byte[] moveEffect = new byte[] {2, 0, 0, 0};
    var dropEffect = new MemoryStream();
    dropEffect.Write(moveEffect, 0, moveEffect.Length);

    // One DataObject carries both the drop effect stream and the file list, so a paste sees them
    // together.
    var data = new DataObject("Preferred DropEffect", dropEffect);
    data.SetFileDropList(paths);
    // The clipboard is cleared first, so no earlier formats stay next to the new data.
    Clipboard.Clear();
    // Passing true keeps the data on the clipboard after the application exits.
    Clipboard.SetDataObject(data, true);
  }

  [NotifyPropertyChangedInvocator]
  protected virtual void on_property_changed([CallerMemberName] string property_name = null) {
    // CallerMemberName fills in the calling setter's name, which is how every property above
    // raises its own change.
    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
  }
}
}
