using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using common.ui.estimate;
using log4net;
using picture_cache;

namespace common.folders
{
	public enum add_search_type
	{
		// search the folder and put it in the tree, replacing what the tree held for it
		add_repl,
		// as add_repl, unless the folder is already in the tree (itself or below a folder there)
		add_if_no_add_subfolder,
	}

	public enum node_force_type
	{
		// every folder down to force_levels below the searched one gets a node, pictures or not
		force_all,
		// only folders without subfolders get a forced node
		force_if_no_subfolders,
	}

	public class search_info
	{
		public add_search_type add { get; set; }
		public node_force_type force_type { get; set; }
		// 0 = the searched folder itself
		public int force_levels { get; set; }
	}

	// files copied by a device sync, waiting to be indexed
	public class files_sync_list
	{
		public IReadOnlyList<string> files { get; }

		public files_sync_list( IEnumerable<string> files ) { this.files = files.ToList(); }

		public static files_sync_list operator +( files_sync_list a, IReadOnlyList<string> files ) => new files_sync_list( a.files.Concat( files ) );
	}

	/// <summary>
	/// Searches folders for pictures in the background and keeps the tree of folders that hold pictures (plus forced ones).
	/// The tree's lists are replaced under lock_, never changed in place; pictures found are recorded in the picture cache.
	/// </summary>
	public class folder_pictures_searcher
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		public static folder_pictures_searcher inst { get; } = new folder_pictures_searcher();

		private readonly object lock_ = new object();
		private readonly picture_folder_node root_ = new picture_folder_node( null );
		private volatile int generation_;
		private files_sync_list files_sync_ = new files_sync_list( new string[0] );
		private string searching_;
		private int found_count_;

		public Action<string> on_search_complete { get; set; }
		public estimator estimator { get; } = new estimator( "Searching for Photos" );
		public string search_text { get; private set; } = "";

		// the tree root (no folder); its children are the top folders
		public picture_folder_node picture_folders() => root_;

		public void update_search_text()
		{
			var folder = searching_;
			search_text = folder != null ? "Searching " + folder + " - " + found_count_ + " Photos Found" : "";
		}

		public void search_async( string folder, search_info si )
		{
			int gen = generation_;
			Task.Run( () =>
			{
				try
				{
					search( folder, si, gen );
				}
				catch ( Exception e )
				{
					logger.Error( "search failed " + folder + " : " + e.Message );
				}
				finally
				{
					on_search_complete?.Invoke( folder );
				}
			} );
		}

		public void search_single_folder( string folder ) => search( folder, new search_info(), generation_ );

		// stops the searches running (they end without changing the tree) and empties the tree
		public void clear()
		{
			lock ( lock_ )
			{
				++generation_;
				root_.children = new List<picture_folder_node>();
			}
		}

		public files_sync_list files_sync
		{
			get { lock ( lock_ ) return files_sync_; }
			set
			{
				lock ( lock_ ) files_sync_ = value;
				Task.Run( () => index_synced_files() );
			}
		}

		private void index_synced_files()
		{
			IReadOnlyList<string> files;
			lock ( lock_ )
			{
				files = files_sync_.files;
				files_sync_ = new files_sync_list( new string[0] );
			}
			foreach ( var folder in files.Where( picture_folder_node.is_picture ).Select( Path.GetDirectoryName ).Distinct() )
				try
				{
					search_single_folder( folder );
				}
				catch ( Exception e )
				{
					logger.Error( "can't index synced folder " + folder + " : " + e.Message );
				}
		}

		private void search( string folder, search_info si, int gen )
		{
			if ( si.add == add_search_type.add_if_no_add_subfolder && root_.children.Any( c => c.covers( folder ) ) )
				return;
			searching_ = folder;
			found_count_ = 0;
			estimator.start( 1 );
			try
			{
				picture_cache_collection.inst.init();
				var dir = new DirectoryInfo( folder );
				var node = dir.Exists ? build( dir, 0, si, gen ) : null;
				lock ( lock_ )
					if ( gen == generation_ )
						put( folder, node );
			}
			catch ( OperationCanceledException )
			{
				logger.Debug( "search cancelled " + folder );
			}
			finally
			{
				searching_ = null;
				estimator.complete();
			}
		}

		// the folder's node with its subtree, or null when it holds no pictures and needn't be forced
		private picture_folder_node build( DirectoryInfo dir, int depth, search_info si, int gen )
		{
			if ( gen != generation_ )
				throw new OperationCanceledException();
			var pictures = list_pictures( dir.FullName );
			var subdirs = new List<DirectoryInfo>();
			try
			{
				subdirs = dir.EnumerateDirectories().Where( d => ( d.Attributes & ( FileAttributes.Hidden | FileAttributes.System ) ) == 0 )
					.OrderBy( d => d.Name, StringComparer.OrdinalIgnoreCase ).ToList();
			}
			catch ( Exception e )
			{
				logger.Error( "can't list folders of " + dir.FullName + " : " + e.Message );
			}
			estimator.add_to_total( subdirs.Count );
			estimator.advance();
			var children = subdirs.Select( d => build( d, depth + 1, si, gen ) ).Where( c => c != null ).ToList();
			bool forced = depth <= si.force_levels && ( si.force_type == node_force_type.force_all || subdirs.Count == 0 );
			if ( pictures.Count == 0 && children.Count == 0 && !forced )
				return null;
			found_count_ += pictures.Count;
			return new picture_folder_node( dir.FullName ) { pictures = pictures, children = children };
		}

