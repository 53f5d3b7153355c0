namespace common.picture.process
{
	/// <summary>
	/// The side that can decode and encode images (picture_loader, WPF). It registers itself in
	/// all_processes_dispatcher.resizer, so the background steps stay free of WPF types.
	/// </summary>
	public interface picture_resizer
	{
		// the pictures on screen are still loading: resizing waits
		bool pause_resize { get; }

		// writes a small copy of full_name to small_name; false when the picture can't be read
		bool resize( string full_name, string small_name );
	}
}
