using System;
using System.Collections.Generic;
using System.Linq;

namespace common.util
{
	// Counts events (e.g. key presses) within a sliding time window, keeping at most max_entries.
	public class monitor_adds_in_timeframe
	{
		public monitor_adds_in_timeframe( int timeframe_ms, int max_entries )
		{
			this.timeframe_ms = timeframe_ms;
			max_entries_ = max_entries;
		}

		public int timeframe_ms { get; }

		public void add_now()
		{
			lock( times_ )
			{
				times_.Enqueue( DateTime.Now );
				while( times_.Count > max_entries_ )
					times_.Dequeue();
			}
		}

		public int count_now()
		{
			var since = DateTime.Now.AddMilliseconds( -timeframe_ms );
			lock( times_ )
				return times_.Count( t => t >= since );
		}

		// the latest event in the window; DateTime.MinValue if none
		public DateTime last_time_in_timeframe()
		{
			var since = DateTime.Now.AddMilliseconds( -timeframe_ms );
			lock( times_ )
				return times_.Count > 0 && times_.Last() >= since ? times_.Last() : DateTime.MinValue;
		}

		readonly int max_entries_;
		readonly Queue<DateTime> times_ = new Queue<DateTime>();
	}
}
