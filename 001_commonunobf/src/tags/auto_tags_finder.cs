using System;
using System.Reflection;
using common.picture.process;
using common.util;
using image_recognition;
using log4net;

namespace common.tags
{
	/// <summary>
	/// Asks the image-recognition service about one picture (its small copy when made): the keywords
	/// become the picture's automatic tags, and the rating it suggests (1..10) is returned. -1 when
	/// recognition may not run (ms_store.can_run_find_auto_tags) or the picture can't be read.
	/// </summary>
	public static class auto_tags_finder
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		public static int find( string full_name )
		{
			if( !ms_store.can_run_find_auto_tags() )
				return -1;
			try
			{
				var found = recognition_client.analyze( all_processes_dispatcher.small_or_full_pic_file( full_name ) );
				used_tags.inst.set_auto_tags( full_name, found.keywords );
				return found.rating;
			}
			catch( Exception e )
			{
				logger.Error( "can't recognise " + full_name + ": " + e.Message );
				return -1;
			}
		}
	}
}
