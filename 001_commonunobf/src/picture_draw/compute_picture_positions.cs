using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using common.picture;
using picture_cache;

namespace common.picture_draw
{
	/// <summary>
	/// Layout of one page. The view is split into square cells, pics_per_row to a row. The main
	/// picture takes the top-left main_pic_size x main_pic_size cells; with the details panel shown,
	/// the panel fills the rest of that column below it and thumbnails go right of the column only;
	/// without it, thumbnails fill full rows below the main picture too. A panorama (at least twice as
	/// wide as high) takes two cells. Rows are laid out while they start inside the view, so the last
	/// row may be cut by the bottom edge.
	/// </summary>
	public class compute_picture_positions
	{
		public class rectangle_positions
		{
			// rectangle and index into pics, in reading order (row by row, left to right)
			public List<Tuple<Rect, int>> visible_pics = new List<Tuple<Rect, int>>();
			// fields, as the positioner passes them by ref
			public Rect main_pic;
			public Rect extra_info;
		}

		private const double WIDE_RATIO = 2;

		private int first_pic_index_;
		// main-picture height last fitted, and the layout it was fitted for
		private double cached_main_height_ = -1;
		private string cached_for_ = "";

		public int width { get; set; }
		public int height { get; set; }
		public int main_pic_size { get; set; }
		public bool show_extra_info { get; set; }
		public int pics_per_row { get; set; }
		public IReadOnlyList<picture_ctrl_item> pics { get; set; }
		public int sel { get; set; } = -1;

		// the first picture of the page; a layout clamps it into the list
		public int first_pic_index
		{
			get => first_pic_index_;
			set => first_pic_index_ = value;
		}

		private int count => pics?.Count ?? 0;
		private int main_cols => Math.Max( 0, main_pic_size );
		// at least one column of thumbnails stays beside the main picture
		private int cols => Math.Max( Math.Max( pics_per_row, 1 ), main_cols + 1 );
		private double cell => width > 0 ? width / (double)cols : 0;
		private bool has_extra => show_extra_info && main_cols > 0;
		private string layout_key => width + "," + height + "," + main_pic_size + "," + pics_per_row + "," + show_extra_info;

		/// <summary>
		/// Thumbnail cells fully inside the view: what a page shows when no picture is a panorama.
		/// </summary>
		public int avg_pics_per_page()
		{
			if( cell <= 0 )
				return 1;
			int full_rows = (int)Math.Floor( height / cell + 1e-9 );
			int beside = cols - main_cols;
			int rows_beside = has_extra ? full_rows : Math.Min( full_rows, (int)Math.Ceiling( default_main_height() / cell - 1e-9 ) );
			return Math.Max( 1, rows_beside * beside + ( full_rows - rows_beside ) * cols );
		}

		public rectangle_positions find_rectangle_positions() => layout( false, true, false );
		public rectangle_positions find_rectangle_positions_no_shuffle() => layout( false, false, false );
		// every picture one cell and no look at the files: while the scroll bar is dragged
		public rectangle_positions find_rectangle_positions_fast() => layout( true, false, true );
		public rectangle_positions find_rectangle_positions_no_shuffle_cache_main_rect_height() => layout( true, false, false );
		public rectangle_positions find_rectangle_positions_cache_main_rect_height() => layout( true, true, false );

		/// <summary>
		/// The page one row further down, with the given main and details rectangles, at most
		/// visible_row_count rows. Nothing moves past the last picture.
		/// </summary>
		public rectangle_positions simulate_arrow_down( Rect main_rect, Rect extra_rect, int visible_row_count )
		{
			int first = clamp( first_pic_index_ );
			int next = second_row_start( main_rect, extra_rect, first );
			if( next >= count )
				next = first;
			return place( main_rect, extra_rect, next, false, false, visible_row_count );
		}

		/// <summary>
		/// The page one row further up: the first index whose second row starts at the current first
		/// picture (or the nearest before it, when panoramas make no exact fit).
		/// </summary>
		public rectangle_positions simulate_arrow_up( Rect main_rect, Rect extra_rect, int visible_row_count )
		{
			int first = clamp( first_pic_index_ );
			int chosen = 0;
			for( int cand = first - 1; cand >= 0; cand-- )
			{
				int s = second_row_start( main_rect, extra_rect, cand );
				if( s <= first )
				{
					chosen = s == first ? cand : cand + 1;
					break;
				}
			}
			return place( main_rect, extra_rect, chosen, false, false, visible_row_count );
		}

		/// <summary>
		/// With the details panel shown, moves the line between the main picture and the panel so
		/// the main rectangle takes the picture's shape (the width stays). True if a rectangle changed.
		/// </summary>
		public bool adjust_main_and_extra_rects( picture_ctrl_item pic, int height, ref Rect main, ref Rect extra )
		{
			if( pic?.extra == null || !has_extra || main.Width <= 0 || cell <= 0 )
				return false;
			double h = fit_main_height( pic, main.Width, height );
			cached_main_height_ = h;
			cached_for_ = layout_key;
			var new_main = new Rect( main.X, main.Y, main.Width, h );
			var new_extra = new Rect( main.X, main.Y + h, main.Width, Math.Max( 0, height - main.Y - h ) );
			if( new_main == main && new_extra == extra )
				return false;
			main = new_main;
			extra = new_extra;
			return true;
		}

