using System.Windows;

namespace common_ui.effects.image
{
	/// <summary>
	/// Where the effects pane gets its optimised copies' size from: the main picture's size, and
	/// whether the user is zooming (then the effects need the full picture). The positioner keeps
	/// both current; the effects pane reads them.
	/// </summary>
	public class optimize_pics_for_effects_generator
	{
		public static optimize_pics_for_effects_generator inst { get; } = new optimize_pics_for_effects_generator();

		private bool is_zooming_;
		private Size main_size_ = Size.Empty;

		private optimize_pics_for_effects_generator()
		{
		}

		public bool is_zooming
		{
			get { lock( this ) return is_zooming_; }
			set { lock( this ) is_zooming_ = value; }
		}

		public Size main_size
		{
			get { lock( this ) return main_size_; }
			set { lock( this ) main_size_ = value; }
		}
	}
}
