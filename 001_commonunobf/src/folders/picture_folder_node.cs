using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace common.folders
{
	/// <summary>
	/// A folder of the searcher's tree: the folder, its pictures and its subfolders that hold pictures.
	/// Lists are replaced, never changed in place, so readers on other threads always see a whole list.
	/// </summary>
	public class picture_folder_node
	{
		public static readonly string[] picture_extensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

		public string full_name { get; }
		public IReadOnlyList<picture_folder_node> children { get; internal set; } = new List<picture_folder_node>();
		public IReadOnlyList<string> pictures { get; internal set; } = new List<string>();
		// pictures dropped for an odd aspect ratio (folder_pictures_searcher.ignore_weird_ratios)
		public IReadOnlyList<string> ignored_pictures { get; internal set; } = new List<string>();
		public bool contains_ignored_pictures => ignored_pictures.Count > 0;

		public picture_folder_node( string full_name ) { this.full_name = full_name; }

		public static bool is_picture( string file ) => picture_extensions.Contains( Path.GetExtension( file ).ToLowerInvariant() );

		// the "My Photos" node, into which the searcher's tree is copied
		public static observable_folder_node create_new_root() => observable_folder_node.create_new_root();

		internal static string norm( string path ) => path.Replace( '/', '\\' ).TrimEnd( '\\' ).ToLowerInvariant();

		internal bool is_folder( string path ) => full_name != null && norm( full_name ) == norm( path );

		// path is this folder or lies below it
		internal bool covers( string path ) => full_name != null && ( is_folder( path ) || norm( path ).StartsWith( norm( full_name ) + "\\" ) );

		internal IEnumerable<picture_folder_node> all()
		{
			yield return this;
			foreach ( var c in children )
				foreach ( var n in c.all() )
					yield return n;
		}

		// n shows this node's children, with the same folder nodes and picture lists
		public bool is_same_tree( observable_folder_node n )
		{
			var folders = n.children.Where( c => !c.is_link && !c.is_dummy ).ToList();
			if ( folders.Count != children.Count )
				return false;
			for ( int i = 0; i < children.Count; ++i )
				if ( !folders[i].shows( children[i] ) || !children[i].is_same_tree( folders[i] ) )
					return false;
			return true;
		}

		// makes n's folder children match this node's children, keeping the nodes (and their view state) of folders still there
		public void update_observable_collection( observable_folder_node n ) => update_observable_collection( n, new Dictionary<string, observable_folder_node>() );

		// removed: the nodes taken out of their place (with their subtrees) by id, so a folder that moves in the tree keeps its view state
		private void update_observable_collection( observable_folder_node n, Dictionary<string, observable_folder_node> removed )
		{
			var old = n.children.Where( c => !c.is_link && !c.is_dummy ).ToList();
			foreach ( var gone in old.Where( o => !children.Any( c => c.is_folder( o.full_name ) ) ) )
			{
				n.children.Remove( gone );
				gone.walk( g => removed[g.unique_id] = g );
			}
			for ( int i = 0; i < children.Count; ++i )
			{
				var pf = children[i];
				var child = old.FirstOrDefault( o => pf.is_folder( o.full_name ) );
				if ( child == null )
				{
					child = n.add_child( new observable_folder_node( pf.full_name, false ) );
					// a folder that moved in the tree keeps its view state; one found under a checked folder is checked, as checking gives its subfolders
					if ( removed.TryGetValue( child.unique_id, out var was ) )
						child.copy_properties_from( was );
					else if ( n.is_checked )
						child.check_descendants();
				}
				int idx = n.children.IndexOf( child );
				if ( idx != i && i < n.children.Count )
					n.children.Move( idx, i );
				child.set_picture_folder( pf );
				pf.update_observable_collection( child, removed );
			}
		}
	}
}
