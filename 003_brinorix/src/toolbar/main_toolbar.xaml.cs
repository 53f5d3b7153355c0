/*
 * Code-behind for the main toolbar control: it turns clicks and key presses into calls on the
 * toolbar view model (its DataContext) and on the shared picture_list_positioner, and opens the
 * sort, filter, tag, settings and about windows. set_positioner must run before any handler that
 * uses positioner_, because it stores the positioner and subscribes to change events from the view
 * model, the positioner and the progress estimator. Those events flow back into the view model:
 * estimator progress and its short message, the filter's friendly text after a reapply, and the
 * about window's count of new items. Most actions also record a feature_type in
 * sett.inst.features.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using common_ui.about;
using common;
using common.global_sett;
using common.picture_draw;
using common.ui.estimate;
using common.util;
using common_ui.util;
using brinorix.filter_ui;
using brinorix.sort_ui;
using brinorix.tags;
using System.ComponentModel;
using log4net;
using brinorix.picture;
using brinorix.Properties;
using brinorix.settings;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace brinorix.toolbar
{
	public partial class main_toolbar : UserControl
	{
		picture_list_positioner positioner_ = null;
		/// <summary>
		/// One about window is created with the toolbar and reused, so release notes start loading
		/// once, in the constructor.
		/// </summary>
		private about_window about_ = new about_window();

		public main_toolbar()
		{
			InitializeComponent();
			
			// A high Z index keeps the toolbar drawn above sibling elements in the same panel.
			Panel.SetZIndex(this, 1000);
			about_.load_release_notes_async();
			about_.model().PropertyChanged += about_On_property_changed;

		}

		private void about_On_property_changed(object sender, PropertyChangedEventArgs e) {
			switch(e.PropertyName)
			{
				// Mirrors the about window's count of new items into the toolbar model, so the
				// toolbar can show it without holding the about window.
				case nameof(about_view_model.whats_new_count):
					(DataContext as toolbar_view_model).whats_new_count = (about_.DataContext as about_view_model).whats_new_count;
					break;
			}
		}

		/// <summary>
		/// Wires the positioner and the event subscriptions; each call adds new handlers, so it is
		/// meant to run once after the DataContext is set.
		/// </summary>
		public void set_positioner(picture_list_positioner positioner) {
			positioner_ = positioner;
			(DataContext as toolbar_view_model).set_positioner(positioner);
			(DataContext as toolbar_view_model).PropertyChanged += model_property_changed;
			positioner.PropertyChanged += positioner_on_property_changed;
			estimate_view_model.inst.PropertyChanged += estimator_on_property_changed;
		}
	
		private void estimator_on_property_changed(object sender, PropertyChangedEventArgs e) {
			var m = DataContext as toolbar_view_model;
			switch(e.PropertyName)
			{
				case nameof(estimate_view_model.progress_value):
					var p = estimate_view_model.inst.progress_value;
					// Progress may rise by any amount but falls only when it drops more than 5
					// below the shown value: with 40 shown, a new 37 is ignored and a new 34 is
					// displayed.
					if(p > m. progress_value) 
						m.progress_value = p;
					else if(p < m.progress_value && p < m.progress_value - 5)
						m.progress_value = p;
					break;
				case nameof(estimate_view_model.estimate_msg_very_short):
					m.progress_msg_short = estimate_view_model.inst.estimate_msg_very_short;
					break;
			}
		}

		private void positioner_on_property_changed(object sender, PropertyChangedEventArgs e) {
			var m = DataContext as toolbar_view_model;
			switch(e.PropertyName)
			{
				// Once filtering and sorting have been reapplied, the text box shows the filter in
				// its friendly form.
				case nameof(picture_list_positioner.reapply_filter_and_sort_complete):
					m.filter_string = positioner_.filter.raw_filter.friendly_filter_string;
					break;
			}
		}

		private void model_property_changed(object sender, PropertyChangedEventArgs e) {
			var m = DataContext as toolbar_view_model;
			switch(e.PropertyName)
			{
				case nameof(toolbar_view_model.editing_filter_string):
					// When editing ends, focus moves off the text box onto the buttons and settles
					// on the cancel button. The text box's lost-focus handler then sees editing
					// already false and reloads the text from the model.
					if(!m.editing_filter_string) {
						apply_filter_cmd.Focus();
						cancel_filter_cmd.Focus();
					}
					break;
			}
		}
		
		private void refresh_sort_OnMouseDown(object sender, MouseButtonEventArgs e) {
			(DataContext as toolbar_view_model).reapply_sort();
		}

		private void sort_click(object sender, MouseButtonEventArgs e)
		{
			sett.inst.features.add(feature_type.sort);
			var parent = Parent as FrameworkElement;
			// The click point is taken in the parent element's coordinates; the window is placed
			// so its right edge sits at that point.
			var sort_button_pos = e.GetPosition(parent);
			var sort_win = new sort_window(){WindowStartupLocation = WindowStartupLocation.Manual};
			sort_win.Left = sort_button_pos.X - sort_win.Width;
			sort_win.Top = sort_button_pos.Y;
			var m = DataContext as toolbar_view_model;
			(sort_win.DataContext as sort_view_model).set_sort(m.sort);
			// The dialog blocks; once it closes, the tooltip is rebuilt from the possibly changed
			// sort and the sort is reapplied.
			sort_win.ShowDialog();
			m.sort_tooltip = m.sort.tooltip();
			m.reapply_sort();
		}

		private void refresh_filter_OnMouseDown(object sender, MouseButtonEventArgs e) {
			(DataContext as toolbar_view_model).reapply_filter();
		}

		private void filter_click(object sender, MouseButtonEventArgs e)
		{
			sett.inst.features.add(feature_type.filter);
			var parent = Parent as FrameworkElement;
			var click_pos = e.GetPosition(parent);
			var m = DataContext as toolbar_view_model;
			var filter_win = new filter_window(m.filter){WindowStartupLocation = WindowStartupLocation.Manual};
			(filter_win.DataContext as filter_view_model).still_caching = !common_ui.estimate.estimate_window.inst.model().is_complete;
			// Centres the filter dialog horizontally on the click point.
			filter_win.Left = click_pos.X - (filter_win.Width/2);
			filter_win.Top = click_pos.Y;
			
			filter_win.ShowDialog();
			m.filter_tooltip = m.filter.tooltip();
			m.reapply_filter();
		}

		private void copy_mouse_down(object sender, MouseButtonEventArgs e) {
			(DataContext as toolbar_view_model).on_action("copy");
		}

		private void cut_mouse_down(object sender, MouseButtonEventArgs e) {
			(DataContext as toolbar_view_model).on_action("cut");
		}

		private void hide_click(object sender, System.Windows.RoutedEventArgs e) {
			(DataContext as toolbar_view_model).on_action("hide");
		}

		private void del_click(object sender, System.Windows.RoutedEventArgs e) {
			(DataContext as toolbar_view_model).on_action("del");
		}

		private void slideshow_click(object sender, System.Windows.RoutedEventArgs e) {
			sett.inst.features.add(feature_type.slideshow);
			(DataContext as toolbar_view_model).start_slideshow();
		}

		private void rotate_click(Object sender, System.Windows.RoutedEventArgs e) {
			sett.inst.features.add(feature_type.rotate);
			(DataContext as toolbar_view_model).do_rotate();
		}

		private void edittags_left_click(Object sender, System.Windows.Input.MouseButtonEventArgs e) {
			var m = DataContext as toolbar_view_model;
			var parent = Parent as FrameworkElement;
			var position = e.GetPosition(parent);
			// The tag editor opens at the click point and receives the items that currently pass
			// the filter.
			var wnd = new edit_tags_window(){WindowStartupLocation = WindowStartupLocation.Manual, Left = position.X, Top = position.Y};
			(wnd.DataContext as edit_tags_view_model).set_pics(m.filter.filtered_ctrl_items);
			wnd.ShowDialog();
		}

		private void undo_click(Object sender, System.Windows.RoutedEventArgs e) {
			(DataContext as toolbar_view_model).on_action("undo");
		}

		private void filter_string_got_focus(object sender, System.Windows.RoutedEventArgs e) {
			(DataContext as toolbar_view_model).editing_filter_string = true;
		}

		private void filter_string_lost_focus(Object sender, System.Windows.RoutedEventArgs e) {
			var m = DataContext as toolbar_view_model;
			// Focus lost while still editing (for example a click elsewhere) commits the typed
			// text. Otherwise editing was already ended and committed, so the box is refreshed
			// from the model instead.
			if(m.editing_filter_string) {
				filter_string.GetBindingExpression(TextBox.TextProperty).UpdateSource();
				m.editing_filter_string = false;
			} else {
				filter_string.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
			}
		}

		private void on_filter_string_key_down(Object sender, KeyEventArgs e) {
			var m = DataContext as toolbar_view_model;
			if(e.Key == Key.Return) {
				// Return commits only when no text is selected. With a selection, the key is left
				// to the text box. A commit marks the key handled, so the window does not also
				// take it (Return toggles full screen there).
				if(filter_string.SelectionLength == 0) {
					(sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
					m.editing_filter_string = false;
					e.Handled = true;
				}
			}
		}

		/// <summary>
		/// Same commit as Return, but it ignores any text selection.
		/// </summary>
		private void apply_filter_string(Object sender, System.Windows.RoutedEventArgs e) {
			var m = DataContext as toolbar_view_model;
			filter_string.GetBindingExpression(TextBox.TextProperty).UpdateSource();
			m.editing_filter_string = false;
		}

		private void to_feedback_click(Object sender, System.Windows.RoutedEventArgs e) {
			Process.Start("https://feedback.example/general-feedback/");
		}

		private void to_email_click(Object sender, System.Windows.RoutedEventArgs e) {
			Process.Start("mailto:support@photos.example");
		}

		private void main_photo_minus(Object sender, System.Windows.RoutedEventArgs routed_event_args) {
			var m = DataContext as toolbar_view_model;
			// The size changes in steps of 1 and stays within the slider's Minimum and Maximum; at
			// either bound the click does nothing.
			if(m.main_photo_size > main_photo_size.Minimum) {
				m.main_photo_size = m.main_photo_size - 1;
			}
		}

		private void main_photo_plus(Object sender, System.Windows.RoutedEventArgs routed_event_args) {
			var m = DataContext as toolbar_view_model;
			if(m.main_photo_size < main_photo_size.Maximum) {
				m.main_photo_size = m.main_photo_size + 1;
			}
		}

		private void pics_per_row_minus(Object sender, System.Windows.RoutedEventArgs e) {
			var m = DataContext as toolbar_view_model;
			if(m.pics_per_row > main_photo_size.Minimum) {
				m.pics_per_row = m.pics_per_row - 1;
			}
		}

		private void pics_per_row_plus(Object sender, System.Windows.RoutedEventArgs e) {
			var m = DataContext as toolbar_view_model;
			// Bounded by the slider's Maximum of 9.
			if(m.pics_per_row < pics_per_row.Maximum) {
				m.pics_per_row = m.pics_per_row + 1;
			}
		}
		
		private void show_settings_window() {
			sett.inst.features.add(feature_type.settings);
			new settings_window(positioner_).ShowDialog();
			// Reapplies the view settings after the dialog closes, so any change made there
			// reaches the positioner.
			apply_view_settings();
		}

		// The view settings reach the positioner at start (MainWindow) and after the dialog closes;
		// a changed show_hidden_files is filtered by the next reload tick. Showing hidden photos
		// sets show_hidden_files to null, not true.
		internal void apply_view_settings() {
			positioner_.is_rating_visible = sett.inst.show_rating_on_all_photos;
			positioner_.auto_album_worthy = sett.inst.auto_favorite;
			if(sett.inst.show_hidden_photos) {
				positioner_.filter.raw_filter.show_hidden_files = null;
			} else {
				positioner_.filter.raw_filter.show_hidden_files = false;
			}
		}

		private void settings_click(object sender, System.Windows.RoutedEventArgs e)
		{
			show_settings_window();
		}

		private void cancel_filter_string(object sender, System.Windows.RoutedEventArgs e) {
			sett.inst.features.add(feature_type.cancel_filter);
			// Clearing the raw filter removes the typed filter text as well as the other filter
			// conditions.
			positioner_.filter.raw_filter.clear();
		}

		private void Filter_string_OnPreviewMouseMove(object sender, MouseEventArgs e) {
		}

		private void click_show_map(Object sender, System.Windows.RoutedEventArgs e) {
			positioner_.show_map(true);
		}

		private void to_logs_click(Object sender, System.Windows.RoutedEventArgs e) {
			picture_dirs.inst.send_logs(true);
		}

		private void share_click(System.Object sender, System.Windows.RoutedEventArgs e) {
			// The button toggles the share popup; the feature is recorded only when the popup
			// opens.
			post_popup.IsOpen = !post_popup.IsOpen;
			if(post_popup.IsOpen) {
				sett.inst.features.add(feature_type.share);
			}
		}

		private void to_twitter_click(Object sender, System.Windows.RoutedEventArgs e) {
			sett.inst.features.add(feature_type.post_twitter);
			positioner_.to_twitter();
		}

		private void to_instagram_click(Object sender, System.Windows.RoutedEventArgs e) {
			msg_box.show_ok("Coming soon! Please stay tuned!", msg_box.constants.long_opacities);
		}

		private void to_facebook_click(Object sender, System.Windows.RoutedEventArgs e) {
			sett.inst.features.add(feature_type.post_fb);
			positioner_.to_facebook();
		}

		private void Main_toolbar_OnSizeChanged(object sender, System.Windows.SizeChangedEventArgs e) {
		}

		private void unpin_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
			sett.inst.features.add(feature_type.unpin_photos);
			// Unpinning does not go through the filter, so the selection badge is refreshed here
			// directly.
			positioner_.unpin_all();
			(DataContext as toolbar_view_model).update_selection_badge();
		}

		// pins the selected photos for later; the filter raises each pin, which updates the badge
		private void pin_click(object sender, System.Windows.RoutedEventArgs e) {
			sett.inst.features.add(feature_type.z13_use_pin);
			foreach (var i in positioner_.get_sel_indexes())
				positioner_.pics[i].is_pinned = true;
		}

		private void beta_click(Object sender, System.Windows.RoutedEventArgs e) {
			survey_util.show_survey();
		}

		private void about_click(Object sender, System.Windows.RoutedEventArgs e) {
			// Passes whether an update can be installed now before the reused about window is
			// shown modeless.
			about_.model().can_install_new_version_now = (DataContext as toolbar_view_model).can_install_update_now;
			about_.Show();
		}

		private void click_rate_ms_store(Object sender, System.Windows.RoutedEventArgs e) {
			// Any exception from starting the store link is ignored, so a missing protocol handler
			// does not break the toolbar.
			try {
				Process.Start("ms-windows-store://review/?ProductId=YOUR_PRODUCT_ID");
			} catch {}
		}

		private void toggle_dark_theme(Object sender, System.Windows.RoutedEventArgs e) {
			var m = DataContext as toolbar_view_model;
			// Flips the view model's theme flag; the visible change is left to whatever observes
			// that property.
			m.dark_theme = !m.dark_theme;
		}

		/// <summary>
		/// One logger shared by all toolbars, named after this type.
		/// </summary>
		static private ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
