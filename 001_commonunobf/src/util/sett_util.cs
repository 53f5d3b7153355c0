using common.global_sett;

namespace common.util
{
	public static class sett_util
	{
		// Saves the global settings now, if changed (any thread).
		public static void save_settings()
		{
			sett.inst.save();
		}
	}
}
