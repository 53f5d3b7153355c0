using System;

namespace common.tags
{
	/// <summary>
	/// One tag: an own tag ("#beach") or an automatic (recognised) tag ("person:anna", "dog").
	/// </summary>
	public class tag_info
	{
		public tag_info( string tag_string )
		{
			this.tag_string = tag_string ?? "";
		}

		public string tag_string { get; }
	}
}
