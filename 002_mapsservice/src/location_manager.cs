using common.geotags;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace maps_service
{
  public class location_manager
  {
    /// <summary>
    /// Maps each coordinate to a count; the sum over a spot is its point_count.
    /// </summary>
    private Dictionary<gps_coordinate, int> points_ = new Dictionary<gps_coordinate, int>();
    public const int MAX_SPOTS_PER_PICTURE = 40;
    private const double SPOT_INCREASE = 2.0;

    public IReadOnlyDictionary<gps_coordinate, int> points
    {
      get
      {
        // The getter hands out the live dictionary, not a copy, so the lock only covers the
        // reference read.
        lock (this)
          return (IReadOnlyDictionary<gps_coordinate, int>) points_;
      }
      set
      {
        // The setter copies the input, so later changes to the caller's collection do not affect
        // this manager.
        lock (this)
          points_ = value.ToDictionary<KeyValuePair<gps_coordinate, int>, gps_coordinate, int>((Func<KeyValuePair<gps_coordinate, int>, gps_coordinate>) (kv => kv.Key), (Func<KeyValuePair<gps_coordinate, int>, int>) (kv => kv.Value));
      }
    }

    private Dictionary<gps_coordinate, int> get_points_around_location(gps_coordinate middle, IEnumerable<KeyValuePair<gps_coordinate, int>> points, long radius_meters)
    {
      Dictionary<gps_coordinate, int> dictionary = new Dictionary<gps_coordinate, int>();
      foreach (KeyValuePair<gps_coordinate, int> point in points)
      {
        if (gps_coordinate.is_dist_within_meters(point.Key, middle, radius_meters))
          dictionary.Add(point.Key, point.Value);
      }
      return dictionary;
    }

    /// <summary>
    /// Keeps merging any two spots closer than three spot radii until a full pass makes no change.
    /// The list is changed in place, and two or fewer spots are returned as given.
    /// </summary>
    private IReadOnlyList<spot> merge_close_spots(List<spot> spots, long spot_radius_meters)
    {
      if (spots.Count <= 2)
        return (IReadOnlyList<spot>) spots;
      long num = 3L * spot_radius_meters;
      bool flag = true;
      while (flag)
      {
        flag = false;
        for (int index1 = 0; index1 < spots.Count; ++index1)
        {
          for (int index2 = index1 + 1; index2 < spots.Count; ++index2)
          {
            if (gps_coordinate.dist_meters(spots[index1].middle, spots[index2].middle) < num)
            {
              spot spot = spot.merge((IReadOnlyList<spot>) new List<spot>()
              {
                spots[index1],
                spots[index2]
              });
              spots[index1] = spot;
              // After the removal, index2 now points at the next spot, so one candidate is skipped
              // in this pass; the outer while loop picks it up on the next pass.
              spots.RemoveAt(index2);
              flag = true;
            }
          }
        }
      }
      return (IReadOnlyList<spot>) spots;
    }

    /// <summary>
    /// Grows spots greedily: each coordinate not yet used seeds a spot of all unused coordinates
    /// within spot_radius_meters. Passing long.MaxValue as picture_radius_meters skips the
    /// picture-radius filter.
    /// </summary>
    public IReadOnlyList<spot> get_spots_around_location(gps_coordinate middle, long spot_radius_meters, long picture_radius_meters)
    {
      Dictionary<gps_coordinate, int> dictionary1;
      lock (this)
        dictionary1 = points_;
      List<spot> spotList = new List<spot>();
      HashSet<gps_coordinate> used = new HashSet<gps_coordinate>();
      if (picture_radius_meters != long.MaxValue)
        dictionary1 = dictionary1.Where<KeyValuePair<gps_coordinate, int>>((Func<KeyValuePair<gps_coordinate, int>, bool>) (p => gps_coordinate.is_dist_within_meters(p.Key, middle, picture_radius_meters))).ToDictionary<KeyValuePair<gps_coordinate, int>, gps_coordinate, int>((Func<KeyValuePair<gps_coordinate, int>, gps_coordinate>) (p => p.Key), (Func<KeyValuePair<gps_coordinate, int>, int>) (p => p.Value));
      while (true)
      {
        foreach (KeyValuePair<gps_coordinate, int> keyValuePair in dictionary1)
        {
          if (!used.Contains(keyValuePair.Key))
          {
            Dictionary<gps_coordinate, int> points = this.get_points_around_location(keyValuePair.Key, dictionary1.Where<KeyValuePair<gps_coordinate, int>>((Func<KeyValuePair<gps_coordinate, int>, bool>) (p => !used.Contains(p.Key))), spot_radius_meters);
            spotList.Add(new spot((IReadOnlyDictionary<gps_coordinate, int>) points));
            foreach (KeyValuePair<gps_coordinate, int> keyValuePair2 in points)
              used.Add(keyValuePair2.Key);
          }
        }
        // With 40 or more spots, everything is discarded and rebuilt with twice the radius,
        // repeating until fewer than 40 remain.
        if (spotList.Count >= 40)
        {
          spotList.Clear();
          used.Clear();
          spot_radius_meters = (long) ((double) spot_radius_meters * 2.0);
        }
        else
          break;
      }
      IReadOnlyList<spot> list2 = this.merge_close_spots(spotList, spot_radius_meters);
      location_manager.logger.Debug((object) ("spots around r=" + (object) picture_radius_meters + " / spot=" + (object) spot_radius_meters + ", found=" + (object) list2.Sum<spot>((Func<spot, int>) (p => p.points.Count))));
      return list2;
    }

    private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  }
}
