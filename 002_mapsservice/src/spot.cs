/*
 * A spot is a group of weighted GPS points. Its middle is the centre of the points' bounding box,
 * and its radius is the distance from that middle to the farthest point. merge builds a new spot
 * from the union of several spots' points.
 */
using common.geotags;
using System;
using System.Collections.Generic;
using System.Linq;

namespace maps_service
{
  public class spot
  {
    private const int MAX_POINTS_FOR_FAST_COMPUTE_MIDDLE = 10;
    public readonly gps_coordinate middle;
    public readonly IReadOnlyDictionary<gps_coordinate, int> points;
    public readonly long radius_meters;

    public int point_count()
    {
      // Sums the counts, not the coordinates; {A:3, B:2} gives 5.
      return this.points.Sum(p => p.Value);
    }

    public spot(IReadOnlyDictionary<gps_coordinate, int> points)
    {
      this.points = points;
      this.middle = this.get_middle_point(points);
      // Enumerable.Max throws on an empty sequence, so points must contain at least one entry.
      this.radius_meters = points.Max(p => gps_coordinate.dist_meters(this.middle, p.Key));
    }

    private gps_coordinate get_middle_point(IReadOnlyDictionary<gps_coordinate, int> points)
    {
      double min_latitude = points.Min(p => p.Key.latitude);
      double max_latitude = points.Max(p => p.Key.latitude);
      double min_longitude = points.Min(p => p.Key.longitude);
      double max_longitude = points.Max(p => p.Key.longitude);
      // A plain bounding-box midpoint, not weighted by counts. Example: latitudes 10 and 12 give
      // 11.
      return new gps_coordinate()
      {
        latitude = (min_latitude + max_latitude) / 2.0,
        longitude = (min_longitude + max_longitude) / 2.0
      };
    }

    public static spot merge(IReadOnlyList<spot> spots)
    {
      Dictionary<gps_coordinate, int> points = new Dictionary<gps_coordinate, int>();
      foreach (spot spot in spots)
      {
        foreach (KeyValuePair<gps_coordinate, int> point in spot.points)
        {
          try
          {
            // A coordinate present in several spots makes Add throw; the catch ignores it, so the
            // count from the earlier spot is kept.
            points.Add(point.Key, point.Value);
          }
          catch
          {
          }
        }
      }
      return new spot(points);
    }
  }
}
