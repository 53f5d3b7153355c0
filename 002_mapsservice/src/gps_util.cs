/*
 * Converts a zoom level and map size into ground distances in meters: the radius a map picture
 * covers, the radius of a spot, and a zoom level that frames a given spot. Sizes are capped to
 * MAX_MAP_SIZE first, keeping their aspect ratio.
 */
using System;
using System.Linq;
using System.Windows;

namespace maps_service
{
  public static class gps_util
  {
    private const double DPI_TO_CM = 39.37007874015748;
    private const int VIRTUAL_TILE_SIZE = 256;
    public const int MAX_MAP_SIZE = 640;
    public const int MIN_ZOOM = 1;
    public const int MAX_ZOOM = 20;

    private static double get_raw_radius_1_screen_cm(int zoom)
    {
      double meters_per_pixel_at_max_zoom = 0.1493;
      // Zoom is shifted down by one, so zoom 20 gives scale 2^1 = 2 and each lower level doubles
      // the result.
      --zoom;
      double scale = Math.Pow(2.0, MAX_ZOOM - zoom);
      return meters_per_pixel_at_max_zoom * scale * DPI_TO_CM;
    }

    public static System.Windows.Size scale_down(System.Windows.Size s, int max_size)
    {
      double width = s.Width;
      double height = s.Height;
      if (width < max_size && height < max_size)
        return s;
      // Example: 1280x720 gives ratio 640/1280 = 0.5, so 640x360, truncated to whole pixels; a
      // side exactly equal to max_size still goes through here with ratio 1.
      double ratio = width > height ? max_size / width : max_size / height;
      width = (int) (width * ratio);
      height = (int) (height * ratio);
      return new System.Windows.Size(width, height);
    }

    public static long get_radius_meters(int zoom, System.Windows.Size size)
    {
      size = gps_util.scale_down(size, MAX_MAP_SIZE);
      double firstScreenCm = gps_util.get_raw_radius_1_screen_cm(zoom);
      double span_pixels = Math.Max(size.Width, size.Height);
      double tiles_per_pixel = VIRTUAL_TILE_SIZE / span_pixels;
      // span_pixels cancels out, so the span depends only on zoom. At zoom 20 it is 256*0.1493*2 ≈
      // 76 m, and the returned half-diagonal is sqrt(2*38*38) ≈ 53 m.
      long span_meters = (long) (span_pixels / DPI_TO_CM * firstScreenCm * tiles_per_pixel);
      return (long) Math.Sqrt(2L * (span_meters / 2L) * (span_meters / 2L));
    }

    public static double pixels_to_cm(int dist)
    {
      return dist / DPI_TO_CM;
    }

    public static long get_spot_radius_meters(int zoom, System.Windows.Size size)
    {
      // Example: at zoom 20, 53/400 truncates to 0, so the 10 m floor applies.
      long radius = gps_util.get_radius_meters(zoom, size) / 400L;
      if (radius < 10L)
        radius = 10L;
      return radius;
    }

    public static int zoom_to_spot(spot spot, int zoom, System.Windows.Size size)
    {
      // Starts 2 levels above zoom (4 levels when zoom > 3), capped at MAX_ZOOM. It then steps
      // down while the picture radius is under twice the spot radius, but never below zoom+1.
      if (zoom >= 16)
        return zoom;
      int levels_above = zoom <= 3 ? 2 : 4;
      int lowest_zoom = zoom + 1;
      int spot_zoom = Math.Min(zoom + levels_above, MAX_ZOOM);
      for (long radius = gps_util.get_radius_meters(spot_zoom, size); radius < spot.radius_meters * 2L && spot_zoom > lowest_zoom; radius = gps_util.get_radius_meters(spot_zoom, size))
        --spot_zoom;
      return spot_zoom;
    }
  }
}
