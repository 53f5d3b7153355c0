/*
 * Holds a weighted set of GPS points (coordinate to count) and groups the points near a location
 * into spots. Grouping is greedy: each unused point seeds a spot made of all unused points within
 * the spot radius. If that gives MAX_SPOTS_PER_PICTURE or more spots, the radius is doubled and
 * grouping restarts. Spots whose middles lie closer than three spot radii are then merged
 * repeatedly.
 */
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
    /// Within this class the dictionary is only ever replaced, never changed in place, so a reader
    /// that took the reference under the lock can iterate it afterwards.
    /// </summary>
    private Dictionary<gps_coordinate, int> points_ = new Dictionary<gps_coordinate, int>();
    public const int MAX_SPOTS_PER_PICTURE = 40;
    private const double SPOT_INCREASE = 2.0;

    public IReadOnlyDictionary<gps_coordinate, int> points
    {
      get
      {
        lock (this)
          return points_;
      }
      set
      {
        // Copies the input, so later changes to the caller's dictionary don't reach this one.
        lock (this)
          points_ = value.ToDictionary(kv => kv.Key, kv => kv.Value);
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

    private IReadOnlyList<spot> merge_close_spots(List<spot> spots, long spot_radius_meters)
    {
      // With two or fewer spots nothing is merged, even if they are close.
      if (spots.Count <= 2)
        return spots;
      // Example: a 10 m spot radius merges spots whose middles are under 30 m apart. A merged spot
      // gets a new middle, so passes repeat until one pass makes no merge.
      long merge_distance = 3L * spot_radius_meters;
      bool merged = true;
      while (merged)
      {
        merged = false;
        for (int i = 0; i < spots.Count; ++i)
        {
          for (int j = i + 1; j < spots.Count; ++j)
          {
            if (gps_coordinate.dist_meters(spots[i].middle, spots[j].middle) < merge_distance)
            {
              spots[i] = spot.merge(new List<spot>()
              {
                spots[i],
                spots[j]
              });
              // After the removal, j now points at the next spot, so one candidate is skipped
              // in this pass; the outer while loop picks it up on the next pass.
              spots.RemoveAt(j);
              merged = true;
            }
          }
        }
      }
      return spots;
    }

    public IReadOnlyList<spot> get_spots_around_location(gps_coordinate middle, long spot_radius_meters, long picture_radius_meters)
    {
      Dictionary<gps_coordinate, int> candidates;
      lock (this)
        candidates = points_;
      List<spot> spotList = new List<spot>();
      HashSet<gps_coordinate> used = new HashSet<gps_coordinate>();
      // long.MaxValue means no picture limit: every stored point is a candidate.
      if (picture_radius_meters != long.MaxValue)
        candidates = candidates.Where(p => gps_coordinate.is_dist_within_meters(p.Key, middle, picture_radius_meters)).ToDictionary(p => p.Key, p => p.Value);
      while (true)
      {
        // Dictionary enumeration order decides which points become seeds, so the grouping can vary
        // with that order.
        foreach (KeyValuePair<gps_coordinate, int> seed in candidates)
        {
          if (!used.Contains(seed.Key))
          {
            // Only points not yet used are offered, so each coordinate ends up in at most one
            // spot.
            Dictionary<gps_coordinate, int> points = this.get_points_around_location(seed.Key, candidates.Where(p => !used.Contains(p.Key)), spot_radius_meters);
            spotList.Add(new spot(points));
            foreach (KeyValuePair<gps_coordinate, int> point in points)
              used.Add(point.Key);
          }
        }
        // Example: if a 10 m radius gives 45 spots, grouping retries at 20 m, then 40 m, until
        // fewer than 40 result. No candidates means zero spots and an immediate exit.
        if (spotList.Count >= MAX_SPOTS_PER_PICTURE)
        {
          spotList.Clear();
          used.Clear();
          spot_radius_meters = (long) (spot_radius_meters * SPOT_INCREASE);
        }
        else
          break;
      }
      // Merging uses the final radius, which may have been doubled.
      IReadOnlyList<spot> spots = this.merge_close_spots(spotList, spot_radius_meters);
      // The logged total counts distinct coordinates, not the summed point counts.
      location_manager.logger.Debug("spots around r=" + picture_radius_meters + " / spot=" + spot_radius_meters + ", found=" + spots.Sum(p => p.points.Count));
      return spots;
    }

    private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  }
}
