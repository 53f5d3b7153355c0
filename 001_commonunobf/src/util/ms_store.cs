using System.Reflection;

namespace common.util
{
	// Whether this copy came from the Microsoft Store. A store copy runs from the packaged-apps
	// folder; no store can be asked here, so a copy installed any other way is not from the store.
	public static class ms_store
	{
		public static bool is_on_ms_store => ( Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly() ).Location.IndexOf( @"\WindowsApps\", System.StringComparison.OrdinalIgnoreCase ) >= 0;

		// the store updates its own copies
		public static bool can_do_auto_update()
		{
			return !is_on_ms_store;
		}

		// auto-tagging (image recognition) is allowed outside the store build, like auto-update
		public static bool can_run_find_auto_tags()
		{
			return !is_on_ms_store;
		}
	}
}
