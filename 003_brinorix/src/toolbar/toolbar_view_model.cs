/*
 * Backs the main toolbar and status row. It mirrors stored settings (photo sizes, left pane,
 * theme, feedback) into bindable properties and writes changes back. It also relays state from a
 * picture_list_positioner, the success notifier and the estimate model. The constructor reads
 * settings; set_positioner must come next, since sort, filter, zoom, the filter string and the
 * commands dereference positioner_. Positioner events refresh the filter badges, the rating-button
 * thumbnails and the export strip. Commands act on the selection, and the slow ones run on a
 * worker task that posts results back through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using brinorix.Annotations;
using brinorix.picture;
using common;
using common.filter;
using common.picture;
using common.tags;
using common.ui.estimate;
using common.util;
using common_ui.estimate;
using log4net;
using MaterialDesignThemes.Wpf;
using global_sett = common.global_sett;

namespace brinorix.toolbar
{
	internal class toolbar_view_model : INotifyPropertyChanged
	{
		/// <summary>
		/// One logger for this class, named after the declaring type.
		/// </summary>
		private static readonly ILog logger = global::log4net.LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );

		private sort_type sort_;
		private string sort_tooltip_ = "Default Sorting";
		private string filter_tooltip_ = "No Filter";
		private bool show_folders_ = true;
		private picture_list_positioner positioner_;

		public Action<string> on_action;

		public toolbar_view_model()
		{
			// Copies the current messages so bindings start with them before any change event
			// arrives.
			success_msg                       = success.inst.success_msg;
			error_msg                         = success.inst.error_msg;
			// Settings keep the main photo size as width/height, two larger than the slider value;
			// main_photo_size adds the 2 back, so a stored 5 shows here as 3.
			// Read first: the main_photo_size setter may raise and save pics_per_row.
			var saved_pics_per_row            = global_sett.sett.inst.pics_per_row;
			main_photo_size                   = global_sett.sett.inst.main_pic_size - 2;
			// Keeps whichever is larger: the stored value or what the main_photo_size setter just
			// raised it to. With main_pic_size 5 and a stored 6, the setter makes it 7 and Max(6,
			// 7) keeps 7; a stored value below the initial 5 comes back as 5.
			pics_per_row                      = Math.Max( saved_pics_per_row, pics_per_row );
			// Any positive stored extra size counts as details shown.
			show_picture_details              = global_sett.sett.inst.extra_main_pic_size > 0;
			// The backing fields are set directly, so the pane setters neither write left_pane
			// back nor clear each other; only the one matching left_pane becomes true.
			show_folders_                     = global_sett.sett.inst.left_pane == global_sett.left_pane_type.folders;
			show_timeline_                    = global_sett.sett.inst.left_pane == global_sett.left_pane_type.timeline;
			show_effects_                     = global_sett.sett.inst.left_pane == global_sett.left_pane_type.effects;
			show_feedback                     = global_sett.sett.inst.show_feedback;
			saved_all_pics_at_least_once = global_sett.sett.inst.saved_all_pics_at_least_once;

			// Later saves of the flag reach this model through sett_on_property_changed.
			global_sett.sett.inst.PropertyChanged += sett_on_property_changed;

			take_survey_tooltip = ms_store.is_on_ms_store ? "Take Our Survey" :  "Take Our Survey - Get up to $75 worth of our FREE Phot-Awe Ultimate!";

			is_on_ms_store	   = ms_store.is_on_ms_store;

			// Goes through the setter so the icon is set either way; when the stored value is true
			// the setter also stores it and applies the dark palette.
			dark_theme = global_sett.sett.inst.dark_theme;

			// Set last: setters run before this point skip recording feature use.
			initialized_ = true;
		}

		/// <summary>
		/// Only saved_all_pics_at_least_once is followed; other setting changes are ignored here.
		/// </summary>
		private void sett_on_property_changed( object sender, PropertyChangedEventArgs e )
		{
			switch( e.PropertyName )
			{
				case "saved_all_pics_at_least_once":
					saved_all_pics_at_least_once = global_sett.sett.inst.saved_all_pics_at_least_once;
					break;
			}
		}

		/// <summary>
		/// Must be called before any member that reads positioner_; it takes over the positioner's
		/// current sort, filter, zoom and filter text, then subscribes to its changes.
		/// </summary>
		public void set_positioner( picture_list_positioner positioner )
		{
			positioner_ = positioner;
			sort_tooltip = positioner.sort.tooltip();
			// Assigned to the field, so no notification is raised for the first filter tooltip.
			filter_tooltip_ = positioner.filter.tooltip();
			// If the positioner is already zooming, this runs the setter's zoom message and
			// records hover_zoom, since initialized_ is already true.
			is_zooming = positioner.is_zooming;
			// editing_filter_string is false here, so the setter does not write this text back
			// into the filter.
			filter_string = positioner.filter.raw_filter.friendly_filter_string;

			positioner.PropertyChanged += positioner_property_changed;
			positioner.filter.PropertyChanged += Filter_on_property_changed;
			// the pins kept from the last run
			update_selection_badge();

			// Subscribed only after positioner_ is set, because the estimator handler falls back
			// to positioner_.doing_work_msg.
			success.inst.PropertyChanged += success_notify_on_property_changed;
			estimate_view_model.inst.PropertyChanged += estimator_on_property_changed;
		}

		private void estimator_on_property_changed( object sender, PropertyChangedEventArgs e )
		{
			switch( e.PropertyName )
			{
				case "is_paused":
					is_paused = estimate_view_model.inst.is_paused;
					break;

				case "details_msg":
					doing_work_msg = estimate_view_model.inst.details_msg;
					// An empty detail message falls back to the positioner's own working message.
					if( doing_work_msg == "" )
					{
						doing_work_msg = positioner_.doing_work_msg;
					}
					break;

				case "is_complete":
					// The working indicator is the inverse of completion; it starts out true until
					// the estimator says otherwise.
					is_doing_work = !estimate_view_model.inst.is_complete;
					break;
			}
		}

		private void success_notify_on_property_changed( object sender, PropertyChangedEventArgs e )
		{
			switch( e.PropertyName )
			{
				case "success_msg":
					success_msg = success.inst.success_msg;
					break;

				case "error_msg":
					error_msg = success.inst.error_msg;
					break;
			}
		}

		private void Filter_on_property_changed( object sender, PropertyChangedEventArgs e )
		{
			// Only pin changes matter, matched by the is_pinned property name the filter raises.
			if( e.PropertyName == nameof( picture_ctrl_item.is_pinned ) )
				update_selection_badge();
		}

		// the number of pinned pictures, also of those the list does not show (no badge at 0)
		public void update_selection_badge()
		{
			var pinned = picture_settings.inst.pinned_count();
			selection_badge = pinned > 0 ? pinned.ToString() : null;
		}

		private void positioner_property_changed( object sender, PropertyChangedEventArgs e )
		{
			switch( e.PropertyName )
			{
				case "reapply_filter_and_sort_complete":
					// A filter that matches everything counts as no filter, which drives the
					// filter badge.
					has_any_filter = !positioner_.filter.raw_filter.matches_everything();
					filter_tooltip = positioner_.filter.tooltip();
					// the status row's check boxes follow the filter applied, however it was set (no feature use)
					show_important_only_ = positioner_.filter.raw_filter.show_only_important;
					show_pinned_only_ = positioner_.filter.raw_filter.only_pinned;
					on_property_changed( nameof( show_important_only ) );
					on_property_changed( nameof( show_pinned_only ) );
					// The rating buttons' thumbnails depend on the filtered and sorted order, so
					// they are refreshed after every reapply.
					update_top_0_image_sources();
					break;

				case "selection":
					// The export strip follows the selection on each change.
					images = sel_pics();
					break;
			}
		}

		public sort_type sort
		{
			// Throws until set_positioner has run.
			get { return positioner_.sort; }
		}

		public string sort_tooltip
		{
			get => sort_tooltip_;
			set
			{
				if( sort_tooltip_ == value )
				{
					return;
				}

				sort_tooltip_ = value;
				on_property_changed();
				// The badge is derived from the sort, so it is notified along with the tooltip.
				on_property_changed( nameof(sort_badge) );
			}
		}

		// "!" on the sort button while the sort is not the default one, as the filter's badge marks a filter
		public string sort_badge => positioner_ != null && sort.tooltip() != new sort_type().tooltip() ? "!" : null;

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void on_property_changed( [CallerMemberName] string property_name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) );
		}

		public void reapply_sort()
		{
			// Sorting has no separate path: the positioner's reapply covers filter and sort
			// together.
			positioner_.reapply_filter();
		}

		public void reapply_filter()
		{
			// The filter is pushed to all folders first, then the positioner reapplies it to the
			// list.
			positioner_.filter.reapply_to_all_folders();
			positioner_.reapply_filter();

			// While the background estimate is not complete, warns that the results may still be
			// partial.
			if( !estimate_window.inst.model().is_complete )
			{
				success.inst.notify_msg = "We are still processing Your Photos. Search results might be incomplete...";
			}
		}

		public void do_rotate()
		{
			positioner_.rotate_sel_right();
		}

		private bool show_picture_details_;

		public bool show_picture_details
		{
			get => show_picture_details_;
			set
			{
				show_picture_details_ = value;
				// Stored as 1 or 0; the constructor reads any positive value as on.
				global_sett.sett.inst.extra_main_pic_size = value ? 1 : 0;
				on_property_changed();
			}
		}

		private bool dark_theme_;
		public bool dark_theme
		{
			get => dark_theme_;
			set
			{
				// The icon shows the theme being set, also when the value is unchanged.
				dark_theme_icon = value ? PackIconKind.WeatherNight : PackIconKind.WhiteBalanceSunny;

				if( value == dark_theme_ )
				{
					return;
				}

				dark_theme_ = value;
				on_property_changed();
				global_sett.sett.inst.dark_theme = dark_theme;

				// Applies the stored light or dark choice to the application's theme.
				new PaletteHelper().SetLightDark( global_sett.sett.inst.dark_theme );
			}
		}

		private PackIconKind dark_theme_icon_;
		public PackIconKind dark_theme_icon
		{
			get => dark_theme_icon_;
			set
			{
				if( value == dark_theme_icon_ )
				{
					return;
				}

				dark_theme_icon_ = value;
				on_property_changed();
			}
		}

		public applied_filter filter
		{
			get => positioner_.filter;
		}

		public string filter_tooltip
		{
			get => filter_tooltip_;
			set
			{
				if( filter_tooltip_ == value )
				{
					return;
				}

				filter_tooltip_ = value;
				on_property_changed();
			}
		}

		/// <summary>
		/// Checks in a fixed order, folders, then timeline, then effects; when all three are false
		/// the stored pane becomes nothing.
		/// </summary>
		private void update_left_pane()
		{
			if( show_folders )
			{
				global_sett.sett.inst.left_pane = global_sett.left_pane_type.folders;
			}
			else if( show_timeline )
			{
				global_sett.sett.inst.left_pane = global_sett.left_pane_type.timeline;
			}
			else if( show_effects )
			{
				global_sett.sett.inst.left_pane = global_sett.left_pane_type.effects;
			}
			else
			{
				global_sett.sett.inst.left_pane = global_sett.left_pane_type.nothing;
			}
		}

		public bool show_folders
		{
			get => show_folders_;
			set
			{
				if( show_folders_ == value )
				{
					return;
				}

				show_folders_ = value;
				// Turning one pane on turns the other two off through their setters, each of which
				// also stores left_pane; turning one off alone leaves no pane.
				if( show_folders )
				{
					show_timeline = show_effects = false;
				}

				update_left_pane();
				on_property_changed();
			}
		}

		private bool show_timeline_;

		public bool show_timeline
		{
			get => show_timeline_;
			set
			{
				if( value == show_timeline_ )
				{
					return;
				}

				show_timeline_ = value;
				if( show_timeline )
				{
					show_folders = show_effects = false;
				}

				update_left_pane();
				on_property_changed();
			}
		}

		private bool show_effects_;

		public bool show_effects
		{
			get => show_effects_;
			set
			{
				if( value == show_effects_ )
				{
					return;
				}

				show_effects_ = value;
				if( show_effects )
				{
					show_folders = show_timeline = false;
				}

				update_left_pane();
				on_property_changed();
			}
		}

		private bool show_important_only_;

		public bool show_important_only
		{
			get => show_important_only_;
			set
			{
				if( show_important_only_ == value )
				{
					return;
				}

				show_important_only_              = value;
				// The check box writes straight into the live filter; the list changes only on the
				// next reapply.
				filter.raw_filter.show_only_important = show_important_only;
				on_property_changed();
				// Feature use is recorded only for changes made after construction.
				if( initialized_ )
				{
					global_sett.sett.inst.features.add( global_sett.feature_type.important_filter );
				}
			}
		}

		private bool show_pinned_only_;

		public bool show_pinned_only
		{
			get => show_pinned_only_;
			set
			{
				if( value == show_pinned_only_ )
				{
					return;
				}

				show_pinned_only_ = value;
				filter.raw_filter.only_pinned = value;
				on_property_changed();
				if( initialized_ )
				{
					global_sett.sett.inst.features.add( global_sett.feature_type.pinned_filter );
				}
			}
		}

		private string selection_badge_;

		// how many pictures are pinned (no badge at 0); clicking the badge unpins them all
		public string selection_badge
		{
			get => selection_badge_;
			set
			{
				if( value == selection_badge_ )
				{
					return;
				}

				selection_badge_ = value;
				on_property_changed();
			}
		}

		private bool is_zooming_;

		public bool is_zooming
		{
			get => is_zooming_;
			set
			{
				if( is_zooming_ == value )
				{
					return;
				}

				is_zooming_ = value;
				on_property_changed();
				// Needs positioner_, so zoom cannot change before set_positioner.
				positioner_.want_zoom = value;
				if( is_zooming_ )
				{
					success.inst.notify_msg = "Move your mouse over the Main Photo. You can use hotkeys (Arrows/Pg*/Home/End) to change the Main Photo.";
					global_sett.sett.inst.features.add( global_sett.feature_type.hover_zoom );
				}
			}
		}

		private bool show_feedback_;

		public bool show_feedback
		{
			get => show_feedback_;
			set
			{
				if( value == show_feedback_ )
				{
					return;
				}

				show_feedback_ = value;
				global_sett.sett.inst.show_feedback = value;
				on_property_changed();
			}
		}

		/// <summary>
		/// Starts at 1, so a stored main_pic_size of 3 maps to 1 and the setter returns early
		/// without writing any setting.
		/// </summary>
		private int main_photo_size_ = 1;

		public int main_photo_size
		{
			get => main_photo_size_;
			set
			{
				if( main_photo_size_ == value )
				{
					return;
				}

				main_photo_size_          = value;
				int width_height = value + 2;
				// Keeps pics_per_row at least two above the stored width/height: a value of 3
				// gives width_height 5, which raises pics_per_row to at least 7.
				if( width_height + 2 > pics_per_row )
				{
					pics_per_row = width_height + 2;
				}

				global_sett.sett.inst.main_pic_size = width_height;
				on_property_changed();
				if( initialized_ )
				{
					global_sett.sett.inst.features.add( global_sett.feature_type.change_gallery_sizes );
				}
			}
		}

		private int pics_per_row_ = 5;

		public int pics_per_row
		{
			get => pics_per_row_;
			set
			{
				if( pics_per_row_ == value )
				{
					return;
				}

				pics_per_row_   = value;
				// Every change is stored at once, including those raised by main_photo_size.
				global_sett.sett.inst.pics_per_row = value;
				on_property_changed();
				if( initialized_ )
				{
					global_sett.sett.inst.features.add( global_sett.feature_type.change_gallery_sizes );
				}
			}
		}

		private string filter_string_ = "";

		public string filter_string
		{
			get => filter_string_;
			set
			{
				if( filter_string_ == value )
				{
					return;
				}

				filter_string_ = value;
				on_property_changed();
				// Text flows into the filter only while the user edits the box; other changes only
				// update what the box shows.
				if( editing_filter_string_ )
				{
					positioner_.filter.raw_filter.friendly_filter_string = filter_string;
				}
			}
		}

		private string old_filter_string_;

		public string old_filter_string
		{
			get => old_filter_string_;
			set
			{
				if( value == old_filter_string_ )
				{
					return;
				}

				old_filter_string_ = value;
				on_property_changed();
			}
		}

		private bool editing_filter_string_;

		public bool editing_filter_string
		{
			get => editing_filter_string_;
			set
			{
				if( editing_filter_string_ == value )
				{
					return;
				}

				editing_filter_string_ = value;
				logger.Debug( "editing toolbar filter string " + editing_filter_string_ );
				on_property_changed();
				on_property_changed( nameof(filter_button_enabled) );
				// Entering edit mode remembers the previous text, takes keyboard focus from the
				// picture list and loads autocomplete tags; leaving asks the list to take focus
				// back.
				if( editing_filter_string_ )
				{
					old_filter_string                     = filter_string;
					positioner_.has_keyboard_focus = false;
					autocomplete_tags               = positioner_.filter.autocomplete_tags_for_all_items;
				}
				else
				{
					positioner_.needs_keyboard_focus = true;
				}
			}
		}

		// the filter window edits what the box edits: it opens while the box is not being edited
		public bool filter_button_enabled => !editing_filter_string_;

		private IReadOnlyList<string> autocomplete_tags_ = new List<string>();

		public IReadOnlyList<string> autocomplete_tags
		{
			get => autocomplete_tags_;
			set
			{
				// Compared by reference, so a new list always notifies, even with the same
				// contents.
				if( autocomplete_tags_ == value )
				{
					return;
				}

				autocomplete_tags_ = value;
				on_property_changed();
			}
		}

		private bool has_any_filter_;

		public bool has_any_filter
		{
			get => has_any_filter_;
			set
			{
				if( value == has_any_filter_ )
				{
					return;
				}

				has_any_filter_ = value;
				on_property_changed();
			}
		}

		private bool is_doing_work_ = true;

		public bool is_doing_work
		{
			get => is_doing_work_;
			private set
			{
				if( is_doing_work_ == value )
				{
					return;
				}

				is_doing_work_ = value;
				on_property_changed();
			}
		}

		private string doing_work_msg_ = "";

		public string doing_work_msg
		{
			get => doing_work_msg_;
			private set
			{
				if( doing_work_msg_ == value )
				{
					return;
				}

				doing_work_msg_ = value;
				on_property_changed();
			}
		}

		private string success_msg_;

		public string success_msg
		{
			get => success_msg_;
			set
			{
				if( value == success_msg_ )
				{
					return;
				}

				success_msg_ = value;
				on_property_changed();
				// A non-empty success message marks success; a non-empty error message clears it,
				// so the last message set decides.
				is_success  = success_msg_ != "";
			}
		}

		private string error_msg_;

		public string error_msg
		{
			get => error_msg_;
			set
			{
				if( value == error_msg_ )
				{
					return;
				}

				error_msg_ = value;
				on_property_changed();
				is_success = error_msg_ == "";
			}
		}

		private bool is_success_ = true;

		public bool is_success
		{
			get => is_success_;
			set
			{
				if( value == is_success_ )
				{
					return;
				}

				is_success_ = value;
				on_property_changed();
			}
		}

		private bool is_paused_;

		public bool is_paused
		{
			get => is_paused_;
			set
			{
				if( value == is_paused_ )
				{
					return;
				}

				is_paused_ = value;
				on_property_changed();
			}
		}

		private int progress_value_ = 2;

		public int progress_value
		{
			get => progress_value_;
			set
			{
				if( value == progress_value_ )
				{
					return;
				}

				progress_value_ = value;
				on_property_changed();
			}
		}

		private string progress_msg_short_;

		public string progress_msg_short
		{
			get => progress_msg_short_;
			set
			{
				if( value == progress_msg_short_ )
				{
					return;
				}

				progress_msg_short_ = value;
				on_property_changed();
			}
		}

		private bool saved_all_pics_at_least_once_;

		public bool saved_all_pics_at_least_once
		{
			get => saved_all_pics_at_least_once_;
			set
			{
				if( value == saved_all_pics_at_least_once_ )
				{
					return;
				}

				saved_all_pics_at_least_once_ = value;
				on_property_changed();
			}
		}

		private bool initialized_;
		private int whats_new_count_ = 0;

		public int whats_new_count
		{
			get { return whats_new_count_; }
			set
			{
				if( value == whats_new_count_ )
				{
					return;
				}

				whats_new_count_ = value;
				on_property_changed();
			}
		}

		private bool is_on_ms_store_;
		private bool can_install_update_now_;
		private string take_survey_tooltip_;
		private string whats_new_ = "See What's New!";
		private Brush whats_new_color_ = Brushes.White;

		public bool is_on_ms_store
		{
			get { return is_on_ms_store_; }
			set
			{
				if( value == is_on_ms_store_ )
				{
					return;
				}

				is_on_ms_store_ = value;
				on_property_changed();
			}
		}

		public string whats_new
		{
			get { return whats_new_; }
			set
			{
				if( value == whats_new_ )
				{
					return;
				}

				whats_new_ = value;
				on_property_changed();
			}
		}

		public bool can_install_update_now
		{
			get { return can_install_update_now_; }
			set
			{
				if( value == can_install_update_now_ )
				{
					return;
				}

				can_install_update_now_ = value;
				on_property_changed();

				// Only switching to true changes the text and color; switching back to false
				// leaves them as they are.
				if( can_install_update_now )
				{
					whats_new = "We have Downloaded a Newer Version. See What's Hot!";
					whats_new_color = Brushes.LightPink;
				}
			}
		}

		public string take_survey_tooltip
		{
			get { return take_survey_tooltip_; }
			set
			{
				if( value == take_survey_tooltip_ )
				{
					return;
				}

				take_survey_tooltip_ = value;
				on_property_changed();
			}
		}

		public Brush whats_new_color
		{
			get { return whats_new_color_; }
			set
			{
				if( value.Equals( whats_new_color_ ) )
				{
					return;
				}

				whats_new_color_ = value;
				on_property_changed();
			}
		}

		/// <summary>
		/// Write-only: the value is ignored and only the change notification is raised, so
		/// listeners react to the event alone.
		/// </summary>
		public just_notify slideshow_started
		{
			set
			{
				on_property_changed();
			}
		}

		public void start_slideshow()
		{
			// Any value would do; the assignment exists only to raise slideshow_started.
			slideshow_started = just_notify.complete;
		}

		// The rating buttons: N stars set rating 2N (of 10) on the selection.
		public ICommand rate_5_cmd => rate_cmd( 5 );
		public ICommand rate_4_cmd => rate_cmd( 4 );
		public ICommand rate_3_cmd => rate_cmd( 3 );
		public ICommand rate_2_cmd => rate_cmd( 2 );
		public ICommand rate_1_cmd => rate_cmd( 1 );

		/// <summary>
		/// Each read of a rate_N_cmd property builds a new command capturing its stars; 5 stars
		/// sets rating 10, 1 star sets rating 2.
		/// </summary>
		private ICommand rate_cmd( int stars )
		{
			return new relay_command( () => positioner_.set_rating_to_sel( stars * 2 ) );
		}

		// Each rating button shows the first (top) picture of the list that has its stars (rating 2N-1
		// or 2N, as the five-star scale rounds up); null when none has.
		private readonly string[] top_0_image_source_ = new string[ 6 ];
		public string top_0_image_source_5 => top_0_image_source_[ 5 ];
		public string top_0_image_source_4 => top_0_image_source_[ 4 ];
		public string top_0_image_source_3 => top_0_image_source_[ 3 ];
		public string top_0_image_source_2 => top_0_image_source_[ 2 ];
		public string top_0_image_source_1 => top_0_image_source_[ 1 ];

		private void update_top_0_image_sources()
		{
			// Index 0 is never used, so slots 1 to 5 line up with star counts.
			var found = new string[ 6 ];
			foreach( var p in positioner_.pics.Where( p => p.extra != null ) )
			{
				// Integer division maps ratings to stars: 9 or 10 give 5, 1 or 2 give 1, and 0
				// gives 0, which is skipped.
				var stars = ( p.rating + 1 ) / 2;
				if( stars >= 1 && stars <= 5 && found[ stars ] == null )
					found[ stars ] = p.extra.full_name;
				// Stops scanning once every star level has its first picture.
				if( found.Skip( 1 ).All( f => f != null ) )
					break;
			}

			for( int stars = 1; stars <= 5; ++stars )
			{
				// Notifies only the slots that changed, building the property name from the star
				// count to match the getters above.
				if( found[ stars ] == top_0_image_source_[ stars ] )
					continue;
				top_0_image_source_[ stars ] = found[ stars ];
				on_property_changed( "top_0_image_source_" + stars );
			}
		}

		// the selected pictures, as to_facebook takes them
		private List<picture_ctrl_item> sel_pics()
		{
			var pics = positioner_.pics;
			// Selection indexes point into positioner_.pics; pictures without extra info are
			// dropped.
			return positioner_.get_sel_indexes().Select( i => pics[ i ] ).Where( p => p.extra != null ).ToList();
		}

		private IReadOnlyList<picture_ctrl_item> images_ = new List<picture_ctrl_item>();

		// the export strip: the selection's thumbnails
		public IReadOnlyList<picture_ctrl_item> images
		{
			get => images_;
			set
			{
				// Same items in the same order raise no notification.
				if( images_.SequenceEqual( value ) )
				{
					return;
				}

				images_ = value;
				on_property_changed();
			}
		}

		// copies the selection into a folder the user picks, off the UI thread; the status row tells how many
		public ICommand export_pics_cmd => new relay_command( () =>
		{
			var files = sel_pics().Select( p => p.extra.full_name ).ToList();
			// An empty selection skips the folder picker; an empty folder result then returns
			// before any copying.
			var dir = files.Count > 0 ? common_util.folder_open( null, "" ) : "";
			if( dir == "" )
			{
				return;
			}

			// The dispatcher is captured on the calling thread, so the result message is set there
			// and not on the worker.
			var dispatcher = Dispatcher.CurrentDispatcher;
			Task.Run( () =>
			{
				var count = common_util.copy_files_to_dir( files, dir );
				// Reports what copy_files_to_dir returned against the selection size, as in
				// "Exported 3 of 4 photos to …".
				dispatcher.BeginInvoke( (Action)( () => success.inst.success_msg = "Exported " + count + " of " + files.Count + " photos to " + dir ) );
			} );
		} );

		// what a post of the selection carries, and filter texts that select it again (paste into the filter box)
		public ICommand copy_text_to_post => copy_sel_text_cmd( selection_text.post );
		public ICommand select_people_cmd => copy_sel_text_cmd( sel => selection_text.tags( sel, "person:" ) );
		public ICommand select_pets_cmd => copy_sel_text_cmd( sel => selection_text.tags( sel, "pet:" ) );
		public ICommand select_places_cmd => copy_sel_text_cmd( sel => selection_text.tags( sel, "place:" ) );
		public ICommand select_filenames_cmd => copy_sel_text_cmd( selection_text.file_names );
		public ICommand select_dates_cmd => copy_sel_text_cmd( selection_text.dates );

		private ICommand copy_sel_text_cmd( Func<IReadOnlyList<extra_info>, string> text_of )
		{
			return new relay_command( () =>
			{
				var text = text_of( sel_pics().Select( p => p.extra ).ToList() );
				// An empty text leaves the clipboard untouched and reports that there was nothing
				// to copy.
				if( text != "" )
				{
					System.Windows.Clipboard.SetText( text );
				}

				success.inst.notify_msg = text != "" ? "Copied to clipboard: " + text : "Nothing to copy from the selected photos";
			} );
		}

		// image recognition of the selection, off the UI thread: its keywords become the pictures' automatic
		// tags, its rating is set on them
		public ICommand analyze_cmd => new relay_command( () =>
		{
			// The selection is taken once, before the worker starts, so later selection changes do
			// not affect this run.
			var sel = sel_pics();
			var dispatcher = Dispatcher.CurrentDispatcher;
			Task.Run( () =>
			{
				// One result per picture, in selection order; a negative value means recognition
				// gave no rating for that picture.
				var ratings = sel.Select( p => auto_tags_finder.find( p.extra.full_name ) ).ToList();
				dispatcher.BeginInvoke( (Action)( () =>
				{
					// Back on the dispatcher thread, ratings[i] belongs to sel[i], since Select
					// kept the order.
					for( int i = 0; i < sel.Count; ++i )
					{
						if( ratings[ i ] < 0 )
						{
							continue;
						}

						sel[ i ].set_rating_and_favorite( ratings[ i ], positioner_.auto_album_worthy );
						sel[ i ].auto_tags = used_tags.inst.get_auto_tags_for_single_file( sel[ i ].extra.full_name );
					}
					// Resynced once, after every picture has been updated.
					positioner_.resync_extra_info();

					var done = ratings.Count( r => r >= 0 );
					// Counts only the pictures that got a rating: with 3 of 5 rated, the message
					// names both numbers.
					success.inst.notify_msg = done == sel.Count ? "Rated and tagged " + done + " photos" : "Rated and tagged " + done + " of " + sel.Count + " photos (image recognition is not available for the others)";
				} ) );
			} );
		} );
	}
}
