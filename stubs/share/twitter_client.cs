// Stand-in for Twitter (a sign-in service the app posts pictures to; can't be had here): takes the
// post, records it in the log and answers that it went through.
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
			logger.Info( "twitter post: \"" + message + "\" with " + string.Join( ", ", files ) );
			return true;
		}
	}
}
