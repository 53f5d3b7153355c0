/*
 * Requests from load, the preload methods and the setters go into two lists guarded by a lock on
 * the instance. A single background thread waits on that lock, takes main requests before
 * thumbnail requests, and decodes each file. It caches the result under a key made of the
 * lower-cased name plus the decode size (or "small"). The image is then handed to the item on the
 * dispatcher, unless the item has moved to another file. Changing main_size, is_zooming or
 * is_full_screen re-queues the current main item, because the decode size and so the cache key
 * depend on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using common.picture;
using common.picture.process;
using log4net;
using picture_cache;

namespace common.picture_load
{
	/// <summary>
	/// Loads images on one background thread and hands them to the items on the dispatcher: the main
	/// picture first (at the size of its rectangle, or real size while zooming or full-screen), then
	/// thumbnails (from the small copy when there is one, else from the original: "unoptimized").
	/// It also makes the small copies for the background resizing (all_processes_dispatcher).
	/// </summary>
	public class picture_loader : picture_resizer
	{
		private static ILog logger = LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

		/// <summary>
		/// The only instance; building it registers it as the resizer and starts the loader thread
		/// once.
		/// </summary>
		public static picture_loader inst { get; } = new picture_loader();

		// longest side of a thumbnail and of a small copy
		private const int SMALL_SIZE = 400;
		/// <summary>
		/// Per-kind limits on the number of cache entries; the oldest inserted entry of that kind
		/// is evicted first, whatever its use.
		/// </summary>
		private const int MAX_SMALL_CACHE = 1000;
		private const int MAX_MAIN_CACHE = 5;

		private class request
		{
			public picture_ctrl_item item; // null for a preload
			public string full_name;
			public bool main;
		}

		private readonly List<request> main_q_ = new List<request>();
		private readonly List<request> small_q_ = new List<request>();
		/// <summary>
		/// Holds both kinds; main_keys_ and small_keys_ keep insertion order for eviction.
		/// </summary>
		private readonly Dictionary<string, ImageSource> cache_ = new Dictionary<string, ImageSource>();
		private readonly Queue<string> small_keys_ = new Queue<string>();
		private readonly Queue<string> main_keys_ = new Queue<string>();
		/// <summary>
		/// True from taking a request off a queue until its load ends, so is_loading_now also
		/// covers the request in progress.
		/// </summary>
		private bool loading_;
		private picture_ctrl_item main_item_;
		private Size main_size_;
		private bool is_zooming_;
		private bool is_full_screen_;

		private picture_loader()
		{
			all_processes_dispatcher.resizer = this;
			new Thread( load_thread ) { IsBackground = true, Name = "picture_loader" }.Start();
		}

		public Dispatcher dispatcher { get; set; }
		public int main_pic_size { get; set; }
		public bool pause_resize { get; set; }
		/// <summary>
		/// These setters reload only when the value really changes.
		/// </summary>
		public Size main_size { get => main_size_; set { if( main_size_ == value ) return; main_size_ = value; reload_main(); } }
		public bool is_zooming { get => is_zooming_; set { if( is_zooming_ == value ) return; is_zooming_ = value; reload_main(); } }
		public bool is_full_screen { get => is_full_screen_; set { if( is_full_screen_ == value ) return; is_full_screen_ = value; reload_main(); } }

		public void load( picture_ctrl_item item )
		{
			if( item.extra == null )
				return;
			if( item.is_main_pic )
				main_item_ = item;
			var r = new request { item = item, full_name = item.extra.full_name, main = item.is_main_pic };
			ImageSource img;
			// A cache hit is set at once on the caller's thread; a miss goes to the front of its
			// queue.
			lock( this )
				cache_.TryGetValue( key( r ), out img );
			if( img != null )
				item.image_source = img;
			else
				enqueue( r, true );
		}

		// full-size images in this order, kept for when they become the main picture
		public void preload_in_order( List<picture_ctrl_item> pics )
		{
			// Each request is put at the front, so walking the list reversed keeps its order: for
			// A, B, C the queue becomes A, B, C. With no item, main_decode_size skips the
			// can_ask_realsize wait.
			foreach( var p in Enumerable.Reverse( pics ) )
				enqueue( new request { full_name = p.extra.full_name, main = true }, true );
		}

		public void preload_small_pics( List<picture_ctrl_item> pics )
		{
			// Appended, so thumbnails keep list order behind those already queued.
			foreach( var p in pics )
				enqueue( new request { item = p, full_name = p.extra.full_name }, false );
		}

		// the page changed: thumbnails that would be read from the originals are not wanted any more
		public void stop_loading_unoptimized_small_pics()
		{
			lock( this )
				small_q_.RemoveAll( r => !File.Exists( all_processes_dispatcher.small_pic_file( r.full_name ) ) );
		}

		public void clear()
		{
			lock( this )
			{
				main_q_.Clear();
				small_q_.Clear();
				cache_.Clear();
				small_keys_.Clear();
				main_keys_.Clear();
			}
		}

		public bool is_loading_now()
		{
			lock( this ) return loading_ || main_q_.Count > 0 || small_q_.Count > 0;
		}

		public bool resize( string full_name, string small_name )
		{
			try
			{
				var img = decode( full_name, SMALL_SIZE );
				var enc = new JpegBitmapEncoder { QualityLevel = 85 };
				enc.Frames.Add( BitmapFrame.Create( img ) );
				Directory.CreateDirectory( Path.GetDirectoryName( small_name ) );
				using( var f = File.Create( small_name ) )
					enc.Save( f );
				return true;
			}
			catch( Exception e )
			{
				logger.Error( "can't resize " + full_name + ": " + e.Message );
				return false;
			}
		}

		private void reload_main()
		{
			var m = main_item_;
			if( m?.extra != null )
				enqueue( new request { item = m, full_name = m.extra.full_name, main = true }, true );
		}

		// 0 = real size
		private int main_decode_size( picture_ctrl_item item )
		{
			bool real = ( is_zooming_ || is_full_screen_ ) && ( item == null || DateTime.Now >= item.can_ask_realsize );
			return real ? 0 : (int)Math.Max( main_size_.Width, main_size_.Height );
		}

		private string key( request r ) => r.full_name.ToLower() + "|" + ( r.main ? main_decode_size( r.item ).ToString() : "small" );

		private void enqueue( request r, bool first )
		{
			lock( this )
			{
				var q = r.main ? main_q_ : small_q_;
				// A request for the same item and file replaces the older one, moving it to its
				// new place.
				q.RemoveAll( o => o.item == r.item && o.full_name == r.full_name );
				q.Insert( first ? 0 : q.Count, r );
				// Wakes the loader thread waiting in load_thread.
				Monitor.Pulse( this );
			}
		}

		private void load_thread()
		{
			while( true )
			{
				request r;
				lock( this )
				{
					loading_ = false;
					while( main_q_.Count == 0 && small_q_.Count == 0 )
						Monitor.Wait( this );
					// Thumbnails are loaded only while no main request waits.
					var q = main_q_.Count > 0 ? main_q_ : small_q_;
					r = q[0];
					q.RemoveAt( 0 );
					loading_ = true;
				}
				try
				{
					load_one( r );
				}
				catch( Exception e )
				{
					// Errors are logged so the loop keeps serving later requests.
					logger.Error( "can't load " + r.full_name + ": " + e.Message );
				}
			}
		}

		private void load_one( request r )
		{
			string k = key( r );
			ImageSource img;
			lock( this )
				cache_.TryGetValue( k, out img );
			if( img == null )
			{
				// With main_pic_size 0 or less, main pictures are not loaded except full-screen.
				if( r.main && main_pic_size <= 0 && !is_full_screen_ )
					return;
				var small = r.main ? null : all_processes_dispatcher.small_pic_file( r.full_name );
				// A small copy is decoded as stored; without one the original is shrunk to 400.
				img = small != null && File.Exists( small ) ? decode( small, 0 )
					: decode( r.full_name, r.main ? main_decode_size( r.item ) : SMALL_SIZE );
				lock( this )
				{
					var keys = r.main ? main_keys_ : small_keys_;
					cache_[k] = img;
					keys.Enqueue( k );
					// Example: a sixth main image evicts the oldest of the five.
					while( keys.Count > ( r.main ? MAX_MAIN_CACHE : MAX_SMALL_CACHE ) )
						cache_.Remove( keys.Dequeue() );
				}
			}
			if( r.item == null )
				return;
			// shown at screen size until the real size may be asked for
			var wait = r.item.can_ask_realsize - DateTime.Now;
			// Until can_ask_realsize the screen-size image is shown; the delayed reload then gets
			// key size 0.
			if( r.main && ( is_zooming_ || is_full_screen_ ) && wait > TimeSpan.Zero )
				Task.Delay( wait ).ContinueWith( t => reload_main() );
			Action give = () =>
			{
				// the item may show another picture by now
				if( r.item.extra != null && r.item.extra.full_name == r.full_name )
					r.item.image_source = img;
			};
			// Without a dispatcher the image is set on the loader thread.
			var d = dispatcher;
			if( d != null )
				d.BeginInvoke( give, DispatcherPriority.Background );
			else
				give();
		}

		// frozen, file closed; size = longest side in pixels, 0 = as stored
		private static BitmapSource decode( string file, int size )
		{
			var stored = size > 0 ? picture_cache_collection.inst.file_info( file ).size : new Size();
			// never larger than stored
			if( size >= Math.Max( stored.Width, stored.Height ) )
				size = 0;
			using( var s = File.OpenRead( file ) )
			{
				var bmp = new BitmapImage();
				bmp.BeginInit();
				// OnLoad reads the whole stream in EndInit, so the file closes after; Freeze lets
				// other threads use it.
				bmp.CacheOption = BitmapCacheOption.OnLoad;
				bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
				bmp.StreamSource = s;
				// Setting one side keeps the aspect ratio; the longer side gets the size.
				if( size > 0 && stored.Height > stored.Width )
					bmp.DecodePixelHeight = size;
				else if( size > 0 )
					bmp.DecodePixelWidth = size;
				bmp.EndInit();
				bmp.Freeze();
				return bmp;
			}
		}
	}
}
