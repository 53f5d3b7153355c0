// Stand-in for the Mixpanel analytics client (package mixpanel-csharp, not served by any registry
// here): Track records the event name and its properties in the log; nothing goes over the network.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;

namespace Mixpanel
{
	public class MixpanelClient
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		public MixpanelClient( string token, object config, object superProperties )
		{
			super_props_ = superProperties;
		}

		// properties: an anonymous object or a dictionary such as ExpandoObject
		public void Track( string @event, object properties )
		{
			var all = describe( super_props_ ).Concat( describe( properties ) );
			logger.Info( "mixpanel event " + @event + ": " + string.Join( ", ", all.Select( p => p.Key + "=" + p.Value ) ) );
		}

		static IEnumerable<KeyValuePair<string, object>> describe( object properties )
		{
			if( properties == null )
				return Enumerable.Empty<KeyValuePair<string, object>>();
			var dict = properties as IEnumerable<KeyValuePair<string, object>>;
			if( dict != null )
				return dict;
			return properties.GetType().GetProperties().Select( p => new KeyValuePair<string, object>( p.Name, p.GetValue( properties ) ) );
		}

		readonly object super_props_;
	}
}
