using System;
using System.Linq;
using System.Windows;

namespace maps_service
{
  public static class gps_util
  {
    /// <summary>
    /// Inches per metre, so dividing a pixel count by it gives metres at one pixel per inch.
    /// </summary>
    private const double DPI_TO_CM = 39.37007874015748;
    private const int VIRTUAL_TILE_SIZE = 256;
    public const int MAX_MAP_SIZE = 640;
    public const int MIN_ZOOM = 1;
    public const int MAX_ZOOM = 20;

    /// <summary>
    /// Zoom is shifted down by one before scaling, so every step down in zoom doubles the result:
    /// zoom 20 uses 2^1, zoom 19 uses 2^2.
    /// </summary>
    private static double get_raw_radius_1_screen_cm(int zoom)
    {
      double num1 = 0.1493;
      --zoom;
      double num2 = Math.Pow(2.0, (double) (MAX_ZOOM - zoom));
      return num1 * num2 * DPI_TO_CM;
    }

    /// <summary>
    /// Keeps the aspect ratio and truncates to whole pixels. A size below max_size on both sides is
    /// returned unchanged; for example, 1280x800 with max 640 becomes 640x400.
    /// </summary>
    public static System.Windows.Size scale_down(System.Windows.Size s, int max_size)
    {
      double width = s.Width;
      double height = s.Height;
      if (width < (double) max_size && height < (double) max_size)
        return s;
      double num = width > height ? (double) max_size / width : (double) max_size / height;
      width = (double) (int) (width * num);
      height = (double) (int) (height * num);
      return new System.Windows.Size(width, height);
    }

    /// <summary>
    /// The size is first capped at MAX_MAP_SIZE. The last step returns half the span times the
    /// square root of two, which is half the diagonal of a square of that span.
    /// </summary>
    public static long get_radius_meters(int zoom, System.Windows.Size size)
    {
      size = gps_util.scale_down(size, MAX_MAP_SIZE);
      double firstScreenCm = gps_util.get_raw_radius_1_screen_cm(zoom);
      double num = Math.Max(size.Width, size.Height);
      double val2 = 256.0 / num;
      long val1 = (long) (num / DPI_TO_CM * firstScreenCm * val2);
      return (long) Math.Sqrt((double) (2L * (val1 / 2L) * (val1 / 2L)));
    }

    public static double pixels_to_cm(int dist)
    {
      return (double) dist / DPI_TO_CM;
    }

    /// <summary>
    /// One four-hundredth of the map radius, never less than 10 metres.
    /// </summary>
    public static long get_spot_radius_meters(int zoom, System.Windows.Size size)
    {
      long val1 = gps_util.get_radius_meters(zoom, size) / 400L;
      if (val1 < 10L)
        val1 = 10L;
      return val1;
    }

    /// <summary>
    /// Starts up to two zoom levels above (four above at zoom 3 or below), capped at MAX_ZOOM, then
    /// steps down while the map radius is smaller than the spot's diameter. It stops at zoom + 1,
    /// and zoom 16 or above is returned unchanged.
    /// </summary>
    public static int zoom_to_spot(spot spot, int zoom, System.Windows.Size size)
    {
      if (zoom >= 16)
        return zoom;
      int num1 = zoom <= 3 ? 2 : 4;
      int num2 = zoom + 1;
      int val1 = Math.Min(zoom + num1, MAX_ZOOM);
      for (long val2 = gps_util.get_radius_meters(val1, size); val2 < spot.radius_meters * 2L && val1 > num2; val2 = gps_util.get_radius_meters(val1, size))
        --val1;
      return val1;
    }
  }
}
