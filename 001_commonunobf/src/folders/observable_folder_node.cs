using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace common.folders
{
	/// <summary>
	/// A node of the folder tree the folders pane shows: a folder (backed by a picture_folder_node of the searcher),
	/// a link to a folder (shortcuts, devices) or a section without folder ("My Albums"). The top root keeps the
	/// tree-wide state (changes, toggles, counts known, single/multi selection, the cut folder).
	/// </summary>
	[JsonObject( MemberSerialization.OptIn )]
	public class observable_folder_node : INotifyPropertyChanged
	{
		public enum walk_type
		{
			all,
			// nodes that stand for folders on disk: links (which show folders found elsewhere) are skipped with their subtrees
			file_system,
			// nodes whose check counts: hidden (ignored) folders are skipped with their subtrees
			checked_only,
		}

		[JsonProperty] private string folder_;
		[JsonProperty] private bool is_link_;
		[JsonProperty] private string dummy_name_;
		[JsonProperty] private bool is_checked_;
		[JsonProperty] private bool is_expanded_;
		[JsonProperty] private bool is_ignored_;
		private observable_folder_node parent_;
		private picture_folder_node picture_folder_;
		private IReadOnlyList<string> pictures_seen_;
		private bool is_visible_ = true, is_selected_, is_new_, is_cut_, propagate_ = true;
		private int pictures_count_, filtered_count_;
		// top root only
		private bool any_change_, any_toggle_done_, picture_counts_known_, select_multi_folders_;
		private observable_folder_node cut_folder_;

		public event PropertyChangedEventHandler PropertyChanged;

		[JsonConstructor]
		private observable_folder_node() { }

		internal observable_folder_node( string folder, bool is_link )
		{
			folder_ = folder;
			is_link_ = is_link;
		}

		public static observable_folder_node create_new_root() => new observable_folder_node( null, false );

		[JsonProperty( "children", Order = 2 )]
		public ObservableCollection<observable_folder_node> children { get; } = new ObservableCollection<observable_folder_node>();
		public observable_folder_node parent => parent_;
		public observable_folder_node root => parent_ == null ? this : parent_.root;
		public object tag { get; set; }

		public string full_name => folder_;
		public string link_path => is_link_ ? folder_ : null;
		public bool is_link => is_link_;
		public bool is_dummy => folder_ == null;
		public string unique_id => dummy_name_ != null || folder_ == null ? "dummy:" + dummy_name_ : ( is_link_ ? "link:" : "" ) + picture_folder_node.norm( folder_ );

		public string dummy_name
		{
			get { return dummy_name_; }
			set { if ( set( ref dummy_name_, value ) ) on_property_changed( nameof( friendly_name ) ); }
		}

		// the text shown in the tree: the section/device name, else the folder name (a top folder shows its path), and the count once known
		public string friendly_name
		{
			get
			{
				string name = dummy_name_ ?? ( parent_ == null || parent_.is_dummy ? folder_ : Path.GetFileName( folder_.TrimEnd( '\\', '/' ) ) );
				return root.picture_counts_known_ && pictures_count_ > 0 ? name + " (" + pictures_count_ + ")" : name;
			}
		}

		// pictures of the folder itself, shown here
		private IReadOnlyList<string> own_pictures => picture_folder_?.pictures ?? new List<string>();

		[JsonProperty( "pictures", Order = 1, NullValueHandling = NullValueHandling.Ignore )]
		private IReadOnlyList<string> saved_pictures
		{
			get { return picture_folder_ != null ? own_pictures : null; }
			set { picture_folder_ = new picture_folder_node( folder_ ) { pictures = value }; }
		}

		public IEnumerable<Tuple<string, picture_folder_node>> picture_folders
		{
			get
			{
				if ( picture_folder_ != null )
					yield return Tuple.Create( folder_, picture_folder_ );
			}
		}

		internal bool shows( picture_folder_node pf ) => picture_folder_ == pf && pictures_seen_ == pf.pictures;

		internal void set_picture_folder( picture_folder_node pf )
		{
			picture_folder_ = pf;
			pictures_seen_ = pf.pictures;
		}

		public observable_folder_node add_child( observable_folder_node child )
		{
			child.parent_ = this;
			children.Add( child );
			mark_changed();
			return child;
		}

		public observable_folder_node add_child_dummy( string label ) => add_child( new observable_folder_node( null, false ) { dummy_name_ = label } );

		public observable_folder_node add_child_link( string path ) => add_child( new observable_folder_node( path, true ) );

		public bool propagate_change_upwards_to_root
		{
			get { return propagate_; }
			set { propagate_ = value; }
		}

		// a view-state change that should be saved: reaches the root unless a node on the way stops it
		private void mark_changed()
		{
			for ( var n = this; n.parent_ != null; n = n.parent_ )
				if ( !n.propagate_ )
					return;
			root.any_change = true;
		}

		public bool any_change
		{
			get { return root.any_change_; }
			set { var r = root; r.set( ref r.any_change_, value ); }
		}

		public bool any_toggle_done
		{
			get { return root.any_toggle_done_; }
			set { var r = root; r.set( ref r.any_toggle_done_, value ); }
		}

		public bool picture_counts_known
		{
			get { return root.picture_counts_known_; }
			set { var r = root; r.set( ref r.picture_counts_known_, value ); }
		}

		public void update_friendly_pictures_count_after_picture_counts_known() => walk( n => n.on_property_changed( nameof( friendly_name ) ) );

		// false: checking a folder unchecks every folder that is neither above nor below it
		public bool select_multi_folders
		{
			get { return root.select_multi_folders_; }
			set { root.select_multi_folders_ = value; }
		}

		public bool is_checked
		{
			get { return is_checked_; }
			set
			{
				if ( is_checked_ == value ) return;
				set_checked( value );
				if ( value && !select_multi_folders )
					root.walk( n => { if ( n.is_checked_ && !n.has_ascendant( this ) && !has_ascendant( n ) ) n.set_checked( false ); } );
				any_toggle_done = true;
			}
		}

		private void set_checked( bool value )
		{
			if ( set( ref is_checked_, value, nameof( is_checked ) ) )
				mark_changed();
		}

		public void check_descendants() => walk( n => n.set_checked( true ) );

		public void uncheck_descendants() => walk( n => n.set_checked( false ) );

		public int checked_pictures_count()
		{
			int count = 0;
			walk( n => { if ( n.is_checked_ ) count += n.own_pictures.Count; }, walk_type.checked_only );
			return count;
		}

		public bool is_expanded
		{
			get { return is_expanded_; }
			set { if ( set( ref is_expanded_, value ) ) mark_changed(); }
		}

		public bool is_ignored
		{
			get { return is_ignored_; }
			set { if ( set( ref is_ignored_, value ) ) mark_changed(); }
		}

		public bool is_visible { get { return is_visible_; } set { set( ref is_visible_, value ); } }

		public bool is_selected { get { return is_selected_; } set { set( ref is_selected_, value ); } }

		public bool is_new { get { return is_new_; } set { set( ref is_new_, value ); } }

		// marking a node cut makes it the root's cut_folder and unmarks the one cut before
		public bool is_cut
		{
			get { return is_cut_; }
			set
			{
				if ( is_cut_ == value ) return;
				is_cut_ = value;
				var r = root;
				if ( value )
				{
					if ( r.cut_folder_ != null ) r.cut_folder_.is_cut = false;
					r.cut_folder_ = this;
				}
				else if ( r.cut_folder_ == this )
					r.cut_folder_ = null;
				on_property_changed();
			}
		}

		public observable_folder_node cut_folder => root.cut_folder_;

		public int pictures_count
		{
			get { return pictures_count_; }
			set { if ( set( ref pictures_count_, value ) ) on_property_changed( nameof( friendly_name ) ); }
		}

		public int filtered_count { get { return filtered_count_; } set { set( ref filtered_count_, value ); } }

		// pictures of the folder and its subfolders; hidden subfolders and subtrees that don't propagate are left out of the sums,
		// links keep the counts given to them
		public void compute_pictures_count()
		{
			foreach ( var c in children )
				c.compute_pictures_count();
			if ( !is_link_ )
				pictures_count = own_pictures.Count + children.Where( c => !c.is_ignored_ && c.propagate_ ).Sum( c => c.pictures_count_ );
		}

		public void walk( Action<observable_folder_node> visit, walk_type how = walk_type.all )
		{
			if ( how == walk_type.file_system && is_link_ ) return;
			if ( how == walk_type.checked_only && is_ignored_ ) return;
			visit( this );
			foreach ( var c in children )
				c.walk( visit, how );
		}

		// visits a copy of the children, so visit may change the tree
		public void safe_walk( Action<observable_folder_node> visit )
		{
			visit( this );
			foreach ( var c in children.ToList() )
				c.safe_walk( visit );
		}

		// n is this node or one above it
		public bool has_ascendant( observable_folder_node n )
		{
			for ( var p = this; p != null; p = p.parent_ )
				if ( p == n )
					return true;
			return false;
		}

		public int ascendant_count()
		{
			int count = 0;
			for ( var p = parent_; p != null; p = p.parent_ )
				++count;
			return count;
		}

		// the node of a folder (not a link to it), or null
		public observable_folder_node find_by_folder_name( string folder )
		{
			observable_folder_node found = null;
			walk( n => { if ( found == null && !n.is_dummy && picture_folder_node.norm( n.folder_ ) == picture_folder_node.norm( folder ) ) found = n; },
				walk_type.file_system );
			return found;
		}

		public observable_folder_node find_by_id( string id )
		{
			observable_folder_node found = null;
			walk( n => { if ( found == null && n.unique_id == id ) found = n; } );
			return found;
		}

		// the view state kept between runs
		public void copy_properties_from( observable_folder_node other )
		{
			set_checked( other.is_checked_ );
			is_expanded = other.is_expanded_;
			is_ignored = other.is_ignored_;
		}

		public string to_json() => JsonConvert.SerializeObject( this );

		public static observable_folder_node from_json( string text )
		{
			var node = JsonConvert.DeserializeObject<observable_folder_node>( text );
			node.set_parents();
			return node;
		}

		private void set_parents()
		{
			foreach ( var c in children )
			{
				c.parent_ = this;
				c.set_parents();
			}
		}

		private bool set<T>( ref T field, T value, [CallerMemberName] string property_name = null )
		{
			if ( EqualityComparer<T>.Default.Equals( field, value ) ) return false;
			field = value;
			on_property_changed( property_name );
			return true;
		}

		private void on_property_changed( [CallerMemberName] string property_name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) );
		}
	}
}
