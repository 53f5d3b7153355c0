/*
 * Finds marker pixels of the exact value PLACE_PIXEL in a map image and turns each marker into one
 * UI point. It clears marker pixels in a working copy that becomes after_modification. Marker size
 * is taken from the most common horizontal and vertical run lengths, and that size decides how
 * much around each found pixel is cleared, so one marker yields one point.
 * match_spots_to_ui_points then trims the spots to the point count and pairs bottom image rows
 * with the southernmost spots, left to right by longitude.
 */
using common.geotags;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace maps_service
{
  public class map_from_bitmap
  {
    /// <summary>
    /// Compared against fast_bitmap_image.pixel, which packs red, green and blue as 0xRRGGBB and
    /// ignores alpha.
    /// </summary>
    private const int PLACE_PIXEL = 16646144;
    private int width_;
    private int height_;
    private List<Point> points_ = new List<Point>();
    private BitmapSource after_modification_;
    private BitmapPalette palette_;

    public int width
    {
      get
      {
        return width_;
      }
    }

    public int height
    {
      get
      {
        return height_;
      }
    }

    public IReadOnlyList<Point> points
    {
      get
      {
        return points_;
      }
    }

    public BitmapSource after_modification
    {
      get
      {
        return after_modification_;
      }
    }

    public BitmapPalette palette
    {
      get
      {
        return palette_;
      }
    }

    /// <summary>
    /// Returns the most frequent horizontal run length, not a mean. Example: runs 2, 2, 3 give 2.
    /// Ties go to the length seen first, since GroupBy keeps first-seen order and OrderByDescending
    /// is stable. With no marker pixels it returns 0.
    /// </summary>
    private static int avg_width(fast_bitmap_image fast)
    {
      List<int> run_lengths = new List<int>();
      for (int y = 0; y < fast.height; ++y)
      {
        for (int x = 0; x < fast.width; ++x)
        {
          if (fast.pixel(x, y) == PLACE_PIXEL)
          {
            int run_length = 0;
            // This loop leaves x just past the run, so the outer ++x also skips the non-marker
            // pixel that ended it.
            for (; x < fast.width && fast.pixel(x, y) == PLACE_PIXEL; ++x)
              ++run_length;
            run_lengths.Add(run_length);
          }
        }
      }
      if (run_lengths.Count < 1)
        return 0;
      return run_lengths.GroupBy(w => w).Select(w => new
      {
        value = w.Key,
        count = w.Count()
      }).OrderByDescending(w => w.count).First().value;
    }

    /// <summary>
    /// Same mode calculation as avg_width, but scanning columns for vertical runs.
    /// </summary>
    private static int avg_height(fast_bitmap_image fast)
    {
      List<int> run_lengths = new List<int>();
      for (int x = 0; x < fast.width; ++x)
      {
        for (int y = 0; y < fast.height; ++y)
        {
          if (fast.pixel(x, y) == PLACE_PIXEL)
          {
            int run_length = 0;
            for (; y < fast.height && fast.pixel(x, y) == PLACE_PIXEL; ++y)
              ++run_length;
            run_lengths.Add(run_length);
          }
        }
      }
      if (run_lengths.Count < 1)
        return 0;
      return run_lengths.GroupBy(h => h).Select(h => new
      {
        value = h.Key,
        count = h.Count()
      }).OrderByDescending(h => h.count).First().value;
    }

    /// <summary>
    /// Stops at the first marker pixel found.
    /// </summary>
    public static bool has_any_point(BitmapImage img)
    {
      fast_bitmap_image fast = new fast_bitmap_image(img);
      for (int y = 0; y < fast.height; ++y)
      {
        for (int x = 0; x < fast.width; ++x)
        {
          if (fast.pixel(x, y) == PLACE_PIXEL)
            return true;
        }
      }
      return false;
    }

    private static bool can_add_point(fast_bitmap_image fast, int x, int y, int avg_width, int avg_height)
    {
      // Rejects marker pixels in the bottom 25 rows of the right half of the image.
      if (y >= fast.height - 25 && x >= fast.width / 2)
        return false;
      // An interior pixel counts only if one of its 8 neighbours is still a marker pixel, so
      // isolated single pixels are dropped. Because the scan clears pixels as it goes, the
      // neighbours above and to the left may already be cleared. Pixels on the image border are
      // accepted without this check.
      if (x > 0 && x < fast.width - 1 && (y > 0 && y < fast.height - 1))
      {
        for (int nx = x - 1; nx <= x + 1; ++nx)
        {
          for (int ny = y - 1; ny <= y + 1; ++ny)
          {
            if (nx != x || ny != y)
            {
              if (fast.pixel(nx, ny) == PLACE_PIXEL)
                return true;
            }
          }
        }
        return false;
      }
      return true;
    }

    public static map_from_bitmap extract_from_bitmap(BitmapImage img)
    {
      fast_bitmap_image fast = new fast_bitmap_image(img);
      int avgWidth = map_from_bitmap.avg_width(fast);
      int avgHeight = map_from_bitmap.avg_height(fast);
      // The warning is only logged; extraction continues, and larger sizes fall through to
      // clear_pixel_general.
      if (avgWidth > 2 || avgHeight > 2)
        map_from_bitmap.logger.Warn("invalid width/height - we can't properly compute the locations " + avgWidth + "," + avgHeight);
      List<Point> found_points = new List<Point>();
      for (int y = 0; y < fast.height; ++y)
      {
        for (int x = 0; x < fast.width; ++x)
        {
          if (fast.pixel(x, y) == PLACE_PIXEL)
          {
            if (map_from_bitmap.can_add_point(fast, x, y, avgWidth, avgHeight))
              found_points.Add(new Point(x, y));
            // Clearing the pixel and its marker block keeps the scan from reporting the same
            // marker again further along the row or on the next rows.
            fast.clear_pixel(x, y);
            if (avgWidth == 1 && avgHeight == 1)
              map_from_bitmap.clear_pixel_1x1(fast, x, y);
            else if (avgWidth == 2 && avgHeight == 2)
              map_from_bitmap.clear_pixel_2x2(fast, x, y);
            else
              map_from_bitmap.clear_pixel_general(fast, x, y, avgWidth, avgHeight);
          }
        }
      }
      return new map_from_bitmap()
      {
        height_ = fast.height,
        width_ = fast.width,
        points_ = found_points,
        after_modification_ = fast.after_modification(),
        palette_ = fast.palette
      };
    }

    /// <summary>
    /// The caller has already cleared the pixel itself, so a 1x1 marker needs nothing more.
    /// </summary>
    private static void clear_pixel_1x1(fast_bitmap_image fast, int x, int y)
    {
    }

    private static void clear_pixel_2x2(fast_bitmap_image fast, int x, int y)
    {
      // The scan is row-major, so the first pixel found is normally the block's top-left. If the
      // right neighbour is not a marker pixel, the block is taken to extend left instead. At the
      // right edge extends_right stays true, and safe_clear_pixel ignores the out-of-range column.
      bool extends_right = true;
      if (x + 1 < fast.width && fast.pixel(x + 1, y) != PLACE_PIXEL)
        extends_right = false;
      if (extends_right)
      {
        fast.safe_clear_pixel(x + 1, y);
        fast.safe_clear_pixel(x, y + 1);
        fast.safe_clear_pixel(x + 1, y + 1);
      }
      else
      {
        fast.safe_clear_pixel(x - 1, y);
        fast.safe_clear_pixel(x - 1, y + 1);
        fast.safe_clear_pixel(x, y + 1);
      }
    }

    private static void clear_pixel_general(fast_bitmap_image fast, int x, int y, int avg_w, int avg_h)
    {
      // Example: avg_w 3 and avg_h 3 at (10, 10) clear columns 8 to 12 and rows 6 to 12.
      for (int px = x - avg_w + 1; px < x + avg_w; ++px)
      {
        for (int py = y - avg_h - 1; py < y + avg_h; ++py)
          fast.safe_clear_pixel(px, py);
      }
    }

    /// <summary>
    /// Mutates both the caller's spots list and points_. First it drops the furthest spots until
    /// spot and point counts match. It then keeps dropping the next furthest spot, together with
    /// the last point, while that spot's distance is within 3.5% of the previously removed one.
    /// </summary>
    private void ignore_furthest_spots(gps_coordinate middle, List<spot> spots)
    {
      if (spots.Count == this.points.Count)
        return;
      var list = spots.Select(s => new
      {
        spot = s,
        distance = gps_coordinate.dist_meters(middle, s.middle)
      }).OrderByDescending(s => s.distance).ToList();
      int index = 0;
      for (; spots.Count > points.Count; spots.Remove(list[index++].spot))
        map_from_bitmap.logger.Debug("removed far spot " + list[index].spot.middle + ", dist=" + gps_coordinate.dist_meters(list[index].spot.middle, middle));
      for (double close_percent = 3.5; index < list.Count; spots.Remove(list[index++].spot), this.points_.RemoveAt(this.points_.Count - 1))
      {
        // Example: the previously removed spot is at 1000 m. The next at 980 m (gap 20 < 35) is
        // also removed. A spot at 900 m (gap 80 ≥ 34.3) stops the loop.
        if (gps_coordinate.dist_meters(list[index - 1].spot.middle, middle) - gps_coordinate.dist_meters(list[index].spot.middle, middle) >= gps_coordinate.dist_meters(list[index - 1].spot.middle, middle) * close_percent / 100.0)
          break;
        map_from_bitmap.logger.Debug("removed close-far spot " + list[index].spot.middle + ", dist=" + gps_coordinate.dist_meters(list[index].spot.middle, middle));
      }
      for (; index < list.Count; ++index)
      {
        var spotDist = list[index];
        map_from_bitmap.logger.Debug("remaining spot " + spotDist.spot.middle + ", dist=" + gps_coordinate.dist_meters(spotDist.spot.middle, middle));
      }
    }

    public List<Tuple<Point, spot>> match_spots_to_ui_points(gps_coordinate middle, List<spot> spots)
    {
      List<Tuple<Point, spot>> matches = new List<Tuple<Point, spot>>();
      // With more UI points than spots no pairing is possible, so the empty list is returned and
      // only the points are logged.
      if (this.points.Count > spots.Count)
      {
        map_from_bitmap.logger.Debug("points=\r\n" + string.Join("\r\n", this.points.OrderBy(p => p.Y).ThenBy(p => p.X)));
        return matches;
      }
      this.ignore_furthest_spots(middle, spots);
      // Largest Y means the bottom of the image, which is paired with the lowest latitude, the
      // southernmost spots.
      List<Point> points_by_row = this.points_.OrderByDescending(p => p.Y).ThenBy(p => p.X).ToList();
      List<spot> spots_by_latitude = spots.OrderBy(s => s.middle.latitude).ThenBy(s => s.middle.longitude).ToList();
      while (points_by_row.Count > 0)
      {
        double latitude = points_by_row[0].Y;
        // Points with exactly the same Y form a row. The same number of southernmost remaining
        // spots are reordered by longitude and paired with the row's points from left to right.
        List<Point> match_points_now = points_by_row.TakeWhile(p => p.Y == latitude).ToList();
        if (match_points_now.Count > 1)
        {
          List<spot> spots_now = spots_by_latitude.Take(match_points_now.Count).OrderBy(s => s.middle.longitude).ToList();
          matches.AddRange(Enumerable.Range(0, match_points_now.Count).Select(i => new Tuple<Point, spot>(match_points_now[i], spots_now[i])));
        }
        else
          matches.Add(new Tuple<Point, spot>(match_points_now[0], spots_by_latitude[0]));
        // Removes the row's points and the same number of spots from the front of each list. These
        // are exactly the spots just used, because spots_now was taken from that front.
        for (int index = 0; index < match_points_now.Count; ++index)
        {
          points_by_row.RemoveAt(0);
          spots_by_latitude.RemoveAt(0);
        }
      }
      return matches;
    }

    private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  }
}
