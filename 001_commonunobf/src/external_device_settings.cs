namespace common
{
	// How pictures come over from a synced phone.
	public enum sync_via_type
	{
		usb,
		wifi,
	}

	// Sync settings of one external device (a phone or an external drive), kept in the settings file;
	// edited through a copy in edit_sync_device.
	public class external_device_settings
	{
		public string name { get; set; } = "";
		public string unique_id { get; set; } = "";
		// an external drive is searched for picture folders instead of being read whole
		public bool if_external_drive_smart_search { get; set; } = true;
		public bool sync { get; set; } = true;
		public bool sync_all_albums { get; set; }
		public bool sync_camera { get; set; } = true;
		public sync_via_type sync_via { get; set; } = sync_via_type.usb;
		public bool sync_whatsapp { get; set; }
		public bool warn_me_if_device_is_locked { get; set; } = true;

		// the copy edit_sync_device edits, so cancel or close leaves these settings untouched
		public external_device_settings edit_copy()
		{
			return new external_device_settings
			{
				name = name,
				unique_id = unique_id,
				if_external_drive_smart_search = if_external_drive_smart_search,
				sync = sync,
				sync_all_albums = sync_all_albums,
				sync_camera = sync_camera,
				sync_via = sync_via,
				sync_whatsapp = sync_whatsapp,
				warn_me_if_device_is_locked = warn_me_if_device_is_locked,
			};
		}

		// applies the edited copy; name and unique_id are not copied back, because they identify the
		// device and stay read-only there
		public void apply_edit( external_device_settings m )
		{
			if_external_drive_smart_search = m.if_external_drive_smart_search;
			sync = m.sync;
			sync_all_albums = m.sync_all_albums;
			sync_camera = m.sync_camera;
			sync_via = m.sync_via;
			sync_whatsapp = m.sync_whatsapp;
			warn_me_if_device_is_locked = m.warn_me_if_device_is_locked;
		}
	}
}
