using System;

namespace common.ui.estimate
{
	/// <summary>
	/// Progress of one long task (the folder search): how much is done of how much is known so far.
	/// Every change is handed to estimate_view_model.inst, which turns it into the app-wide estimate.
	/// Thread-safe: the task advances it from its worker thread.
	/// </summary>
	public class estimator
	{
		private readonly string work_name_;
		private long total_;
		private long done_;
		private bool is_complete_;
		private bool is_paused_;
		private DateTime started_ = DateTime.Now;

		public estimator( string work_name )
		{
			work_name_ = work_name;
		}

		/// <summary>
		/// What the task does, e.g. "Searching for photos"; shown in the progress messages.
		/// </summary>
		public string work_name => work_name_;

		/// <summary>
		/// Starts (or restarts) the task with the amount of work known now.
		/// </summary>
		public void start( long total )
		{
			lock( this )
			{
				total_ = Math.Max( total, 0 );
				done_ = 0;
				is_complete_ = false;
				started_ = DateTime.Now;
			}
			changed();
		}

		/// <summary>
		/// More work was found while running (e.g. more sub-folders to search).
		/// </summary>
		public void add_to_total( long count )
		{
			lock( this )
			{
				total_ += count;
				is_complete_ = false;
			}
			changed();
		}

		public void advance( long count = 1 )
		{
			lock( this )
			{
				done_ += count;
				// Work done beyond the known total means the total was low.
				total_ = Math.Max( total_, done_ );
			}
			changed();
		}

		public void complete()
		{
			lock( this )
			{
				done_ = total_;
				is_complete_ = true;
			}
			changed();
		}

		public bool is_paused
		{
			get { lock( this ) return is_paused_; }
			set
			{
				lock( this )
				{
					if( is_paused_ == value )
						return;
					is_paused_ = value;
				}
				changed();
			}
		}

		public bool is_complete { get { lock( this ) return is_complete_; } }
		public long total { get { lock( this ) return total_; } }
		public long done { get { lock( this ) return done_; } }

		/// <summary>
		/// Time still needed at the pace so far; null while nothing is done yet.
		/// </summary>
		public TimeSpan? time_left()
		{
			lock( this )
			{
				if( is_complete_ )
					return TimeSpan.Zero;
				if( done_ < 1 )
					return null;
				var elapsed = DateTime.Now - started_;
				return TimeSpan.FromTicks( (long)( elapsed.Ticks * (double)( total_ - done_ ) / done_ ) );
			}
		}

		private void changed()
		{
			estimate_view_model.inst.on_estimator_changed( this );
		}
	}
}
