namespace common.global_sett
{
	// Which pane shows left of the pictures.
	public enum left_pane_type
	{
		folders,
		timeline,
		effects,
		nothing,
	}

	// What closing the main window does.
	public enum close_app_type
	{
		minimize_to_tray,
		exit,
	}

	// When image recognition of auto tags may run; the order is the settings page's list.
	public enum recognize_auto_tags_timing_type
	{
		midnight_to_7am = 0,
		always = 1,
		never = 2,
	}

	// Magnification of the zoom window.
	public enum zoom_factor_type
	{
		one_half,
		one,
		one_and_a_half,
		two,
		two_and_a_half,
		five,
	}

	// Feature-use counters. The z-names are what the start-up statistics report; the app-side names
	// of the same feature share their value, so their counts reach the report.
	public enum feature_type
	{
		z00_timeline_view = 0,
		z01_folder_view,
		z02_effects_view,
		z03_world_map_view,
		z04_no_view,
		z05_full_screen,
		z06_view_photo,
		z07_zoom,
		z08_main_and_surrounding_photos,
		z09_edit_filter,
		z10_edit_sort,
		z11_clear_filter,
		z12_toggle_highlights,
		z13_use_pin,
		z14_clear_pin,
		z15_share,
		z16_share_facebook,
		z17_share_twitter,
		z18_edit_settings,
		z19_slideshow,
		z20_rotate,
		z21_effects_save,

		visited_full_screen = z05_full_screen,
		filter = z09_edit_filter,
		sort = z10_edit_sort,
		cancel_filter = z11_clear_filter,
		unpin_photos = z14_clear_pin,
		share = z15_share,
		post_fb = z16_share_facebook,
		post_twitter = z17_share_twitter,
		settings = z18_edit_settings,
		slideshow = z19_slideshow,
		rotate = z20_rotate,

		important_filter = 100,
		pinned_filter,
		hover_zoom,
		change_gallery_sizes,
		changed_individual_sel,
	}
}
