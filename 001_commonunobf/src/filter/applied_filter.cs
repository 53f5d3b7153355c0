using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using common.folders;
using common.picture;
using common.tags;
using log4net;

namespace common.filter
{
	/// <summary>
	/// The filter in use over the folder tree: the pictures of the checked folders under root that pass
	/// raw_filter. A pass runs when the criteria changed (raw_filter.needs_reapply) or force_reapply was called,
	/// the next time filtered_ctrl_items is read; the tree is read on the dispatcher (the UI thread owns it).
	/// Items are kept between passes (their selection and loaded state stay); their selection and pin changes
	/// are raised again as this object's "is_selected" / "is_multi_selected" / "is_pinned".
	/// </summary>
	public class applied_filter : INotifyPropertyChanged
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		private class folder_pics
		{
			public observable_folder_node node;
			public bool is_checked;
			public List<string> pictures;
		}

		private readonly Dispatcher dispatcher_;
		private readonly filter raw_ = new filter();
		private readonly object pass_lock_ = new object();
		private observable_folder_node root_;
		private observable_folder_node filter_root_;
		private IReadOnlyList<string> files_;
		private bool dirty_ = true;
		// counts force_reapply calls, so one during a pass (after its folders were read) is not lost
		private int reapply_count_;
		// lower-case full name -> item
		private readonly Dictionary<string, picture_ctrl_item> items_ = new Dictionary<string, picture_ctrl_item>();
		private readonly HashSet<string> selection_ = new HashSet<string>();
		private readonly HashSet<string> cut_ = new HashSet<string>();
		// results of the last pass
		private IReadOnlyList<picture_ctrl_item> filtered_ = new List<picture_ctrl_item>();
		private List<picture_ctrl_item> candidates_;
		private List<string> matched_in_all_folders_ = new List<string>();
		private int all_item_count_;
		private int hidden_count_;
		private DateTime min_time_ = DateTime.MinValue, max_time_ = DateTime.MaxValue;
		private IReadOnlyList<string> autocomplete_ = new List<string>();

