/*
 * Builds the tag list shown when editing the tags of a set of pictures, and narrows it by name.
 * set_pics merges every tag known overall with the tags found on the given pictures into one row
 * per name. It then adds each picture-owned tag as an editable row prefixed with "#", sorts the
 * rows and keeps them in all_. Changing filter_by_name rebuilds selected from all_ as a whole new
 * collection. The window only closes itself when clicked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using brinorix.Annotations;
using common;
using common.picture;
using common.tags;
using brinorix.picture;

namespace brinorix.tags
{
	/// <summary>
	/// One row of the tag list; each setter returns early on an unchanged value, so PropertyChanged
	/// is raised only for real changes.
	/// </summary>
	public class single_tag : INotifyPropertyChanged
	{
		private bool editable_;
		private string tag_name_ = "";
		private string tag_guid_ = "";
		private int current_filter_count_;
		private int all_count_;

		public bool editable
		{
			get => editable_;
			set
			{
				if( editable_ == value )
				{
					return;
				}

				editable_ = value;
				on_property_changed();
			}
		}

		public string tag_name
		{
			get => tag_name_;
			set
			{
				if( tag_name_ == value )
				{
					return;
				}

				tag_name_ = value;
				on_property_changed();
			}
		}

		public string tag_guid
		{
			get => tag_guid_;
			set
			{
				if( tag_guid_ == value )
				{
					return;
				}

				tag_guid_ = value;
				on_property_changed();
			}
		}

		public int current_filter_count
		{
			get => current_filter_count_;
			set
			{
				if( current_filter_count_ == value )
				{
					return;
				}

				current_filter_count_ = value;
				on_property_changed();
			}
		}

		public int all_count
		{
			get => all_count_;
			set
			{
				if( all_count_ == value )
				{
					return;
				}

				all_count_ = value;
				on_property_changed();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the name of the property whose setter calls this, so setters
		/// pass no argument.
		/// </summary>
		[NotifyPropertyChangedInvocator]
		protected virtual void on_property_changed( [CallerMemberName] string property_name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) );
		}
	}
	internal class edit_tags_view_model : INotifyPropertyChanged
	{
		private ObservableCollection<single_tag> selected_ = new ObservableCollection<single_tag>();
		private List<single_tag> all_ = new List<single_tag>();
		private string filter_by_name_ = "";

		public edit_tags_view_model()
		{
		}

		public string filter_by_name
		{
			get => filter_by_name_;
			set
			{
				if( filter_by_name_ == value )
				{
					return;
				}

				filter_by_name_ = value;
				on_property_changed();
				update_selected();
			}
		}

		private void update_selected()
		{
			var newlist = new ObservableCollection<single_tag>();

			// Both the filter and each name are lower-cased, so the match ignores case and can hit
			// anywhere in the name: "sun" matches "Sunset".
			var lower_filter = filter_by_name_.ToLower();
			// An empty filter copies every row of all_ unchanged.
			if( filter_by_name_ != "" )
			{
				foreach( var t in all_ )
				{
					if( t.tag_name.ToLower().Contains( lower_filter ) )
					{
						newlist.Add( t );
					}
				}
			}
			else
			{
				foreach( var t in all_ )
				{
					newlist.Add( t );
				}
			}

			// Goes through the setter so bindings get a PropertyChanged for selected and pick up
			// the new collection.
			selected = newlist;
		}

		public ObservableCollection<single_tag> selected
		{
			get => selected_;
			set
			{
				// No equality check here: every assignment notifies, even with the same
				// collection.
				selected_ = value;
				on_property_changed();
			}
		}

		public void set_pics( IReadOnlyList<picture_ctrl_item> pics )
		{
			// Materialized with ToList because it is searched once per tag name below; in each
			// pair Item1.tag_string is the name and Item2 the count.
			var all_tags = used_tags.inst.all_auto_tags.ToList();
			var auto_tags_for_these_pics =
				used_tags.inst.get_auto_tags_for_files( pics.Select( p => p.extra.full_name ).ToList() );

			// The set keeps each name once, so a tag known overall and also present on these
			// pictures yields a single row.
			var all_tag_names = new HashSet<string>();
			foreach( var a in all_tags )
			{
				all_tag_names.Add( a.Item1.tag_string );
			}

			foreach( var a in auto_tags_for_these_pics )
			{
				all_tag_names.Add( a.Item1.tag_string );
			}

			var tag_list = new List<single_tag>();

			foreach( var c in all_tag_names )
			{
				var overall_tag = all_tags.FirstOrDefault( f => f.Item1.tag_string == c );
				// A name absent from these pictures gets 0 as current_filter_count below.
				var tag_in_pics = auto_tags_for_these_pics.FirstOrDefault( f => f.Item1.tag_string == c );

				tag_list.Add( new single_tag
				{
					editable = false,
					tag_name = c,
					tag_guid = "",
					current_filter_count = tag_in_pics?.Item2 ?? 0,
					all_count = overall_tag.Item2
				} );
			}

			// Picture-owned tags have a single count, used both for these pictures and overall.
			foreach( var own_tag in used_tags.inst.get_myown_tags( pics ) )
			{
				tag_list.Add( new single_tag
				{
					editable = true,
					tag_name = "#" + own_tag.Item1,
					current_filter_count = own_tag.Item2,
					all_count = own_tag.Item2,
					tag_guid = ""
				} );
			}

			// Ordered by lower-cased name, so case does not split the order.
			all_ = tag_list.OrderBy( t => t.tag_name.ToLower() ).ToList();
			// The full sorted list is shown; a filter_by_name already set is not reapplied here,
			// only the next time it changes.
			var copylist = new ObservableCollection<single_tag>();
			foreach( var a in all_ )
			{
				copylist.Add( a );
			}

			selected = copylist;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void on_property_changed( [CallerMemberName] string property_name = null )
		{
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( property_name ) );
		}
	}

	public partial class edit_tags_window : Window
	{
		public edit_tags_window()
		{
			InitializeComponent();
		}

		private void on_click( object sender, RoutedEventArgs e )
		{
			Close();
		}
	}
}
