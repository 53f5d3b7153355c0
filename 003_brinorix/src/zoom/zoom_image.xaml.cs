/*
 * Draws a magnified part of another Image control's bitmap, following the mouse. mouse_at maps a
 * point on the displayed image to source pixels and picks a capture rectangle around it. The
 * capture is this control's size in device pixels divided by the zoom factor, kept inside the
 * bitmap. It also computes zoom_rect, a marker rectangle in zoom_parent's coordinates. OnRender
 * crops the source bitmap to that capture and stretches it over the whole control. Set image and
 * zoom_parent first; update re-runs the last mouse position after the image or layout changes.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using common;
using common.util;
using log4net;
using global_sett = common.global_sett;

namespace brinorix.zoom
{
	/// <summary>
	/// Interaction logic for zoom_image.xaml
	/// </summary>
	public partial class zoom_image : UserControl
	{
		private Rect zoom_rect_ = Rect.Empty;
		private Int32Rect source_rect_ = Int32Rect.Empty;
		private Image image_ = null;
		private FrameworkElement zoom_parent_ = null;
		System.Windows.Point last_mouse_ = new Point(0, 0);
		/// <summary>
		/// A value of -1 means no factor has been applied yet; the zoom_factor setter treats it as
		/// unset.
		/// </summary>
		private double zoom_factor_ = -1;
		private common.global_sett.zoom_factor_type zoom_factor_type_ = global_sett.zoom_factor_type.one_and_a_half;
		private bool is_generating_ = false;
		
		public zoom_image()
		{
			InitializeComponent();
			Background = Brushes.Transparent;
			// The field already holds one_and_a_half, but zoom_factor_ is still -1, so the setter
			// does not return early and sets 1.5.
			zoom_factor = global_sett.zoom_factor_type.one_and_a_half;
		}

		public bool is_generating {
			get {
				return is_generating_;
			}
			set {
				// No-op when unchanged; otherwise only the message's visibility follows the flag.
				if(is_generating_ == value)
					return;
				is_generating_ = value;
				generating_msg.Visibility = (is_generating_) ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		private BitmapSource source_bitmap {
			get {
				// Null when there is no image or its source is not a BitmapSource; mouse_at and
				// OnRender do nothing then.
				if(image_?.Source is BitmapSource)
					return image_.Source as BitmapSource;
				return null;
			}
		}

		public Image image {
			get {
				return image_;
			}
			set {
				if(image_ == value)
					return;
				image_ = value;
				// Redraws at once, but with the previous source_rect_; it is recomputed only by
				// mouse_at or update.
				force_draw();
			}
		}

		public common.global_sett.zoom_factor_type zoom_factor {
			get {
				return zoom_factor_type_;
			}
			set {
				if(zoom_factor_type_ == value && zoom_factor_ >= 0)
					return;

				zoom_factor_type_ = value;
				switch (zoom_factor_type_)
				{
					case global_sett.zoom_factor_type.one_half:
						zoom_factor_ = 0.5;
						break;
					case global_sett.zoom_factor_type.one:
						zoom_factor_ = 1;
						break;
					case global_sett.zoom_factor_type.one_and_a_half:
						zoom_factor_ = 1.5;
						break;
					case global_sett.zoom_factor_type.two:
						zoom_factor_ = 2;
						break;
					case global_sett.zoom_factor_type.two_and_a_half:
						zoom_factor_ = 2.5;
						break;
					case global_sett.zoom_factor_type.five:
						zoom_factor_ = 5;
						break;
				}
				force_draw();
			}
		}

		public Rect zoom_rect {
			get {
				return zoom_rect_;
			}
		}

		public Int32Rect source_rect {
			get {
				return source_rect_;
			}
		}

		public FrameworkElement zoom_parent {
			get {
				return zoom_parent_;
			}
			set {
				zoom_parent_ = value;
			}
		}

		/// <summary>
		/// These helpers assume a non-null source bitmap and image; mouse_at checks both before
		/// calling them.
		/// </summary>
		private int source_bitmap_pixel_width() {
			return source_bitmap.PixelWidth;
		}

		private int source_bitmap_pixel_height() {
			return source_bitmap.PixelHeight;
		}

		private double render_size_width() {
			return image_.RenderSize.Width;
		}

		private double render_size_height() {
			return image_.RenderSize.Height;
		}

		public void mouse_at(Point mouse) {
			last_mouse_ = mouse;
			if(image_ == null || zoom_parent == null || source_bitmap == null)
				return;
			// Points outside the image's render area are ignored, and the previous capture is
			// kept.
			var valid_x = (mouse.X >= 0 && mouse.X <= render_size_width());
			var valid_y = (mouse.Y >= 0 && mouse.Y <= render_size_height());
			if(!valid_x || !valid_y)
				return;
			
			// Scales render coordinates to source pixels, e.g. mouse (200,150) on a 400x300 render
			// of a 4000x3000 bitmap gives pixel (2000,1500).
			var source_pixel_x = (int)(((mouse.X)/ render_size_width()) * source_bitmap_pixel_width());
			var source_pixel_y = (int)(((mouse.Y) / render_size_height()) * source_bitmap_pixel_height());
			
			var scaling = dpi_util.generic_dpi_to_pixel();
			// Converts the control's size to device pixels, so at factor 1 each source pixel fills
			// one device pixel.
			var device_width = RenderSize.Width * scaling.Item1;
			var device_height = RenderSize.Height * scaling.Item2;
			
			// Adding 0.5 before truncating rounds to the nearest pixel: a 300-pixel-wide control
			// at 1.5 gives 200.5, so 200.
			int capture_width = (int)((device_width/zoom_factor_) + 0.5);
			int capture_height = (int)((device_height/zoom_factor_) + 0.5);
			
			// Centres the capture on the pixel, then slides it back inside the bitmap, e.g.
			// 2000-100 gives x 1900.
			int source_x = source_pixel_x - capture_width/2;
			int source_y = source_pixel_y - capture_height/2;
			if(source_x < 0) source_x = 0;
			if(source_x + capture_width >= source_bitmap_pixel_width()) source_x = source_bitmap_pixel_width() - capture_width;
			if(source_y < 0) source_y = 0;
			if(source_y + capture_height >= source_bitmap_pixel_height()) source_y = source_bitmap_pixel_height() - capture_height;
			
			// A negative origin after clamping means the capture is larger than the bitmap; the
			// old rectangle is then kept.
			if(source_x < 0 || source_y < 0)
				return;
			source_rect_ = new Int32Rect(source_x, source_y, capture_width, capture_height);
			
			// Render units per source pixel, divided by the zoom factor. For 400/1.5/4000 this is
			// about 0.0667, so a 200-pixel capture gives a half-width of about 13.3 around the
			// mouse.
			double source_to_render_x = render_size_width()/zoom_factor_/source_bitmap_pixel_width(); 
			double source_to_render_y = render_size_height()/zoom_factor_/source_bitmap_pixel_height();
			
			var render_zoom_top_left = new Point(mouse.X - (capture_width*source_to_render_x), mouse.Y - (capture_height*source_to_render_y));
			var render_zoom_bottom_right = new Point(mouse.X + (capture_width*source_to_render_x), mouse.Y + (capture_height*source_to_render_y));
			
			// Each edge overflow shifts the marker back inside the render area. The top-left clamp
			// extends the opposite corner by the same amount to keep the size.
			if(render_zoom_top_left.X < 0) {
				var overflow = -render_zoom_top_left.X;
				render_zoom_bottom_right.X += overflow;
				render_zoom_top_left.X = 0;
			}
			if(render_zoom_bottom_right.X >= render_size_width()) {
				var overflow = (render_zoom_bottom_right.X - render_size_width());
				render_zoom_top_left.X -= overflow;
				render_zoom_bottom_right.X -= overflow;
			}
			if(render_zoom_top_left.Y < 0) {
				var overflow = -render_zoom_top_left.Y;
				render_zoom_bottom_right.Y += overflow;
				render_zoom_top_left.Y = 0;
			}
			if(render_zoom_bottom_right.Y >= render_size_height()) {
				var overflow = (render_zoom_bottom_right.Y - render_size_height()); 
				render_zoom_bottom_right.Y -= overflow;
				render_zoom_top_left.Y -= overflow;
			}
			// TransformToAncestor requires zoom_parent to be an ancestor of the image. Min and Abs
			// keep the rectangle valid if the transform flips an axis.
			var top_left = this.image.TransformToAncestor(zoom_parent).Transform(render_zoom_top_left);
			var bottom_right = this.image.TransformToAncestor(zoom_parent).Transform(render_zoom_bottom_right);
			var left = Math.Min(top_left.X, bottom_right.X);
			var top = Math.Min(top_left.Y, bottom_right.Y);
			zoom_rect_ = new Rect(left, top, Math.Abs(bottom_right.X - top_left.X), Math.Abs(bottom_right.Y - top_left.Y)); 
			force_draw();
		}

		public void update() {
			logger.Debug("updating zoomed image");
			// mouse_at redraws only when it reaches the end, so the extra redraw covers its early
			// returns.
			mouse_at(last_mouse_);
			force_draw();
		}

		private void force_draw() {
			InvalidateVisual();
		}

		protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
		{
			// Draws nothing for an empty or negative source rectangle, as before the first valid
			// mouse_at.
			if(source_bitmap != null && source_rect_.Width > 0 && source_rect_.Height > 0 && source_rect_.X >= 0 && source_rect_.Y >= 0) {
				try {
				var cropped_bitmap = new CroppedBitmap(source_bitmap, source_rect_);
				// The cropped bitmap is frozen before it is drawn.
				cropped_bitmap.Freeze();
				drawingContext.DrawImage(cropped_bitmap, new Rect(new Point(0, 0), new System.Windows.Size(RenderSize.Width, RenderSize.Height)));
				}
				catch(Exception e){ logger.Error("zoom_image: can't crop " + source_rect_ + ": " + e.Message); }
			} else {
				logger.Info("zoom_image: invalid source rect");
			}
			base.OnRender(drawingContext);
		}
		static private ILog logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
