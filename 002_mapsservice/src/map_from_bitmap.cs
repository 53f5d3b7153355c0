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
    /// Marker colour as 0xRRGGBB, compared against the value from fast_bitmap_image.pixel.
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
        return (IReadOnlyList<Point>) points_;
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
    /// Returns the most common length of horizontal marker-colour runs, or 0 if there are none;
    /// avg_height does the same for vertical runs.
    /// </summary>
    private static int avg_width(fast_bitmap_image fast)
    {
      List<int> intList = new List<int>();
      for (int index1 = 0; index1 < fast.height; ++index1)
      {
        for (int index2 = 0; index2 < fast.width; ++index2)
        {
          if ((int) fast.pixel(index2, index1) == 16646144)
          {
            int num = 0;
            for (; index2 < fast.width && (int) fast.pixel(index2, index1) == 16646144; ++index2)
              ++num;
            intList.Add(num);
          }
        }
      }
      if (intList.Count < 1)
        return 0;
      return intList.GroupBy<int, int>((Func<int, int>) (w => w)).Select(w => new
      {
        value = w.Key,
        count = w.Count<int>()
      }).OrderByDescending(w => w.count).First().value;
    }

    private static int avg_height(fast_bitmap_image fast)
    {
      List<int> intList = new List<int>();
      for (int index1 = 0; index1 < fast.width; ++index1)
      {
        for (int index2 = 0; index2 < fast.height; ++index2)
        {
          if ((int) fast.pixel(index1, index2) == 16646144)
          {
            int num = 0;
            for (; index2 < fast.height && (int) fast.pixel(index1, index2) == 16646144; ++index2)
              ++num;
            intList.Add(num);
          }
        }
      }
      if (intList.Count < 1)
        return 0;
      return intList.GroupBy<int, int>((Func<int, int>) (w => w)).Select(w => new
      {
        value = w.Key,
        count = w.Count<int>()
      }).OrderByDescending(w => w.count).First().value;
    }

    public static bool has_any_point(BitmapImage img)
    {
      fast_bitmap_image fast = new fast_bitmap_image(img);
      for (int y = 0; y < fast.height; ++y)
      {
        for (int x = 0; x < fast.width; ++x)
        {
          if ((int) fast.pixel(x, y) == 16646144)
            return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Rejects markers in the bottom 25 rows of the right half of the image. A pixel away from the
    /// edges counts only when at least one of its eight neighbours is also marker colour; edge
    /// pixels are always accepted.
    /// </summary>
    private static bool can_add_point(fast_bitmap_image fast, int x, int y, int avg_width, int avg_height)
    {
      if (y >= fast.height - 25 && x >= fast.width / 2)
        return false;
      if (x > 0 && x < fast.width - 1 && (y > 0 && y < fast.height - 1))
      {
        for (int index1 = x - 1; index1 <= x + 1; ++index1)
        {
          for (int index2 = y - 1; index2 <= y + 1; ++index2)
          {
            if (index1 != x || index2 != y)
            {
              if ((int) fast.pixel(index1, index2) == 16646144)
                return true;
            }
          }
        }
        return false;
      }
      return true;
    }

    /// <summary>
    /// Scans rows top to bottom. Each marker pixel that passes can_add_point is recorded, then it
    /// and its neighbourhood are cleared so the same dot is not counted twice.
    /// </summary>
    public static map_from_bitmap extract_from_bitmap(BitmapImage img)
    {
      fast_bitmap_image fast = new fast_bitmap_image(img);
      int avgWidth = map_from_bitmap.avg_width(fast);
      int avgHeight = map_from_bitmap.avg_height(fast);
      // Only the 1x1 and 2x2 dot sizes have dedicated clearing; any other size logs a warning and
      // falls back to clearing a rectangle.
      if (avgWidth > 2 || avgHeight > 2)
        map_from_bitmap.logger.Warn((object) ("invalid width/height - we can't properly compute the locations " + (object) avgWidth + "," + (object) avgHeight));
      List<Point> pointList = new List<Point>();
      for (int index1 = 0; index1 < fast.height; ++index1)
      {
        for (int index2 = 0; index2 < fast.width; ++index2)
        {
          if ((int) fast.pixel(index2, index1) == 16646144)
          {
            if (map_from_bitmap.can_add_point(fast, index2, index1, avgWidth, avgHeight))
              pointList.Add(new Point((double) index2, (double) index1));
            fast.clear_pixel(index2, index1);
            if (avgWidth == 1 && avgHeight == 1)
              map_from_bitmap.clear_pixel_1x1(fast, index2, index1);
            else if (avgWidth == 2 && avgHeight == 2)
              map_from_bitmap.clear_pixel_2x2(fast, index2, index1);
            else
              map_from_bitmap.clear_pixel_general(fast, index2, index1, avgWidth, avgHeight);
          }
        }
      }
      return new map_from_bitmap()
      {
        height_ = fast.height,
        width_ = fast.width,
        points_ = pointList,
        after_modification_ = fast.after_modification(),
        palette_ = fast.palette
      };
    }

    private static void clear_pixel_1x1(fast_bitmap_image fast, int x, int y)
    {
    }

    /// <summary>
    /// If the right-hand neighbour is still marker colour, the dot is taken to extend right;
    /// otherwise it extends left. The 2x2 block below is cleared accordingly.
    /// </summary>
    private static void clear_pixel_2x2(fast_bitmap_image fast, int x, int y)
    {
      bool flag = true;
      if (x + 1 < fast.width && (int) fast.pixel(x + 1, y) != 16646144)
        flag = false;
      if (flag)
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
      // Rows run from y - avg_h - 1, which is two rows above the symmetric range.
      for (int index1 = x - avg_w + 1; index1 < x + avg_w; ++index1)
      {
        for (int index2 = y - avg_h - 1; index2 < y + avg_h; ++index2)
          fast.safe_clear_pixel(index1, index2);
      }
    }

    /// <summary>
    /// Trims spots, farthest first, until their count equals the number of points. It then keeps
    /// dropping spots while each is within 3.5% of the previous spot's distance, removing one point
    /// per extra spot dropped.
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
        map_from_bitmap.logger.Debug((object) ("removed far spot " + (object) list[index].spot.middle + ", dist=" + (object) gps_coordinate.dist_meters(list[index].spot.middle, middle)));
      for (double num = 3.5; index < list.Count; spots.Remove(list[index++].spot), this.points_.RemoveAt(this.points_.Count - 1))
      {
        if ((double) (gps_coordinate.dist_meters(list[index - 1].spot.middle, middle) - gps_coordinate.dist_meters(list[index].spot.middle, middle)) >= (double) gps_coordinate.dist_meters(list[index - 1].spot.middle, middle) * num / 100.0)
          break;
        map_from_bitmap.logger.Debug((object) ("removed close-far spot " + (object) list[index].spot.middle + ", dist=" + (object) gps_coordinate.dist_meters(list[index].spot.middle, middle)));
      }
      for (; index < list.Count; ++index)
      {
        var spotDist = list[index];
        map_from_bitmap.logger.Debug((object) ("remaining spot " + (object) spotDist.spot.middle + ", dist=" + (object) gps_coordinate.dist_meters(spotDist.spot.middle, middle)));
      }
    }

    /// <summary>
    /// Returns an empty list when there are more points than spots. The spots list is trimmed in
    /// place before matching.
    /// </summary>
    public List<Tuple<Point, spot>> match_spots_to_ui_points(gps_coordinate middle, List<spot> spots)
    {
      List<Tuple<Point, spot>> tupleList = new List<Tuple<Point, spot>>();
      if (this.points.Count > spots.Count)
      {
        map_from_bitmap.logger.Debug((object) ("points=\r\n" + string.Join<Point>("\r\n", (IEnumerable<Point>) this.points.OrderBy<Point, double>((Func<Point, double>) (p => p.Y)).ThenBy<Point, double>((Func<Point, double>) (p => p.X)))));
        return tupleList;
      }
      this.ignore_furthest_spots(middle, spots);
      // Points run bottom row first and spots run south first, so image rows are paired with
      // latitude order.
      List<Point> list1 = this.points_.OrderByDescending<Point, double>((Func<Point, double>) (p => p.Y)).ThenBy<Point, double>((Func<Point, double>) (p => p.X)).ToList<Point>();
      List<spot> list2 = spots.OrderBy<spot, double>((Func<spot, double>) (s => s.middle.latitude)).ThenBy<spot, double>((Func<spot, double>) (s => s.middle.longitude)).ToList<spot>();
      while (list1.Count > 0)
      {
        double latitude = list1[0].Y;
        List<Point> match_points_now = list1.TakeWhile<Point>((Func<Point, bool>) (p => p.Y == latitude)).ToList<Point>();
        // Points sharing a row take the same number of next spots, reordered by longitude so they
        // match left to right.
        if (match_points_now.Count > 1)
        {
          List<spot> spots_now = list2.Take<spot>(match_points_now.Count).OrderBy<spot, double>((Func<spot, double>) (s => s.middle.longitude)).ToList<spot>();
          tupleList.AddRange(Enumerable.Range(0, match_points_now.Count).Select<int, Tuple<Point, spot>>((Func<int, Tuple<Point, spot>>) (i => new Tuple<Point, spot>(match_points_now[i], spots_now[i]))));
        }
        else
          tupleList.Add(new Tuple<Point, spot>(match_points_now[0], list2[0]));
        for (int index = 0; index < match_points_now.Count; ++index)
        {
          list1.RemoveAt(0);
          list2.RemoveAt(0);
        }
      }
      return tupleList;
    }

    private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  }
}