		// the pictures directly in the folder, recorded in the picture cache
		private static List<string> list_pictures( string folder )
		{
			try
			{
				var pictures = Directory.EnumerateFiles( folder ).Where( picture_folder_node.is_picture ).OrderBy( f => f, StringComparer.OrdinalIgnoreCase ).ToList();
				foreach ( var p in pictures )
					picture_cache_collection.inst.file_info( p );
				return pictures;
			}
			catch ( Exception e )
			{
				logger.Error( "can't list pictures of " + folder + " : " + e.Message );
				return new List<string>();
			}
		}

		// puts node (null = nothing) in the tree as the folder's node; called under lock_
		private void put( string folder, picture_folder_node node )
		{
			var parent = root_.all().FirstOrDefault( n => n.children.Any( c => c.is_folder( folder ) ) );
			if ( parent == null )
			{
				var cover = root_.all().LastOrDefault( n => n.covers( folder ) );
				if ( cover == null )
				{
					// a new top folder: top folders below it are now part of it
					var top = root_.children.Where( c => !picture_folder_node.norm( c.full_name ).StartsWith( picture_folder_node.norm( folder ) + "\\" ) );
					root_.children = node == null ? top.ToList() : sorted( top.Concat( new[] { node } ) );
					return;
				}
				if ( node == null )
					return;
				// the folders between the covering one and this one
				parent = cover;
				var parts = new DirectoryInfo( folder ).FullName.Substring( cover.full_name.TrimEnd( '\\', '/' ).Length + 1 ).Split( new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries );
				var path = cover.full_name;
				foreach ( var part in parts.Take( parts.Length - 1 ) )
				{
					path = Path.Combine( path, part );
					var mid = new picture_folder_node( path );
					parent.children = sorted( parent.children.Concat( new[] { mid } ) );
					parent = mid;
				}
			}
			var rest = parent.children.Where( c => !c.is_folder( folder ) );
			parent.children = node == null ? rest.ToList() : sorted( rest.Concat( new[] { node } ) );
		}

		private static List<picture_folder_node> sorted( IEnumerable<picture_folder_node> nodes ) =>
			nodes.OrderBy( n => n.full_name, StringComparer.OrdinalIgnoreCase ).ToList();

		// drops the pictures whose size the cache found odd (too thin, too small); they count as the folder's ignored pictures
		public void ignore_weird_ratios()
		{
			foreach ( var n in root_.all().Skip( 1 ).ToList() )
			{
				var weird = n.pictures.Where( p => !picture_cache_collection.inst.file_info( p ).is_ratio_valid() ).ToList();
				if ( weird.Count == 0 )
					continue;
				lock ( lock_ )
				{
					n.pictures = n.pictures.Except( weird ).ToList();
					n.ignored_pictures = n.ignored_pictures.Concat( weird ).ToList();
				}
			}
		}

		/// <summary>
		/// Rebuilds the tree from a saved folder tree (its folders and pictures; folders gone from disk are left out). With rescan,
		/// each folder's pictures are then listed again from disk in the background. on_loaded follows, on any thread.
		/// </summary>
		public void from_observable_node_tree( observable_folder_node former_root, Action on_loaded, bool rescan )
		{
			lock ( lock_ )
			{
				++generation_;
				root_.children = sorted( saved_folders( former_root ) );
			}
			if ( !rescan )
			{
				on_loaded();
				return;
			}
			int gen = generation_;
			Task.Run( () =>
			{
				picture_cache_collection.inst.init();
				foreach ( var n in root_.all().Skip( 1 ).ToList() )
				{
					if ( gen != generation_ ) break;
					var pictures = list_pictures( n.full_name );
					if ( !pictures.SequenceEqual( n.pictures ) )
						lock ( lock_ ) n.pictures = pictures;
				}
				on_loaded();
			} );
		}

		private static List<picture_folder_node> saved_folders( observable_folder_node n )
		{
			var folders = new List<picture_folder_node>();
			foreach ( var c in n.children.Where( c => !c.is_link ) )
				if ( c.is_dummy )
					folders.AddRange( saved_folders( c ) );
				else if ( Directory.Exists( c.full_name ) )
					folders.Add( new picture_folder_node( c.full_name )
					{
						pictures = c.picture_folders.Select( p => p.Item2.pictures ).FirstOrDefault() ?? new List<string>(),
						children = saved_folders( c ),
					} );
			return folders;
		}
	}
}