		private int clamp( int idx ) => Math.Max( 0, Math.Min( idx, count - 1 ) );

		private rectangle_positions layout( bool cached_main_height, bool shuffle, bool fast )
		{
			first_pic_index_ = clamp( first_pic_index_ );
			var main = main_rect( cached_main_height );
			var extra = has_extra ? new Rect( 0, main.Bottom, main.Width, Math.Max( 0, height - main.Bottom ) )
				: new Rect( 0, main.Bottom, main.Width, 0 );
			return place( main, extra, first_pic_index_, shuffle, fast, 0 );
		}

		private Rect main_rect( bool cached_main_height )
		{
			double w = main_cols * cell;
			if( !has_extra )
				return new Rect( 0, 0, w, default_main_height() );
			if( !cached_main_height || cached_for_ != layout_key )
			{
				var sel_pic = sel >= 0 && sel < count ? pics[sel] : null;
				cached_main_height_ = fit_main_height( sel_pic, w, height );
				cached_for_ = layout_key;
			}
			return new Rect( 0, 0, w, cached_main_height_ );
		}

		private double default_main_height() => Math.Min( main_cols * cell, Math.Max( height, 0 ) );

		// height of the main picture for its shape, leaving the details panel at least a row (or half the view)
		private double fit_main_height( picture_ctrl_item pic, double main_width, int view_height )
		{
			double wanted = main_cols * cell;
			var e = pic?.extra;
			if( e != null && e.picture_size != picture_cache_collection.INVALID_SIZE && e.rotated_width > 0 )
				wanted = main_width * e.rotated_height / e.rotated_width;
			double max = Math.Max( view_height - cell, view_height / 2.0 );
			return Math.Max( 0, Math.Floor( Math.Min( wanted, max ) ) );
		}

		private int span_of( int idx )
		{
			var e = pics[idx]?.extra;
			if( e == null || e.picture_size == picture_cache_collection.INVALID_SIZE )
				return 1;
			return e.rotated_width >= WIDE_RATIO * e.rotated_height ? 2 : 1;
		}

		private int second_row_start( Rect main_rect, Rect extra_rect, int from )
		{
			var m = place( main_rect, extra_rect, from, false, false, 0 );
			if( m.visible_pics.Count == 0 )
				return from;
			double second_y = m.visible_pics.Select( r => r.Item1.Y ).Where( y => y > m.visible_pics[0].Item1.Y ).DefaultIfEmpty( -1 ).Min();
			return second_y < 0 ? m.visible_pics.Max( r => r.Item2 ) + 1 : m.visible_pics.First( r => r.Item1.Y == second_y ).Item2;
		}

		/// <summary>
		/// Fills the rows from picture first. A panorama that misses the last cell of a row goes to the
		/// next row; with shuffle, the picture after it takes that cell (when it is a one-cell picture
		/// and a next row exists), so the rectangles come back out of index order. The indexes placed
		/// always form one unbroken run.
		/// </summary>
		private rectangle_positions place( Rect main, Rect extra, int first, bool shuffle, bool fast, int max_rows )
		{
			var res = new rectangle_positions { main_pic = main, extra_info = extra };
			double c_w = cell;
			if( c_w <= 0 || count == 0 )
				return res;
			bool column_taken = extra.Width > 0 && extra.Height > 0;
			int beside_col = (int)Math.Round( main.Right / c_w );
			int next = Math.Max( 0, first );
			int held = -1;
			for( int row = 0; max_rows <= 0 || row < max_rows; row++ )
			{
				double y = row * c_w;
				if( y >= height - 1e-9 || ( held < 0 && next >= count ) )
					break;
				int c0 = column_taken || y < main.Bottom - 1e-9 ? beside_col : 0;
				int n = cols - c0;
				bool last_row = ( row + 1 ) * c_w >= height - 1e-9 || ( max_rows > 0 && row + 1 >= max_rows );
				for( int c = c0; c < cols; )
				{
					int i = held >= 0 ? held : next;
					if( i >= count )
						break;
					int span = fast ? 1 : Math.Min( span_of( i ), n );
					if( c + span > cols )
					{
						if( shuffle && held < 0 && !last_row && next + 1 < count && span_of( next + 1 ) == 1 )
						{
							res.visible_pics.Add( Tuple.Create( new Rect( c * c_w, y, c_w, c_w ), next + 1 ) );
							held = next;
							next += 2;
						}
						break;
					}
					res.visible_pics.Add( Tuple.Create( new Rect( c * c_w, y, span * c_w, c_w ), i ) );
					if( held >= 0 )
						held = -1;
					else
						next++;
					c += span;
				}
			}
			return res;
		}
	}
}
