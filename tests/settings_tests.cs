/*
 * Tests of settings. The general page's view model is loaded from sett, its edits are checked to
 * stay in the view model until save(), and each value is checked when written back. External
 * devices are made from folders in the devices folder, edited through a copy, and saved and
 * reloaded through the settings file.
 */
using System.IO;
using System.Linq;
using brinorix.settings;
using common.picture_draw;
using common;
using common.global_sett;
using Xunit;

namespace tests
{
	// 003 settings: the general page's view model against the settings it edits.
	public class settings_tests
	{
		public settings_tests()
		{
			test_env.new_folder( "settings" );
		}

		/// <summary>
		/// Neighbouring fields get opposite values, so two swapped mappings would show up as a
		/// mismatch.
		/// </summary>
		static void set_all( sett s, bool v, recognize_auto_tags_timing_type timing, close_app_type close )
		{
			s.confirm_del = v;
			s.confirm_hide = !v;
			s.show_groupings = v;
			s.show_hidden_photos = !v;
			s.show_rating_on_all_photos = v;
			s.auto_favorite = !v;
			s.auto_run_at_startup = v;
			s.recognize_auto_tags_timing = timing;
			s.close_app = close;
		}

		static void assert_all( sett s, bool v, recognize_auto_tags_timing_type timing, close_app_type close )
		{
			// The expected order is the order of the fields in set_all.
			Assert.Equal( new object[] { v, !v, v, !v, v, !v, v, timing, close },
				new object[] { s.confirm_del, s.confirm_hide, s.show_groupings, s.show_hidden_photos, s.show_rating_on_all_photos,
					s.auto_favorite, s.auto_run_at_startup, s.recognize_auto_tags_timing, s.close_app } );
		}

		[Fact]
		public void general_page_loads_every_value_from_sett_and_save_writes_each_back()
		{
			var s = sett.inst;
			foreach( var v in new[] { true, false } )
			{
				// The view model shows timing as a number: 2 for never, 1 for always.
				set_all( s, v, v ? recognize_auto_tags_timing_type.never : recognize_auto_tags_timing_type.always,
					v ? close_app_type.exit : close_app_type.minimize_to_tray );
				var vm = new general_view_model();
				// the page's names: show_friendly_group_names is show_groupings, auto_album_worthy is auto_favorite
				Assert.Equal( new object[] { v, !v, v, !v, v, !v, v, v ? 2 : 1, v ? close_app_type.exit : close_app_type.minimize_to_tray },
					new object[] { vm.confirm_del, vm.confirm_hide, vm.show_friendly_group_names, vm.show_hidden_photos, vm.show_rating_on_all_photos,
						vm.auto_album_worthy, vm.auto_run_at_startup, vm.recognize_auto_tags_timing, vm.close_app } );

				// edits stay in the page until save()
				vm.confirm_del = !v; vm.confirm_hide = v; vm.show_friendly_group_names = !v; vm.show_hidden_photos = v;
				vm.show_rating_on_all_photos = !v; vm.auto_album_worthy = v; vm.auto_run_at_startup = !v;
				// Timing 0 is written back as midnight_to_7am.
				vm.recognize_auto_tags_timing = 0;
				vm.close_app = v ? close_app_type.minimize_to_tray : close_app_type.exit;
				// Before save() the setting still holds the loaded value.
				Assert.Equal( v, s.confirm_del );
				vm.save();
				assert_all( s, !v, recognize_auto_tags_timing_type.midnight_to_7am, v ? close_app_type.minimize_to_tray : close_app_type.exit );
			}
		}

		[Fact]
		public void a_device_folder_is_a_known_device_edited_through_a_copy_and_kept_between_runs()
		{
			// the devices folder is shared with the folder tests: the test takes its folders away again
			var dirs = new[] { "Tablet (a1b2)", "no id" }.Select( n => Directory.CreateDirectory( picture_dirs.inst.local_my_devices_dir + n ) ).ToList();
			try
			{
				var device = sett.inst.external_devices.Single( d => d.unique_id == "a1b2" );
				Assert.Equal( "Tablet", device.name );
				Assert.Single( sett.inst.external_devices.Where( d => d.unique_id == "a1b2" ) );  // asked again, not added twice

				// the settings page edits a copy: cancel leaves the device as it was, apply writes the options back
				var copy = device.edit_copy();
				copy.sync_whatsapp = !device.sync_whatsapp;
				copy.sync_via = sync_via_type.wifi;
				copy.name = "renamed";
				Assert.False( device.sync_whatsapp );
				device.apply_edit( copy );
				// apply_edit takes the sync options from the copy but leaves the name as it was.
				Assert.Equal( new object[] { true, sync_via_type.wifi, "Tablet" }, new object[] { device.sync_whatsapp, device.sync_via, device.name } );
				sett.inst.needs_save = true;
				sett.inst.save();
				// sett.load on the settings file reads back the saved option as a separate object.
				Assert.True( sett.load( sett.settings_file ).external_devices.Single( d => d.unique_id == "a1b2" ).sync_whatsapp );
			}
			finally
			{
				// The device folders are removed even if an assertion failed.
				dirs.ForEach( d => d.Delete( true ) );
			}
		}
	}
}
