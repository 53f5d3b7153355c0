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
	}
}
