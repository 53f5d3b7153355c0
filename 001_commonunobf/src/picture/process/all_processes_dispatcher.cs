using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using common.folders;
using common.picture_draw;
using common.tags;
using common.ui.estimate;
using common.util;
using log4net;
using picture_cache;

namespace common.picture.process
{
	/// <summary>
	/// Runs the background work one step at a time (next_step, from the positioner's reload tick): a
	/// file-cache update over the folder tree when asked, otherwise making small copies (the
	/// "optimized" thumbnails) of the pictures, one at a time, current page first. Resizing waits
	/// while the folder search runs, while the cache is updated and while the loader pauses it. Beside
	/// that, the automatic tags of the pictures are found in the same order.
	/// </summary>
	public class all_processes_dispatcher
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		// set by the picture loader when it is created
		public static picture_resizer resizer { get; set; }

		private readonly all_pictures_to_process pics_;
		private readonly HashSet<string> resized_ = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
		private readonly HashSet<string> failed_ = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
		private readonly HashSet<string> untaggable_ = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
		private bool updating_cache_;
		private bool resizing_;
		private bool finding_tags_;
		private bool has_resize_work_ = true;

		public all_processes_dispatcher( all_pictures_to_process pics )
		{
			pics_ = pics;
		}

		// to call after a device sync copied files into a local folder (unique id, folder); no device
		// sync runs in this program, so nothing calls it yet
		public Action<string, string> after_sync { get; set; }
		public bool allow_synchronizing { get; set; }
		// the folder search; resizing waits until it completes
		public estimator searcher_estimator { get; set; }
		// when the tree's pictures are all in the cache with full info (on the worker thread)
		public Action on_update_sync_complete { get; set; }

		/// <summary>
		/// The small copy of a picture: named after its cache guid, which changes with the file. Null
		/// when the cache knows no such picture.
		/// </summary>
		public static string small_pic_file( string full_name )
		{
			var guid = picture_cache_collection.inst.file_info( full_name ).guid;
			return guid != null ? picture_dirs.inst.local_dir + @"small_pics\" + guid + ".jpg" : null;
		}

		// the small copy once made, else the picture itself
		public static string small_or_full_pic_file( string full_name )
		{
			var small = small_pic_file( full_name );
			return small != null && File.Exists( small ) ? small : full_name;
		}

		public bool is_updating_file_cache()
		{
			lock( this ) return updating_cache_;
		}

		// small copies are being made, or some are still to make
		public bool is_resizing()
		{
			lock( this ) return resizer != null && ( resizing_ || has_resize_work_ );
		}

		public void current_page_pics( List<string> full_names )
		{
			pics_.set_current_page( full_names );
			lock( this ) has_resize_work_ = true;
		}

		/// <summary>
		/// Re-checks the cache against the files, brings every picture of the tree into it with full info
		/// (size, orientation, GPS) and saves it. on_update_sync_complete runs once the tree is done,
		/// on_complete at the end; both on a worker thread. Ignored while an update runs.
		/// </summary>
		public void update_cache( observable_folder_node root, Action on_complete )
		{
			if( is_updating_file_cache() )
				return;
			// the tree belongs to the calling (UI) thread
			var files = all_pictures_to_process.tree_pictures( root );
			lock( this )
				updating_cache_ = true;
			Task.Run( () =>
			{
				try
				{
					var cache = picture_cache_collection.inst;
					cache.init();
					// known entries of changed files are recomputed, of vanished ones dropped
					cache.update_sync();
					logger.Info( "updating file cache: " + files.Count + " pictures" );
					foreach( var f in files )
						cache.file_info_fully_computed( f );
					on_update_sync_complete?.Invoke();
					cache.save_sync();
				}
				catch( Exception e )
				{
					logger.Error( "file cache update failed: " + e.Message );
				}
				finally
				{
					lock( this )
					{
						updating_cache_ = false;
						has_resize_work_ = true;
					}
				}
				on_complete?.Invoke();
			} );
		}

		/// <summary>
		/// Starts resizing the next picture that has no small copy, on a worker thread; one at a time.
		/// </summary>
		public void next_step()
		{
			global_sett.sett.inst.remaining_optimize_pic_count = remaining_to_resize;
			next_auto_tags_step();
			lock( this )
			{
				if( resizing_ || !has_resize_work_ || !can_resize() )
					return;
				resizing_ = true;
				// work asked for while this step runs (a new page, a cache update) stays asked for
				has_resize_work_ = false;
			}
			var r = resizer;
			Task.Run( () =>
			{
				bool found = false;
				try
				{
					picture_cache_collection.inst.init();
					var name = pics_.next( needs_resize );
					found = name != null;
					if( found && !r.resize( name, small_pic_file( name ) ) )
						lock( this ) failed_.Add( name );
					else if( found )
						lock( this ) resized_.Add( name );
				}
				catch( Exception e )
				{
					logger.Error( "resize failed: " + e.Message );
				}
				finally
				{
					lock( this )
					{
						resizing_ = false;
						has_resize_work_ |= found;
					}
				}
			} );
		}

		/// <summary>
		/// Finds the automatic tags of the next picture that has none (the positioner shows it as
		/// "Computing"), on a worker thread, one at a time, while the settings' timing allows.
		/// </summary>
		private void next_auto_tags_step()
		{
			if( !ms_store.can_run_find_auto_tags() || !global_sett.sett.inst.can_run_recognize_auto_tags_now() )
				return;
			lock( this )
			{
				if( finding_tags_ )
					return;
				finding_tags_ = true;
			}
			Task.Run( () =>
			{
				try
				{
					var name = pics_.next( needs_auto_tags );
					if( name != null && auto_tags_finder.find( name ) < 0 )
						lock( this ) untaggable_.Add( name );
				}
				finally
				{
					lock( this ) finding_tags_ = false;
				}
			} );
		}

		private bool needs_auto_tags( string full_name )
		{
			lock( this )
				if( untaggable_.Contains( full_name ) )
					return false;
			return used_tags.inst.get_auto_tags_for_single_file( full_name ) == null && File.Exists( full_name );
		}

		// pictures not yet known to have a small copy
		private int remaining_to_resize
		{
			get { lock( this ) return Math.Max( 0, pics_.count - resized_.Count - failed_.Count ); }
		}

		private bool can_resize()
		{
			var est = searcher_estimator;
			bool searching = est != null && !est.is_complete && !est.is_paused && est.done < est.total;
			return resizer != null && !resizer.pause_resize && !updating_cache_ && !searching;
		}

		private bool needs_resize( string full_name )
		{
			lock( this )
				if( resized_.Contains( full_name ) || failed_.Contains( full_name ) )
					return false;
			var small = File.Exists( full_name ) ? small_pic_file( full_name ) : null;
			if( small == null )
				return false;
			if( File.Exists( small ) )
			{
				lock( this ) resized_.Add( full_name );
				return false;
			}
			return true;
		}
	}
}
