using System.Collections.Generic;

namespace common.global_sett
{
	// Counts the uses of each feature; the counts are kept with the settings.
	public class features_counter
	{
		public features_counter( sett owner )
		{
			owner_ = owner;
		}

		public void add( feature_type f )
		{
			lock( owner_.lock_ )
			{
				int count;
				owner_.feature_counts_.TryGetValue( ( int )f, out count );
				owner_.feature_counts_[ ( int )f ] = count + 1;
			}
			owner_.needs_save = true;
		}

		public int get( feature_type f )
		{
			lock( owner_.lock_ )
			{
				int count;
				return owner_.feature_counts_.TryGetValue( ( int )f, out count ) ? count : 0;
			}
		}

		readonly sett owner_;
	}
}
