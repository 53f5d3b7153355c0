using System;
using System.Collections.Generic;
using System.Linq;

namespace common.tags
{
	/// <summary>
	/// The automatic (recognised) tags of one file (type of picture_ctrl_item.auto_tags).
	/// </summary>
	public class auto_tags
	{
		public auto_tags( IEnumerable<string> tags )
		{
			tags_ = tags.Where( t => !string.IsNullOrWhiteSpace( t ) ).Select( t => new tag_info( t.Trim() ) ).ToList();
		}

		private readonly List<tag_info> tags_;

		public IReadOnlyList<tag_info> tags => tags_;

		public override string ToString() => string.Join( " ", tags_.Select( t => t.tag_string ) );
	}
}
