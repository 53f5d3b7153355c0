using System.Collections.Generic;

namespace common.util
{
	public static class ireadonlylist_util
	{
		// index of item (the same object), or -1
		public static int IndexOf<T>( IReadOnlyList<T> list, T item )
		{
			for( var i = 0; i < list.Count; ++i )
				if( ReferenceEquals( list[ i ], item ) )
					return i;
			return -1;
		}
	}
}
