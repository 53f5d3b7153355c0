using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using common.util;
using log4net;

namespace common.ui.estimate
{
	/// <summary>
	/// The app-wide progress of the background work, made from every estimator that has reported;
	/// the toolbar and the positioner read it, and it is the DataContext of estimate_window.
	/// Properties change on the thread that advanced the estimator; their changes are raised on the
	/// dispatcher's thread (the UI's, set by the main window), as the handlers read WPF objects.
	/// </summary>
	public class estimate_view_model : INotifyPropertyChanged
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		public static estimate_view_model inst { get; } = new estimate_view_model();

		private readonly List<estimator> estimators_ = new List<estimator>();
		private int progress_value_;
		private string estimate_msg_very_short_ = "";
		private string estimate_msg_long_ = "";
		private string details_msg_ = "";
		private bool is_paused_;
		private bool is_complete_;

		public Dispatcher dispatcher { get; set; }

		private estimate_view_model()
		{
		}

		/// <summary>
		/// Called by an estimator after each change; the first call adds it to the ones watched.
		/// </summary>
		internal void on_estimator_changed( estimator e )
		{
			lock( estimators_ )
			{
				if( !estimators_.Contains( e ) )
					estimators_.Add( e );
				update();
			}
		}

		private void update()
		{
			var active = estimators_.Where( e => !e.is_complete ).ToList();
			is_complete = active.Count == 0;
			if( is_complete )
			{
				progress_value = 100;
				is_paused = false;
				details_msg = estimate_msg_long = estimate_msg_very_short = "";
				return;
			}

			long total = active.Sum( e => e.total );
			long done = active.Sum( e => e.done );
			int percent = total > 0 ? (int)( done * 100 / total ) : 0;
			var names = string.Join( ", ", active.Select( e => e.work_name ).Distinct() );
			var left = active.Select( e => e.time_left() ).ToList();
			var paused = active.Any( e => e.is_paused );

			progress_value = percent;
			is_paused = paused;
			estimate_msg_very_short = paused ? "paused" : percent + "%";
			details_msg = names + ( paused ? " (paused)" : " (" + done + " of " + total + ")" );
			estimate_msg_long = names + ": " + percent + "% done" +
				( left.Any( l => l == null ) ? "" : ", " + time_left_text( left.Max( l => l.Value ) ) );
			logger.Debug( "estimate: " + estimate_msg_long );
		}

		private static string time_left_text( TimeSpan t )
		{
			if( t.TotalMinutes < 1 )
				return "less than a minute left";
			if( t.TotalHours < 1 )
				return "about " + (int)Math.Ceiling( t.TotalMinutes ) + " min left";
			return "about " + (int)t.TotalHours + " h " + t.Minutes + " min left";
		}

		public int progress_value
		{
			get { return progress_value_; }
			private set
			{
				if( value == progress_value_ )
					return;
				progress_value_ = value;
				on_property_changed();
			}
		}

		public string estimate_msg_very_short
		{
			get { return estimate_msg_very_short_; }
			private set
			{
				if( value == estimate_msg_very_short_ )
					return;
				estimate_msg_very_short_ = value;
				on_property_changed();
			}
		}

		public string estimate_msg_long
		{
			get { return estimate_msg_long_; }
			private set
			{
				if( value == estimate_msg_long_ )
					return;
				estimate_msg_long_ = value;
				on_property_changed();
			}
		}

		public string details_msg
		{
			get { return details_msg_; }
			private set
			{
				if( value == details_msg_ )
					return;
				details_msg_ = value;
				on_property_changed();
			}
		}

		public bool is_paused
		{
			get { return is_paused_; }
			private set
			{
				if( value == is_paused_ )
					return;
				is_paused_ = value;
				on_property_changed();
			}
		}

		/// <summary>
		/// All background work reported so far is finished; false until the first estimator
		/// reports, as the work starts with the app.
		/// </summary>
		public bool is_complete
		{
			get { return is_complete_; }
			private set
			{
				if( value == is_complete_ )
					return;
				is_complete_ = value;
				on_property_changed();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void on_property_changed( [CallerMemberName] string property_name = null )
		{
			common_util.on_thread_of( dispatcher, () => PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) ) );
		}
	}
}
