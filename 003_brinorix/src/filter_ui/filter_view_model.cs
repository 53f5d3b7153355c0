/*
 * Backs the filter dialog with a working copy of a filter, which the dialog edits without touching
 * the applied one. set_filter must come first: it copies the applied filter in, clamps its dates
 * to the pictures' day span and records what was shown. Each public setter writes into the copy,
 * raises PropertyChanged and marks the counts stale. A timer in the window calls refresh, which
 * recounts only when the counts are stale. apply writes the copy back and re-filters every folder,
 * while clear empties the applied filter; tri-state criteria reach the view as indices 0 (true), 1
 * (false) and 2 (no constraint).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using brinorix.Annotations;
using common;
using common.filter;

namespace brinorix.filter_ui
{
  internal class filter_view_model : INotifyPropertyChanged {
    /// <summary>
    /// Call this before any other member. Until then applied_filter_ is null, so apply and clear
    /// would dereference null and the counts stay blank.
    /// </summary>
    public void set_filter(applied_filter filt) {
      applied_filter_     = filt;
      filter raw          = filt.raw_filter;
      // Starts from the applied filter, so apply() keeps what the dialog does not edit
      // (important, pinned, selection only, the map's selection).
      filter_.copy_from(raw);
      // The earliest and latest picture times, truncated to midnight by .Date. They become the
      // span used for clamping here and for normalising in apply.
      var(min, max)       = filt.min_max_timewise_pic();
      default_min_        = min.Date;
      default_max_        = max.Date; ;
      min_date_time       = raw.min_date_time;
      max_date_time       = raw.max_date_time;
      // An unbounded saved filter (MinValue to MaxValue) therefore shows the first and last
      // picture day. A saved range that lies inside the span is shown unchanged.
      if (min_date_time < default_min_)
        min_date_time = default_min_;
      if (max_date_time > default_max_)
        max_date_time = default_max_;
      (shown_min_, shown_max_) = (min_date_time, max_date_time);
      tags_filter_string  = raw.tags_filter_string;
      // Tri-state values become indices: true 0, false 1, null 2.
      has_tags_index      = bool_to_int(raw.has_tags);
      notes               = raw.comments;
      has_notes_index     = bool_to_int(raw.has_comments);
      rating_min          = raw.rating_min;
      rating_max          = raw.rating_max;
      has_only_heart_index         = bool_to_int(raw.only_heart);
      show_hidden_files_index = bool_to_int(raw.show_hidden_files);
      // A size index is the enum's underlying integer, and the index setters cast it back
      // unchanged.
      file_size_index     = (int) raw.file_size;
      picture_size_index  = (int) raw.picture_size;
      autocomplete_tags   = filt.autocomplete_tags_for_all_items;
      // filter_ already held the applied values, so the setters above mostly raised nothing.
      on_property_changed(string.Empty);
      // Marks the counts stale so the first refresh tick fills them in.
      needs_reapply_      = true;
    }

    /// <summary>
    /// Working copy that the dialog edits; apply copies it into the applied filter's raw filter.
    /// </summary>
    private filter filter_       = new filter();
    private applied_filter applied_filter_;
    /// <summary>
    /// The count fields hold display text and stay empty until a count is known.
    /// </summary>
    private string tags_string_count_ = "";
    private string has_tags_count_    = "";
    private string notes_count_       = "";
    private string has_notes_count_   = "";
    private string rating_count_      = "";
    private string only_heart_count_  = "";
    private string show_hidden_files_count_ = "";
    private string date_time_count_   = "";
    private string file_size_count_   = "";
    private string picture_size_count_ = "";
    private int filtered_pics_count_ = 0;
    private bool still_caching_ = false;
    private bool needs_reapply_ = false;
    /// <summary>
    /// Placeholders until set_filter replaces them with the pictures' day span.
    /// </summary>
    private DateTime default_min_ = DateTime.MinValue;
    private DateTime default_max_ = DateTime.MaxValue;
    // the dates set_filter showed: apply() leaves the filter's dates alone while they are unchanged
    private DateTime shown_min_, shown_max_;
    private IReadOnlyList<string> autocomplete_tags_ = new List<string>();

    /// <summary>
    /// Maps a tri-state to an index: true 0, false 1, null 2. int_to_bool reverses the mapping and
    /// treats any other index as null as well.
    /// </summary>
    private int bool_to_int(bool? b) {
      if (b == true)
        return 0;
      if (b == false)
        return 1;
      return 2;
    }

    private bool? int_to_bool(int i) {
      switch (i) {
        case 0:
          return true;
        case 1:
          return false;
        case 2:
          return null;
      }

      return null;
    }

    /// <summary>
    /// Commits the working copy and re-filters every folder. A date bound at or beyond the picture
    /// span is stored as MinValue/MaxValue. This keeps the saved filter from pinning the range to
    /// the pictures present now.
    /// Dates not edited stay as they were (several date: criteria too); a date: typed in the box
    /// replaces them.
    /// </summary>
    public void apply() {
      // Compared before the normalisation below. That step rewrites filter_'s dates, which would
      // make them differ from shown_min_ and shown_max_ even when the user changed nothing.
      bool dates_edited = min_date_time != shown_min_ || max_date_time != shown_max_;
      // Example: pictures span days D1 to D2. An untouched minimum of D1 is saved as MinValue,
      // while a minimum moved to a later day is kept as it is.
      if (filter_.min_date_time <= default_min_)
        filter_.min_date_time = DateTime.MinValue;
      if (filter_.max_date_time >= default_max_)
        filter_.max_date_time = DateTime.MaxValue;
      // The typed text is read after the other criteria, so criteria typed in the box win.
      var typed = filter_.tags_filter_string;
      // Parses the typed text on its own to see whether it holds a date bound. If it does, the
      // dialog's dates are reset to unbounded, so the typed dates are the only date bounds left.
      var typed_filter = new filter { friendly_filter_string = typed };
      if (typed_filter.min_date_time != DateTime.MinValue || typed_filter.max_date_time != DateTime.MaxValue)
        filter_.copy_dates_from(new filter());
      else if (!dates_edited)
        filter_.copy_dates_from(applied_filter_.raw_filter);
      // The typed text moves out of the tags field and is appended to the end of the friendly
      // string. Trim drops the joining space when either side is empty; for example, "" and "x"
      // give "x".
      filter_.tags_filter_string = "";
      filter_.friendly_filter_string = (filter_.friendly_filter_string + " " + typed).Trim();
      applied_filter_.raw_filter.copy_from(filter_);
      applied_filter_.raw_filter.friendly_filter_string = filter_.formatted_filter_string;
      // Re-filters with the committed criteria; the window closes right after.
      applied_filter_.reapply_to_all_folders();
    }

    /// <summary>
    /// Empties the applied filter itself and re-filters. The working copy is left as it is, since
    /// the window closes next.
    /// </summary>
    public void clear() {
      applied_filter_.raw_filter.clear();
      applied_filter_.reapply_to_all_folders();
    }
    
    /// <summary>
    /// The equality guard in this and the following setters stops repeated notifications and keeps
    /// the counts from being marked stale when nothing changed.
    /// </summary>
    public string tags_filter_string {
      get { return filter_.tags_filter_string; }
      set {
        if (filter_.tags_filter_string == value)
          return;
        filter_.tags_filter_string = value;
        on_property_changed();
        needs_reapply_ = true;
      }
    }

    /// <summary>
    /// Private tri-state behind has_tags_index. Its setter raises PropertyChanged for "has_tags"
    /// and marks the counts stale, and the index setter then raises the change for its own name.
    /// </summary>
    private bool? has_tags {
      get { return filter_.has_tags; }
      set {
        if (has_tags == value)
          return;
        filter_.has_tags = value;
        on_property_changed();
        needs_reapply_   = true;
      }
    }

    public int has_tags_index {
      get { return bool_to_int(has_tags); }
      set {
        if (bool_to_int(has_tags) == value)
          return;
        has_tags = int_to_bool(value);
        on_property_changed();
      }
    }

    public string notes {
      get { return filter_.comments; }
      set {
        if (notes == value)
          return;
        filter_.comments = value;
        on_property_changed();
        needs_reapply_   = true;
      }
    }

    private bool? has_notes {
      get { return filter_.has_comments; }
      set {
        if (has_notes == value)
          return;
        filter_.has_comments = value;
        on_property_changed();
        needs_reapply_   = true;
      }
    }

    public int has_notes_index {
      get { return bool_to_int(has_notes); }
      set {
        if (bool_to_int(has_notes) == value)
          return;
        has_notes = int_to_bool(value);
        on_property_changed();
      }
    }

    public int rating_min {
      get { return filter_.rating_min; }
      set {
        if (filter_.rating_min == value)
          return;
        filter_.rating_min = value;
        on_property_changed();
        needs_reapply_   = true;
      }
    }

    public int rating_max {
      get { return filter_.rating_max; }
      set {
        if (filter_.rating_max == value)
          return;
        filter_.rating_max = value;
        on_property_changed();
        needs_reapply_   = true;
      }
    }

    private bool? only_heart {
      get { return filter_.only_heart; }
      set {
        if (filter_.only_heart == value)
          return;
        filter_.only_heart = value;
        on_property_changed();
        needs_reapply_   = true;
      }
    }

    public int has_only_heart_index {
      get { return bool_to_int(only_heart); }
      set {
        if (bool_to_int(only_heart) == value)
          return;
        only_heart = int_to_bool(value);
        on_property_changed();
      }
    }

    private bool? show_hidden_files {
      get { return filter_.show_hidden_files; }
      set {
        if (filter_.show_hidden_files == value)
          return;
        filter_.show_hidden_files = value;
        on_property_changed();
        needs_reapply_ = true;
      }
    }

    public int show_hidden_files_index {
      get { return bool_to_int(filter_.show_hidden_files); }
      set {
        if (bool_to_int(show_hidden_files) == value)
          return;
        show_hidden_files = int_to_bool(value);
        on_property_changed();
      }
    }

    /// <summary>
    /// set_filter assigns these before clamping, so a clamped date raises its own change. apply
    /// later compares them with shown_min_ and shown_max_.
    /// </summary>
    public DateTime min_date_time {
      get { return filter_.min_date_time; }
      set {
        if (filter_.min_date_time == value)
          return;
        filter_.min_date_time = value;
        on_property_changed();
        needs_reapply_   = true;
      }
    }
    public DateTime max_date_time {
      get { return filter_.max_date_time; }
      set {
        if (filter_.max_date_time == value)
          return;
        filter_.max_date_time = value;
        on_property_changed();
        needs_reapply_   = true;
      }
    }

    private filter.file_size_type file_size {
      get { return filter_.file_size; }
      set {
        if (filter_.file_size == value)
          return;
        filter_.file_size = value;
        on_property_changed();
        needs_reapply_   = true;
      }
    }
    private filter.picture_size_type picture_size {
      get { return filter_.picture_size; }
      set {
        if (filter_.picture_size == value)
          return;
        filter_.picture_size = value;
        on_property_changed();
        needs_reapply_   = true;
      }
    }

    /// <summary>
    /// Unlike the tri-state indices, this setter has no equality check. Every assignment raises
    /// PropertyChanged and marks the counts stale, even when the size is unchanged.
    /// </summary>
    public int file_size_index {
      get { return (int) file_size; }
      set {
        file_size = (filter.file_size_type) value;
        on_property_changed();
        needs_reapply_   = true;
      }
    }

    public int picture_size_index {
      get { return (int) picture_size; }
      set {
        picture_size = (filter.picture_size_type) value;
        on_property_changed();
        needs_reapply_   = true;
      }
    }

    /// <summary>
    /// Number of pictures that pass all of the dialog's criteria together; it is -1 when no applied
    /// filter is set.
    /// </summary>
    public int filtered_pics_count {
      get { return filtered_pics_count_; }
      set {
        if (filtered_pics_count_ == value)
          return;
        filtered_pics_count_ = value;
        on_property_changed();
      }
    }

    /// <summary>
    /// Per-criterion counts as text, filled in by reapply_filter.
    /// </summary>
    public string tags_string_count {
      get { return tags_string_count_; }
      set {
        if (tags_string_count_ == value)
          return;
        tags_string_count_ = value;
        on_property_changed();
      }
    }

    public string has_tags_count {
      get { return has_tags_count_; }
      set {
        if (has_tags_count_ == value)
          return;
        has_tags_count_ = value;
        on_property_changed();
      }
    }

    public string has_notes_count {
      get { return has_notes_count_; }
      set {
        if (has_notes_count_ == value)
          return;
        has_notes_count_ = value;
        on_property_changed();
      }
    }

    public string rating_count {
      get { return rating_count_; }
      set {
        if (rating_count_ == value)
          return;
        rating_count_ = value;
        on_property_changed();
      }
    }

    public string only_heart_count {
      get { return only_heart_count_; }
      set {
        if (only_heart_count_ == value)
          return;
        only_heart_count_ = value;
        on_property_changed();
      }
    }

    public string show_hidden_files_count {
      get { return show_hidden_files_count_; }
      set {
        if (show_hidden_files_count_ == value)
          return;
        show_hidden_files_count_ = value;
        on_property_changed();
      }
    }

    public string date_time_count {
      get { return date_time_count_; }
      set {
        if (date_time_count_ == value)
          return;
        date_time_count_ = value;
        on_property_changed();
      }
    }

    public string file_size_count {
      get { return file_size_count_; }
      set {
        if (file_size_count_ == value)
          return;
        file_size_count_ = value;
        on_property_changed();
      }
    }

    public string picture_size_count {
      get { return picture_size_count_; }
      set {
        if (picture_size_count_ == value)
          return;
        picture_size_count_ = value;
        on_property_changed();
      }
    }

    public string notes_count {
      get { return notes_count_; }
      set {
        if (notes_count_ == value)
          return;
        notes_count_ = value;
        on_property_changed();
      }
    }

    /// <summary>
    /// Notifies only when a different list instance is assigned; a new list with equal contents
    /// still notifies.
    /// </summary>
    public IReadOnlyList<string> autocomplete_tags {
      get { return autocomplete_tags_; }
      set {
        if (autocomplete_tags_== value)
          return;
        autocomplete_tags_ = value;
        on_property_changed();
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    [NotifyPropertyChangedInvocator]
    protected virtual void on_property_changed([System.Runtime.CompilerServices.CallerMemberName] string property_name = null) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
    }

    public bool still_caching {
      get { return still_caching_; }
      set {
        if (value == still_caching_)
          return;
        still_caching_ = value;
        on_property_changed();
      }
    }

    /// <summary>
    /// Called by the window's timer. Any number of edits between two ticks costs only one recount.
    /// </summary>
    public void refresh() {
      if (needs_reapply_) {
        needs_reapply_ = false;
        reapply_filter();
      }
    }

    /// <summary>
    /// Each block counts the pictures that one criterion alone would pass, using an otherwise fresh
    /// filter, so each count is independent of the other criteria. The last block combines only the
    /// criteria this dialog edits. The other parts of filter_ are left out of the total.
    /// </summary>
    private void reapply_filter() {
      {
        filter f                    = new filter();
        f.tags_filter_string        = tags_filter_string;
        tags_string_count           = count_text(get_filter_pics_count(f));
      }
      {
        filter f                    = new filter();
        f.has_tags                  = has_tags;
        has_tags_count              = count_text(get_filter_pics_count(f));
      }
      {
        filter f                    = new filter();
        f.comments                  = notes;
        notes_count                 = count_text(get_filter_pics_count(f));
      }
      {
        filter f                    = new filter();
        f.has_comments              = has_notes;
        has_notes_count             = count_text(get_filter_pics_count(f));
      }
      {
        // The two rating bounds form one criterion, and so do the two dates below.
        filter f                    = new filter();
        f.rating_min                = rating_min;
        f.rating_max                = rating_max;
        rating_count                = count_text(get_filter_pics_count(f));
      }
      {
        filter f                    = new filter();
        f.only_heart                = only_heart;
        only_heart_count            = count_text(get_filter_pics_count(f));
      }
      {
        filter f                    = new filter();
        f.show_hidden_files         = show_hidden_files;
        show_hidden_files_count     = count_text(get_filter_pics_count(f));
      }
      {
        filter f                    = new filter();
        f.min_date_time             = min_date_time;
        f.max_date_time             = max_date_time;
        date_time_count             = count_text(get_filter_pics_count(f));
      }
      {
        filter f                    = new filter();
        f.file_size                 = file_size;
        file_size_count             = count_text(get_filter_pics_count(f));
      }
      {
        filter f                    = new filter();
        f.picture_size              = picture_size;
        picture_size_count          = count_text(get_filter_pics_count(f));
      }
      {
        filter f                    = new filter();
        f.tags_filter_string        = tags_filter_string;
        f.has_tags                  = has_tags;
        f.comments                  = notes;
        f.has_comments              = has_notes;
        f.rating_min                = rating_min;
        f.rating_max                = rating_max;
        f.only_heart                = only_heart;
        f.show_hidden_files         = show_hidden_files;
        f.min_date_time             = min_date_time;
        f.max_date_time             = max_date_time;
        f.file_size                 = file_size;
        f.picture_size              = picture_size;
        filtered_pics_count         = get_filter_pics_count(f);
      }
    }

    /// <summary>
    /// A negative count, meaning no applied filter yet, becomes empty text rather than "-1".
    /// </summary>
    private string count_text(int count) {
      return count < 0 ? "" : $"{count}";
    }

    /// <summary>
    /// Returns -1 before set_filter; otherwise asks the applied filter for the number of pictures
    /// that pass f.
    /// </summary>
    private int get_filter_pics_count(filter f) {
      if (applied_filter_ == null)
        return -1;
      return applied_filter_.get_filtered_count_for_other_filter(f);
    }
  }
}
