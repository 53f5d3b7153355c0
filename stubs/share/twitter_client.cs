// Stand-in for Twitter (a sign-in service the app posts pictures to; can't be had here): takes the
// post and records it in the log; nothing is sent, so it answers that the post did not go through.
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace share_services
{
	public static class twitter_client
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		public static bool post( string message, IReadOnlyList<string> files )
		{
			logger.Info( "twitter post (not sent, no service here): \"" + message + "\" with " + string.Join( ", ", files ) );
			return false;
		}
	}
}
