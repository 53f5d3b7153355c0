/*
 * Records hide and delete actions on picture items in one shared list under a lock, and reverses
 * them one at a time. A hide is undone by clearing is_hidden. A delete is undone by passing the
 * pictures' full names to picture_settings.undelete_pics and then clearing both deleted flags.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using common.picture;
using log4net;

namespace common.undo
{
	// The hides and deletes of this run, newest last; undo_last takes back the newest one.
	public class undo_action
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		public static undo_action inst { get; } = new undo_action();

		public enum action_type
		{
			hide,
			delete,
		}

		private readonly List<KeyValuePair<action_type, List<picture_ctrl_item>>> actions_ = new List<KeyValuePair<action_type, List<picture_ctrl_item>>>();

		public void add_action( List<picture_ctrl_item> pics, action_type type )
		{
			// pics.ToList() stores a copy, so later changes to the caller's list do not alter the
			// recorded action.
			lock( this )
				actions_.Add( new KeyValuePair<action_type, List<picture_ctrl_item>>( type, pics.ToList() ) );
		}

		public void undo_last()
		{
			KeyValuePair<action_type, List<picture_ctrl_item>> last;
			// Only the pop is locked, and the flag resets run outside it; on an empty list nothing
			// happens.
			lock( this )
			{
				if( actions_.Count < 1 )
					return;
				last = actions_.Last();
				actions_.RemoveAt( actions_.Count - 1 );
			}
			logger.Info( "undo " + last.Key + " of " + last.Value.Count + " pictures" );
			switch( last.Key )
			{
			case action_type.hide:
				foreach( var p in last.Value )
					p.is_hidden = false;
				break;
			case action_type.delete:
				picture_settings.inst.undelete_pics( last.Value.Select( p => p.extra.full_name ) );
				// the reload tick's deleted-file check may have flagged the moved-away file too
				foreach( var p in last.Value )
					p.is_deleted_from_photawe = p.is_deleted_outside_photawe = false;
				break;
			}
		}
	}
}