		public applied_filter( Dispatcher dispatcher )
		{
			dispatcher_ = dispatcher;
			raw_.needs_reapply = true;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void on_property_changed( [CallerMemberName] string property_name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) );
		}

		public filter raw_filter => raw_;

		/// <summary>
		/// The folder tree filtered (its checked folders).
		/// </summary>
		public observable_folder_node root
		{
			set
			{
				root_ = value;
				force_reapply();
			}
		}

		/// <summary>
		/// The folder the filter starts from when one folder is shown at a time.
		/// </summary>
		public observable_folder_node filter_root
		{
			set
			{
				filter_root_ = value;
				force_reapply();
			}
		}

		public observable_folder_node start_node() => filter_root_ ?? root_;

		/// <summary>
		/// The pictures shown instead of those of the checked folders (an album's); null: the checked folders'.
		/// </summary>
		public IReadOnlyList<string> files
		{
			set
			{
				files_ = value;
				force_reapply();
			}
		}

		public void force_reapply()
		{
			Interlocked.Increment( ref reapply_count_ );
			dirty_ = true;
			raw_.needs_reapply = true;
		}

		/// <summary>
		/// Every folder's count follows raw_filter at the next pass (counts of all folders are computed by each pass).
		/// </summary>
		public void reapply_to_all_folders()
		{
			force_reapply();
		}

		/// <summary>
		/// Pictures cut (moved away) are left out while they are not at their old place.
		/// </summary>
		public void after_cut( List<string> cut_files )
		{
			lock( pass_lock_ )
				foreach( var f in cut_files )
					cut_.Add( key( f ) );
			force_reapply();
		}

		private static string key( string full_name ) => picture_settings.key( full_name );

		public IReadOnlyList<picture_ctrl_item> filtered_ctrl_items
		{
			get
			{
				if( dirty_ || raw_.needs_reapply )
				{
					// read the tree before taking the lock, so a UI thread waiting for the lock can't block the read
					int seen = Volatile.Read( ref reapply_count_ );
					var folders = collect_folders();
					lock( pass_lock_ )
					{
						do_pass( folders );
						if( Volatile.Read( ref reapply_count_ ) != seen )
							dirty_ = raw_.needs_reapply = true;
					}
				}
				lock( pass_lock_ )
					return filtered_;
			}
		}

		private List<folder_pics> collect_folders()
		{
			var files = files_;
			if( files != null )
				return new List<folder_pics> { new folder_pics { is_checked = true, pictures = files.ToList() } };
			Func<List<folder_pics>> collect = () =>
			{
				var list = new List<folder_pics>();
				// a checked link (My Shortcuts, My Devices) stands for its folder, with the folder's subfolders
				var linked = new HashSet<observable_folder_node>();
				root_?.root.walk( l =>
				{
					if( l.is_link && l.is_checked )
						root_.find_by_folder_name( l.link_path )?.walk( n => linked.Add( n ), observable_folder_node.walk_type.checked_only );
				} );
				root_?.walk( n =>
				{
					foreach( var pf in n.picture_folders )
						list.Add( new folder_pics { node = n, is_checked = n.is_checked || linked.Contains( n ), pictures = pf.Item2.pictures.ToList() } );
				}, observable_folder_node.walk_type.checked_only );
				return list;
			};
			if( dispatcher_ == null || dispatcher_.CheckAccess() )
				return collect();
			List<folder_pics> result = null;
			dispatcher_.Invoke( DispatcherPriority.Normal, (Action) ( () => result = collect() ) );
			return result;
		}

		private picture_ctrl_item item_of( string full_name )
		{
			var k = key( full_name );
			if( items_.TryGetValue( k, out var item ) )
				return item;
			item = new picture_ctrl_item { extra = picture_settings.inst.picture_info( full_name ) };
			item.PropertyChanged += item_property_changed;
			items_.Add( k, item );
			return item;
		}

		private void item_property_changed( object sender, PropertyChangedEventArgs e )
		{
			var item = sender as picture_ctrl_item;
			switch( e.PropertyName )
			{
				case nameof(picture_ctrl_item.is_multi_selected):
					lock( selection_ )
					{
						// while only the selection is shown, clearing the selection does not change what is shown
						if( item.is_multi_selected )
							selection_.Add( key( item.extra.full_name ) );
						else if( !raw_.only_selection )
							selection_.Remove( key( item.extra.full_name ) );
					}
					on_property_changed( e.PropertyName );
					break;
				case nameof(picture_ctrl_item.is_selected):
				case nameof(picture_ctrl_item.is_pinned):
					on_property_changed( e.PropertyName );
					break;
			}
		}

		private ISet<string> selection()
		{
			lock( selection_ )
				return new HashSet<string>( selection_ );
		}

		private void do_pass( List<folder_pics> folders )
		{
			dirty_ = false;
			raw_.needs_reapply = false;
			try
			{
				// the kept selection only lasts while only the selection is shown
				if( !raw_.only_selection )
					lock( selection_ )
					{
						selection_.Clear();
						foreach( var i in items_.Where( i => i.Value.is_multi_selected ) )
							selection_.Add( i.Key );
					}
				var sel = selection();
				var seen = new HashSet<string>();
				var candidates = new List<picture_ctrl_item>();
				var filtered = new List<picture_ctrl_item>();
				var matched_all = new List<string>();
				var own_counts = new Dictionary<observable_folder_node, int>();
				foreach( var f in folders )
				{
					int count = 0;
					foreach( var name in f.pictures )
					{
						var k = key( name );
						if( !seen.Add( k ) || ( cut_.Contains( k ) && !File.Exists( name ) ) )
							continue;
						var item = item_of( name );
						if( item.is_deleted )
							continue;
						bool ok = raw_.matches( item.extra, sel );
						if( f.is_checked )
						{
							candidates.Add( item );
							if( ok )
								filtered.Add( item );
						}
						if( ok )
						{
							count++;
							matched_all.Add( name );
						}
					}
					// an album's pictures (no folder node) count for no folder
					if( f.node != null )
						own_counts[f.node] = own_counts.TryGetValue( f.node, out var c ) ? c + count : count;
				}

				candidates_ = candidates;
				matched_in_all_folders_ = matched_all;
				filtered_ = filtered;
				all_item_count_ = candidates.Count;
				// hidden pictures left out for being hidden (the title counts the rest as filtered out)
				hidden_count_ = raw_.show_hidden_files == false ? candidates.Count( p => p.extra.is_hidden ) : 0;
				if( candidates.Count > 0 )
				{
					min_time_ = candidates.Min( p => p.extra.write_time );
					max_time_ = candidates.Max( p => p.extra.write_time );
				}
				else
				{
					min_time_ = DateTime.MinValue;
					max_time_ = DateTime.MaxValue;
				}
				autocomplete_ = candidates.SelectMany( p => p.extra.tags.Select( t => "#" + t ) )
					.Concat( candidates.SelectMany( p => used_tags.inst.get_auto_tags_for_single_file( p.extra.full_name )?.tags.Select( t => t.tag_string ) ?? new string[0] ) )
					.Distinct( StringComparer.OrdinalIgnoreCase ).OrderBy( t => t, StringComparer.OrdinalIgnoreCase ).ToList();
				set_folder_counts( own_counts );
			}
			catch( Exception e )
			{
				// a failed pass shows nothing and reports the total as unknown
				logger.Error( "filter pass failed " + e.Message );
				filtered_ = new List<picture_ctrl_item>();
				all_item_count_ = 0;
			}
		}

		// each folder's count: the pictures passing the filter in it and its subfolders
		private void set_folder_counts( Dictionary<observable_folder_node, int> own_counts )
		{
			Action set = () =>
			{
				Func<observable_folder_node, int> sum = null;
				sum = n =>
				{
					int total = ( own_counts.TryGetValue( n, out var c ) ? c : 0 ) + n.children.Where( ch => !ch.is_link && !ch.is_ignored ).Sum( ch => sum( ch ) );
					n.filtered_count = total;
					return total;
				};
				if( root_ != null )
					sum( root_ );
			};
			if( dispatcher_ == null || dispatcher_.CheckAccess() )
				set();
			else
				dispatcher_.BeginInvoke( DispatcherPriority.Normal, set );
		}

		/// <summary>
		/// Pictures of the checked folders before filtering (0: unknown, or the last pass failed).
		/// </summary>
		public int all_item_count => all_item_count_;

		/// <summary>
		/// Hidden pictures left out (0 while hidden pictures are shown).
		/// </summary>
		public int hidden_count => hidden_count_;

		/// <summary>
		/// Full names of the pictures passing the filter in this folder and its subfolders (checked or not).
		/// </summary>
		public IReadOnlyList<string> get_filtered_items_for_folder( string folder )
		{
			var prefix = key( folder ).TrimEnd( '\\' ) + "\\";
			lock( pass_lock_ )
				return matched_in_all_folders_.Where( f => key( f ).StartsWith( prefix ) ).ToList();
		}

		/// <summary>
		/// The items of these pictures that passes have met (checked folders or not); unknown names are left out.
		/// </summary>
		public List<picture_ctrl_item> items_of( IEnumerable<string> full_names )
		{
			lock( pass_lock_ )
				return full_names.Select( key ).Where( items_.ContainsKey ).Select( k => items_[k] ).ToList();
		}

		/// <summary>
		/// The filter takes whole folders: nothing is filtered out of the checked folders, and no
		/// checked link (My Shortcuts, My Devices) stands for folders that are not checked themselves.
		/// </summary>
		public bool is_folders_only()
		{
			bool linked = false;
			root_?.root.walk( l => linked |= l.is_link && l.is_checked );
			return !linked && raw_.matches_everything() && ( raw_.show_hidden_files == null || hidden_count_ == 0 );
		}

		public string tooltip()
		{
			var text = raw_.matches_everything() ? "No Filter" : "Filter: " + raw_.friendly_filter_string;
			if( raw_.ignored_tokens.Count > 0 )
				text += "\r\n(not understood, ignored: " + string.Join( " ", raw_.ignored_tokens ) + ")";
			return text;
		}

		/// <summary>
		/// Earliest and latest picture (file) dates of the checked folders; MinValue/MaxValue when none.
		/// </summary>
		public (DateTime min, DateTime max) min_max_timewise_pic()
		{
			lock( pass_lock_ )
				return (min_time_, max_time_);
		}

		/// <summary>
		/// Own and automatic tags of the pictures of the checked folders.
		/// </summary>
		public IReadOnlyList<string> autocomplete_tags_for_all_items
		{
			get
			{
				lock( pass_lock_ )
					return autocomplete_;
			}
		}

		/// <summary>
		/// How many pictures of the checked folders f would keep, without applying it; -1 before the first pass.
		/// </summary>
		public int get_filtered_count_for_other_filter( filter f )
		{
			lock( pass_lock_ )
			{
				if( candidates_ == null )
					return -1;
				var sel = selection();
				return candidates_.Count( p => f.matches( p.extra, sel ) );
			}
		}
	}
}
