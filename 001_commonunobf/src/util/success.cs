using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace common.util
{
	// App-wide status messages, shown by the toolbar and snackbars.
	public class success : INotifyPropertyChanged
	{
		public static success inst { get; } = new success();

		public event PropertyChangedEventHandler PropertyChanged;

		// a transient notice; every set is announced, even of the same text
		public string notify_msg
		{
			get => notify_msg_;
			set
			{
				notify_msg_ = value;
				on_property_changed();
			}
		}

		// the latest error ("" = none)
		public string error_msg
		{
			get => error_msg_;
			set
			{
				if( error_msg_ == value )
					return;
				error_msg_ = value;
				on_property_changed();
			}
		}

		// the latest success text
		public string success_msg
		{
			get => success_msg_;
			set
			{
				if( success_msg_ == value )
					return;
				success_msg_ = value;
				on_property_changed();
			}
		}

		protected virtual void on_property_changed( [CallerMemberName] string property_name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) );
		}

		string notify_msg_ = "";
		string error_msg_ = "";
		string success_msg_ = "";
	}
}
