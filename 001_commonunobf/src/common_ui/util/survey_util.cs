using System;
using System.Diagnostics;
using System.Reflection;
using common.global_sett;
using log4net;

namespace common_ui.util
{
	public static class survey_util
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		/// <summary>
		/// Opens the survey page (sett.survey_url) in the browser; nothing when no address is set.
		/// </summary>
		public static void show_survey()
		{
			var address = sett.inst.survey_url;
			if( string.IsNullOrWhiteSpace( address ) )
				return;
			try
			{
				Process.Start( address );
			}
			catch( Exception e )
			{
				logger.Error( "can't open the survey " + address + ": " + e.Message );
			}
		}
	}
}
