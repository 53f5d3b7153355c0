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

		public bool is_myown => tag_string.StartsWith( "#" );

		/// <summary>
		/// "person" for "person:anna"; "" when the tag has no category.
		/// </summary>
		public string category
		{
			get
			{
				int i = tag_string.IndexOf( ':' );
				return i > 0 ? tag_string.Substring( 0, i ) : "";
			}
		}

		public override string ToString() => tag_string;
	}
}
