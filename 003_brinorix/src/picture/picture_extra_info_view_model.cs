/*
 * Backs the extra-info panel shown beside the main picture with bindable properties: details,
 * tags, comments, rating, location and panel bounds, each raising PropertyChanged only when its
 * value changes. set_positioner must be called before any selection, tag, comment or focus work,
 * because those paths use positioner_ without a null check. A selection change reloads tags,
 * comments and autocomplete lists from the selected pictures, while set_main_pic refreshes the
 * per-picture details. User edits to tags and comments are written back to the selected pictures
 * unless pics_to_tags_and_comments_ marks the change as a load. Location names come from a cache,
 * and a background lookup is started on a miss.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using common;
using common.geotags;
using common.global_sett;
using common.picture;
using common.tags;
using common.util;

using brinorix.Annotations;



namespace brinorix.picture
{
	class picture_extra_info_view_model : INotifyPropertyChanged
	{
		private string width_height_ = "";
		public string width_height
		{
			get => width_height_;
			set
			{
				if ( width_height_ == value ) return;
				width_height_ = value;
				on_property_changed( nameof(width_height) );
			}
		}

		private string size_ = "";
		public string size
		{
			get => size_;
			set
			{
				if ( size_ == value ) return;
				size_ = value;
				on_property_changed( nameof(size) );
			}
		}

		private string friendly_date_ = "";
		public string friendly_date
		{
			get => friendly_date_;
			set
			{
				if ( friendly_date_ == value ) return;
				friendly_date_ = value;
				on_property_changed( nameof(friendly_date) );
			}
		}

		private string full_date_ = "";
		public string full_date
		{
			get => full_date_;
			set
			{
				if ( full_date_ == value ) return;
				full_date_ = value;
				on_property_changed( nameof(full_date) );
			}
		}

		private string name_ = "";
		public string name
		{
			get => name_;
			set
			{
				if ( name_ == value ) return;
				name_ = value;
				on_property_changed( nameof(name) );
			}
		}

		/// <summary>
		/// Computed on each read, not stored; set_main_pic raises its change notification whenever
		/// the main picture's full name differs from old_pic_name_.
		/// </summary>
		public string full_name => main_picture_ctrl_?.extra?.full_name ?? "";

		private string folder_ = "";
		public string folder
		{
			get => folder_;
			set
			{
				if ( folder_ == value ) return;
				folder_ = value;
				on_property_changed( nameof(folder) );
			}
		}

		private string tags_ = "";
		public string tags
		{
			get => tags_;
			set
			{
				if ( tags_ == value ) return;
				tags_ = value;
				on_property_changed( nameof(tags) );
				// The guard keeps loads from the selection from being written straight back; only
				// edits made while it is false reach tags_to_pics.
				if ( pics_to_tags_and_comments_ == false )
					tags_to_pics();
			}
		}

		public void enter_edit_on_tags()
		{
			// The suffix is appended with the guard raised, so it changes only the displayed text
			// and is never pushed to the pictures.
			string edit_hint = used_tags.inst.edit_myown_tags_suffix( tags );
			pics_to_tags_and_comments_ = true;
			tags += edit_hint;
			pics_to_tags_and_comments_ = false;
		}

		/// <summary>
		/// True while values are copied from pictures into tags or comments; both setters check it
		/// to skip writing back.
		/// </summary>
		private bool pics_to_tags_and_comments_ = false;

		private string comments_ = "";
		public string comments
		{
			get => comments_;
			set
			{
				if ( comments_ == value ) return;
				comments_ = value;
				on_property_changed( nameof(comments) );
				if ( pics_to_tags_and_comments_ == false )
					comments_to_pics();
			}
		}

		private bool has_focus_ = false;

		private bool has_auto_tags_ = false;

		private int prev_rating_ = 0;

		private int rating_ = 0;
		public int rating
		{
			get => rating_;
			set
			{
				if ( rating_ == value ) return;
				// A value of 1 is stored as 0; other values pass through, e.g. 7 stays 7. The
				// early return compares the raw value, so setting 1 while rating_ is 0 still runs
				// the rest.
				rating_ = value != 1 ? value : 0;
				// When not called from rating_max5, pushes the rating to the main item and derives
				// the star value. Example: 7 gives (7+1)/2 = 4 stars, 10 gives 5, and 2 gives 1,
				// which rating_max5 stores as 0.
				if ( !rating_is_already_set_ )
				{
					if ( main_picture_ctrl_?.extra != null )
					{
						// through the item, so the main picture's "n/10" follows
						main_picture_ctrl_.set_rating_and_favorite( rating_, false );
					}
					rating_is_already_set_ = true;
					rating_max5 = (rating + 1) / 2;
					rating_is_already_set_ = false;
				}
				on_property_changed( nameof(rating) );
			}
		}

		/// <summary>
		/// Raised while rating and rating_max5 update each other, so the inner setter skips its own
		/// write-back and counter-update and the two don't loop.
		/// </summary>
		bool rating_is_already_set_ = false;

		picture_list_positioner positioner_ = null;

		private int rating_max5_ = 0;
		public int rating_max5
		{
			get => rating_max5_;
			set
			{
				if ( value == rating_max5_ ) return;
				// Same rule as rating: one star is stored as 0.
				rating_max5_ = value != 1 ? value : 0;
				if ( !rating_is_already_set_ )
				{
					if ( main_picture_ctrl_?.extra != null )
					{
						// The five-star value is stored doubled, e.g. 3 stars becomes 6 on the
						// picture's 0..10 rating. Set on the selection as the keys and the toolbar's
						// stars do, so the thumbnails' rating badges follow.
						positioner_.set_rating_to_sel( rating_max5 * 2 );
					}
					// The flag stops rating from pushing to the item again and from recomputing
					// stars. Example: 4 stars sets rating to 8.
					rating_is_already_set_ = true;
					rating = rating_max5 * 2;
					rating_is_already_set_ = false;
				}
				on_property_changed( nameof(rating_max5) );
			}
		}

		public void resync()
		{
			// Re-reads the main picture's rating; the rating setter then writes it back to the
			// item and recomputes the stars, unless the value is unchanged.
			if ( main_picture_ctrl_ != null && main_picture_ctrl_.extra != null )
				rating = main_picture_ctrl_.extra.rating;
		}

		private bool is_editing_comments_ = false;

		public void set_positioner( picture_list_positioner positioner )
		{
			positioner_ = positioner;
			// Each call adds another handler, so calling this twice handles every positioner
			// change twice.
			positioner.PropertyChanged += positioner_property_changed;
		}

		public picture_extra_info_view_model()
		{
			// is_multi_sel has no equality check, so this assignment also fills own_tags_hint and
			// own_tags_tooltip with the single-selection texts.
			is_multi_sel = false;
			sett.inst.PropertyChanged += sett_property_changed;
		}

		private void sett_property_changed( object sender, System.ComponentModel.PropertyChangedEventArgs e )
		{
			switch ( e.PropertyName )
			{
			case nameof(sett.inst.extra_main_pic_size):
			{
				// A size of 0 hides the panel, so focus is dropped before the visibility is
				// recomputed.
				if ( sett.inst.extra_main_pic_size == 0 )
					has_focus = false;
				update_extra_info_visibility();
				break;
			}
			}
		}

		private void positioner_property_changed( object sender, System.ComponentModel.PropertyChangedEventArgs e )
		{
			switch ( e.PropertyName )
			{
			case nameof(positioner_.single_pic_mode):
			{
				update_extra_info_visibility();
				break;
			}
			case nameof(positioner_.selection):
			{
				// is_multi_sel must be set before the three updates, since each branches on it;
				// the guard keeps the loaded tags and comments from being written back.
				pics_to_tags_and_comments_ = true;
				is_multi_sel = positioner_.get_sel_indexes().Count > 1;
				update_tags();
				update_comments();
				update_autocomplete_tags();
				pics_to_tags_and_comments_ = false;
				break;
			}
			case nameof(positioner_.extra_info_rect):
			{
				// Each of the four setters notifies only when its own component changed.
				extra_info_x = positioner_.extra_info_rect.X;
				extra_info_y = positioner_.extra_info_rect.Y;
				extra_info_width = positioner_.extra_info_rect.Width;
				extra_info_height = positioner_.extra_info_rect.Height;
				break;
			}
			}
		}

		private void update_autocomplete_tags()
		{
			IReadOnlyList<string> all = used_tags.inst.all_autocomplete_myown_tags;

			// Offers every own tag, plus each tag returned for the selected pictures prefixed with
			// "!", which matches the negation syntax tags_to_pics handles.
			if ( is_multi_sel ) // list tags from intersection of picked tags
			{
				List<picture_ctrl_item> pics = positioner_.get_sel_indexes().Select( i => positioner_.pics[i] ).ToList();
				IReadOnlyList<string> intersection = used_tags.inst.get_autocomplete_myown_tags( pics );

				var list = new List<string>();
				list.AddRange( all );
				list.AddRange( intersection.Select( t => "!"+t ) );

				autocomplete_tags = list;
			}
			else
			{
				autocomplete_tags = all;
			}
		}

		IReadOnlyList<string> autocomplete_tags_ = new List<string>();
		public IReadOnlyList<string> autocomplete_tags
		{
			get => autocomplete_tags_;
			set
			{
				// Compares references, so assigning any new list notifies even when its contents
				// are equal.
				if ( autocomplete_tags_ == value ) return;
				autocomplete_tags_ = value;
				on_property_changed( nameof(autocomplete_tags) );
			}
		}

		private void update_tags()
		{
			if ( is_multi_sel ) // list tags from intersection of picked tags
			{
				var pics = positioner_.get_sel_indexes().Select( i => positioner_.pics[i] ).ToList();
				// The text box is emptied so typing adds tags; the tags common to all selected
				// pictures appear only as own_tags_hint, and when none are shared the hint keeps
				// the text is_multi_sel set.
				this.tags = "";
				IReadOnlyList<string> intersection = used_tags.inst.get_common_myown_tags( pics );
				if ( intersection.Count > 0 )
				{
					own_tags_hint = string.Join( " ", intersection );
				}
				
				this.auto_tags = "[Multiple Selection]";
			}
			else if ( positioner_.pics.Count > 0 && positioner_.get_single_sel_idx() >= 0) // list sel pic tags
			{
				picture_ctrl_item sel = positioner_.pics[positioner_.get_single_sel_idx()];
				this.tags = sel.extra.sorted_tags_string;
				this.comments = sel.extra.comments;
				this.auto_tags = main_picture_ctrl_?.auto_tags_string ?? "";
			}
			else
				this.tags = this.comments = auto_tags = "";
		}

		/// <summary>
		/// Comment text as last loaded or saved; cancel_comments restores it.
		/// </summary>
		string initial_comments_ = "";
		private void update_comments()
		{
			if ( is_multi_sel ) // if only one comment comment, list that
			{
				var pics = positioner_.get_sel_indexes().Select( i => positioner_.pics[i] ).ToList();
				// is_multi_sel means more than one selected index, so pics[0] exists. The comment
				// is shown only when every selected picture has the same one, otherwise the box is
				// empty.
				string first_comment = pics[0].extra.comments;
				if ( pics.Any( p => p.extra.comments != first_comment ) )
					first_comment = "";
				this.initial_comments_ = this.comments = first_comment;
			}
			else if ( positioner_.pics.Count > 0 && positioner_.get_single_sel_idx() >= 0 ) // list sel pic comment
			{
				picture_ctrl_item sel = positioner_.pics[positioner_.get_single_sel_idx()];
				this.initial_comments_ = this.comments = sel.extra.comments;
			}
			else this.initial_comments_ = this.comments = "";
		}

		internal void save_comments()
		{
			// Esc goes back to the comment saved last
			initial_comments_ = comments;
			positioner_.needs_keyboard_focus = true;
		}

		internal void cancel_comments()
		{
			// With the guard down, this assignment writes the restored text to every selected
			// picture through comments_to_pics. The repeat after the focus request is a no-op when
			// comments still equals initial_comments_.
			comments = initial_comments_;
			positioner_.needs_keyboard_focus = true;
			comments = initial_comments_;
		}

		private void comments_to_pics()
		{
			// Writes the current text to every selected picture, replacing whatever comment each
			// had.
			var sels = positioner_.get_sel_indexes().Select( i => positioner_.pics[i] ).ToList();
			foreach ( var pic in sels )
				pic.extra.comments = comments;
		}

		private void tags_to_pics()
		{
			if ( is_multi_sel )
			{
				// update_tags below clears tags, which re-enters this method; the empty-text check
				// makes that call do nothing.
				if ( tags != "" )
				{
					var sels = positioner_.get_sel_indexes().Select( i => positioner_.pics[i] ).ToList();
					// Each parsed tag that converts to an own tag is removed from, or added to,
					// every selected picture, depending on its negated flag.
					tags_string parsed_tags = used_tags.inst.to_tags_string( tags );

					foreach ( tags_string.tag tag in parsed_tags.tags )
					{
						if ( tag.try_convert_to_myown_tag() )
						{
							foreach ( picture_ctrl_item pic in sels )
							{
								if ( tag.negated )
									pic.extra.tag -= tag.myown.tag_string;
								else
									pic.extra.tag += tag.myown.tag_string;
							}
						}
					}
					update_autocomplete_tags();
					update_tags();

					// The message lists each applied tag followed by "was Set" or "was UNset".
					IEnumerable<string> formatted = parsed_tags.tags.Where( t => t.try_convert_to_myown_tag() ).Select(
						t => t.myown.tag_string + (t.negated ? " was UNset" : " was Set")
						);
					success.inst.notify_msg = "#Tags " + string.Join( ", ", formatted );;
				}
			}
			else
			{
				// Needs a valid single selection index. The raw text is stored, then the box is
				// replaced with the picture's sorted form; that assignment re-enters here, finds
				// the text equal and stops.
				var sel = positioner_.pics[positioner_.get_single_sel_idx()];
				if ( tags != sel.extra.sorted_tags_string )
				{
					sel.extra.tags_string = tags;
					tags = sel.extra.sorted_tags_string;

					success.inst.notify_msg = "#Tags have been set";
				}
			}
		}

		private void update_width_height()
		{
			var extra = main_picture_ctrl_?.extra;
			// Cleared when there is no picture info or the size is the cache's invalid marker;
			// otherwise the rotated dimensions are shown, e.g. "1080 x 1920".
			if ( extra == null || extra.picture_size == picture_cache.picture_cache_collection.INVALID_SIZE )
			{
				width_height = "";
			}
			if ( extra != null && extra.picture_size != picture_cache.picture_cache_collection.INVALID_SIZE )
				width_height = extra.rotated_width + " x " + extra.rotated_height;
		}

		private void update_extra_info_visibility()
		{
			// Shown only when a main picture exists and is visible, the view is not in
			// single-picture mode, and the panel size setting is above 0.
			extra_info_visibility = main_picture_ctrl_ != null &&
				main_picture_ctrl_.is_visible && 
				!positioner_.single_pic_mode && 
				sett.inst.extra_main_pic_size > 0;
		}

		public void set_main_pic( picture_ctrl_item main )
		{
			main_picture_ctrl_ = main;
			// In multi-selection auto_tags keeps the "[Multiple Selection]" text set by
			// update_tags.
			if ( is_multi_sel == false )
				auto_tags = main?.auto_tags_string ?? "";

			var new_name = main?.extra?.full_name;

			update_extra_info_visibility();

			// Same picture: only size and location are refreshed, and location only while a lookup
			// is still pending because force_update is false; a name from a background lookup
			// shows up this way.
			if ( old_pic_name_ == new_name )
			{
				update_width_height();
				update_geocoding();
				return;
			}
			old_pic_name_ = new_name;
			on_property_changed( nameof(full_name) );

			if ( main_picture_ctrl_ != null && main_picture_ctrl_.is_visible )
			{
				extra_info info = main_picture_ctrl_.extra;
				if ( info != null )
				{
					update_width_height();

					size = info.file_size_kb + " KB";
					bool append_regular_date = false;
					// append_regular_date is always false here, so only the friendly date text is
					// shown.
					friendly_date = common_util.friendly_date( info.write_time ) + (append_regular_date ? " (" + common_util.full_date( info.write_time ) + ")" : "");
					full_date = common_util.full_date_time( info.write_time );
					name = info.name;
					folder = info.folder;
					// Stores the picture's rating before the rating setter runs.
					prev_rating_ = info.rating;
					rating = info.rating;

					var gps = info.gps;
					update_autocomplete_tags();

					if ( gps != null )
					{
						update_geocoding( true );
					}
					else
					{
						geocoding_loading = false;
						geocoding = "No Location Info";

						geocoding_color = constants.GEOCODING_DISABLED_COLOR;
					}
				}
				else
					prev_rating_ = 0;
			}
		}

		double computing_latitude_ = 0;
		double computing_longitude_ = 0;

		private void update_geocoding( bool force_update = false)
		{
			if ( main_picture_ctrl_ == null || main_picture_ctrl_.extra == null )
				return;

			// Nothing to do unless a lookup is pending or the caller forces a refresh.
			if ( geocoding_loading_ == false && force_update == false ) return;
			extra_info info = main_picture_ctrl_.extra;
			var gps = info.gps;
			if ( gps != null )
			{
				string friendly = "";

				// These coordinates already have a lookup running, so only the cache is checked
				// and no new task starts.
				if ( computing_latitude_ == gps.latitude && computing_longitude_ == gps.longitude )
				{
					friendly_gps_location cached = geo_finder.inst.find_location_in_cache( gps.latitude, gps.longitude );
					if ( cached != null )
					{
						friendly = cached.friendly_name();
						geocoding_color = constants.GEOCODING_COLOR;
					}
				}
				else
				{
					friendly_gps_location cached = geo_finder.inst.find_location_in_cache( gps.latitude, gps.longitude );
					if ( cached != null )
					{
						friendly = cached.friendly_name();
						geocoding_color = constants.GEOCODING_COLOR;
					}
					else
					{
						// The coordinates are remembered so later calls for the same spot wait for
						// the cache instead of starting more tasks; the task's result is
						// discarded.
						computing_latitude_ = gps.latitude;
						computing_longitude_ = gps.longitude;
						_ = Task.Run( () => geo_finder.inst.find_location( gps.latitude, gps.longitude ) );
					}
				}

				// An empty name means the lookup is still pending: loading turns the spinner on
				// and the text stays empty.
				geocoding_loading = friendly == "";
				geocoding = friendly;
			}
			else
			{
				geocoding_loading = false;
				geocoding = "No Location Info";

				geocoding_color = constants.GEOCODING_DISABLED_COLOR;
			}
		}

		private picture_ctrl_item main_picture_ctrl_ = null;

		private string old_pic_name_ = "";

		private bool geocoding_loading_ = false;

		private double extra_info_x_ = 0;
		public double extra_info_x
		{
			get => extra_info_x_;
			set
			{
				if ( extra_info_x_ == value ) return;
				extra_info_x_ = value;
				on_property_changed( nameof(extra_info_x) );
			}
		}

		private double extra_info_y_ = 0;
		public double extra_info_y
		{
			get => extra_info_y_;
			set
			{
				if ( extra_info_y_ == value ) return;
				extra_info_y_ = value;
				on_property_changed( nameof(extra_info_y) );
			}
		}

		private double extra_info_width_ = 0;
		public double extra_info_width
		{
			get => extra_info_width_;
			set
			{
				if ( extra_info_width_ == value ) return;
				extra_info_width_ = value;
				on_property_changed( nameof(extra_info_width) );
			}
		}

		private double extra_info_height_ = 0;
		public double extra_info_height
		{
			get => extra_info_height_;
			set
			{
				if ( extra_info_height_ == value ) return;
				extra_info_height_ = value;
				on_property_changed( nameof(extra_info_height) );
			}
		}

		private bool extra_info_visibility_ = true;
		public bool extra_info_visibility
		{
			get => extra_info_visibility_;
			set
			{
				if ( extra_info_visibility_ == value ) return;
				extra_info_visibility_ = value;
				on_property_changed( nameof(extra_info_visibility) );
			}
		}

		private string geocoding_ = "";
		public string geocoding
		{
			get => geocoding_;
			set
			{
				if ( geocoding_ == value ) return;
				geocoding_ = value;
				on_property_changed( nameof(geocoding) );
			}
		}

		/// <summary>
		/// Starts Hidden; geocoding_loading later switches between Visible and Collapsed.
		/// </summary>
		private Visibility geocoding_loading_visibility_ = Visibility.Hidden;
		public Visibility geocoding_loading_visibility
		{
			get => geocoding_loading_visibility_;
			set
			{
				if ( geocoding_loading_visibility_ == value ) return;
				geocoding_loading_visibility_ = value;
				on_property_changed( nameof(geocoding_loading_visibility) );
			}
		}

		private Color geocoding_color_ = Colors.Transparent;
		public Color geocoding_color
		{
			get => geocoding_color_;
			set
			{
				if ( geocoding_color_ == value ) return;
				geocoding_color_ = value;
				on_property_changed( nameof(geocoding_color) );
			}
		}

		public bool geocoding_loading
		{
			get => geocoding_loading_;
			set
			{
				if ( geocoding_loading_ == value ) return;
				geocoding_loading_ = value;
				on_property_changed( nameof(geocoding_loading) );
				// The spinner visibility follows the flag, so setting geocoding_loading is enough
				// to show or hide it.
				geocoding_loading_visibility = geocoding_loading_ ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		public int prev_rating
		{
			get => prev_rating_;
			set
			{
				// Stores the value without raising a change notification.
				prev_rating_ = value;
			}
		}

		private string auto_tags_ = "";

		public string auto_tags
		{
			get => auto_tags_;
			set
			{
				if ( auto_tags_ == value ) return;
				auto_tags_ = value;
				on_property_changed( nameof(auto_tags) );
				// Any non-empty text counts, including "N/A" and "[Multiple Selection]"; only
				// "N/A" gets an explanatory tooltip, and other text is its own tooltip.
				has_auto_tags = auto_tags_ != "";
				auto_tags_tooltip = auto_tags_ == "N/A" ? "Image Recognition Not Running at this time. For more details, go to Settings / General Page" : auto_tags;
			}
		}

		private string auto_tags_tooltip_;
		public string auto_tags_tooltip
		{
			get => auto_tags_tooltip_;
			set
			{
				if ( value == auto_tags_tooltip_ ) return;
				auto_tags_tooltip_ = value;
				on_property_changed( nameof(auto_tags_tooltip) );
			}
		}

		public bool has_auto_tags
		{
			get => has_auto_tags_;
			set
			{
				if ( has_auto_tags_ == value ) return;
				has_auto_tags_ = value;
				on_property_changed( nameof(has_auto_tags) );
			}
		}

		private bool is_multi_sel_ = false;
		public bool is_multi_sel
		{
			get => is_multi_sel_;
			set
			{
				// Lacks an equality check, so every assignment notifies and resets the hint and
				// tooltip; update_tags relies on running after this to put the shared tags into
				// the hint.
				is_multi_sel_ = value;
				on_property_changed( nameof(is_multi_sel) );

				own_tags_hint = is_multi_sel_ ? "Multiple Photos. Hover for details" : "#MyOwnTags";
				own_tags_tooltip = is_multi_sel_ ? "Multiple Photos, and they can each have their own tags.\r\nUse '#some_tag' to set a tag for all Selected Photos.\r\nUse '!#some_tag' to un-set a tag for all Selected Photos." :
					"Your Own Tags. Each tag starts with #";
			}
		}

		private string own_tags_hint_ = "";
		public string own_tags_hint
		{
			get => own_tags_hint_;
			set
			{
				if ( own_tags_hint_ == value ) return;
				own_tags_hint_ = value;
				on_property_changed( nameof(own_tags_hint) );
			}
		}

		private string own_tags_tooltip_ = "";
		public string own_tags_tooltip
		{
			get => own_tags_tooltip_;
			set
			{
				if ( own_tags_tooltip_ == value ) return;
				own_tags_tooltip_ = value;
				on_property_changed( nameof(own_tags_tooltip) );
			}
		}


		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the name when omitted; the setters here pass nameof
		/// explicitly.
		/// </summary>
		[NotifyPropertyChangedInvocator]
		protected virtual void on_property_changed( [CallerMemberName] string property_name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) );
		}

		public bool has_focus
		{
			get => has_focus_;
			private set
			{
				if ( has_focus_ == value ) return;
				has_focus_ = value;
				on_property_changed( nameof( has_focus ) );
			}
		}

		public void update_focus_on_self( bool focus_on_self )
		{
			// The panel takes focus only when the positioner's panel size is above 0. Taking focus
			// clears the positioner's keyboard focus; giving it up asks the positioner to take it
			// back.
			focus_on_self = focus_on_self && positioner_.extra_main_pic_size > 0;
			if ( focus_on_self )
			{
				positioner_.has_keyboard_focus = false;
			}
			else
			{
				positioner_.needs_keyboard_focus = true;
			}
			has_focus = focus_on_self;
		}

		/// <summary>
		/// Notifying flag that no method here reads.
		/// </summary>
		public bool is_editing_comments
		{
			get => is_editing_comments_;
			set
			{
				if ( value == is_editing_comments_ ) return;
				is_editing_comments_ = value;
				on_property_changed( nameof(is_editing_comments) );
			}
		}
	}
}
