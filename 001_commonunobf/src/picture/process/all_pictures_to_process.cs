using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using common.folders;
using log4net;

namespace common.picture.process
{
	/// <summary>
	/// The pictures the background work goes through, in order of priority: the current page first,
	/// then the sorted list outward from the selection, then the rest of the folder tree (pictures the
	/// filter hides). Thread-safe: filled from the worker that sorts, read from the UI thread.
	/// </summary>
	public class all_pictures_to_process
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );
		private List<string> order_ = new List<string>();
		private List<string> page_ = new List<string>();

		public void reapply( observable_folder_node root, List<picture_ctrl_item> sorted_pics, int sel_idx )
		{
			var names = sorted_pics.Where( p => p.extra != null ).Select( p => p.extra.full_name ).ToList();
			var order = new List<string>( names.Count );
			int sel = Math.Max( 0, Math.Min( sel_idx, names.Count - 1 ) );
			// sel, sel + 1, sel - 1, sel + 2, ...
			for( int d = 0; sel + d < names.Count || sel - d >= 0; d++ )
			{
				if( sel + d < names.Count )
					order.Add( names[sel + d] );
				if( d > 0 && sel - d >= 0 )
					order.Add( names[sel - d] );
			}
			var known = new HashSet<string>( order, StringComparer.OrdinalIgnoreCase );
			// runs on the sorting worker while the UI thread may change the tree: the tree part is a bonus
			try
			{
				if( root != null )
					order.AddRange( tree_pictures( root ).Where( known.Add ) );
			}
			catch( InvalidOperationException e )
			{
				logger.Debug( "folder tree changed while read: " + e.Message );
			}
			lock( this )
				order_ = order;
		}

		// the files on the current page go before everything else
		public void set_current_page( List<string> full_names )
		{
			lock( this )
				page_ = full_names.ToList();
		}

		public int count
		{
			get { lock( this ) return order_.Count; }
		}

		// the first picture, by priority, that still needs_work; null if none
		public string next( Func<string, bool> needs_work )
		{
			List<string> page, order;
			lock( this )
			{
				page = page_;
				order = order_;
			}
			return page.Concat( order ).FirstOrDefault( needs_work );
		}

		/// <summary>
		/// Every picture in the folders behind the tree's nodes, once each.
		/// </summary>
		public static List<string> tree_pictures( observable_folder_node root )
		{
			var seen = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
			var res = new List<string>();
			root.walk( n =>
			{
				foreach( var f in n.picture_folders )
					foreach( var p in f.Item2.pictures )
					{
						var full = Path.IsPathRooted( p ) ? p : Path.Combine( f.Item1, p );
						if( seen.Add( full ) )
							res.Add( full );
					}
			}, observable_folder_node.walk_type.file_system );
			return res;
		}
	}
}
