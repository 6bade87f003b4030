/*
 * Turns a stream of recorded points into roads. A point near an existing road repaints that road.
 * Any other point extends the current line or starts a new one, and the new line begins at the
 * last on-road point when that point is within maxGap and had the same kind. The state kept
 * between calls is the line being extended, that snapped point and its kind.
 */
namespace SimpleRoadMap
{
  public sealed class RoadRecorder
  {
    RoadLine active; RoadPoint anchor; int lastKind;
    public void Reset() { active = null; anchor = null; }
    public bool Record(RoadData data, RoadPoint point, int kind, double maxGap, double radius, RoadNetwork cachedNetwork = null)
    {
      RoadNetwork network = cachedNetwork ?? new RoadNetwork(data, radius);
      RoadNear near = network.Nearest(point);
      if (near != null)
      {
        bool changed = network.Paint(near.point, radius, kind);
        // Extension stops unless the road hit is the active line with the same kind. The anchor
        // and kind are always updated.
        if (!ReferenceEquals(active, near.line) || active.kind != kind) active = null; anchor = near.point; lastKind = kind;
        return changed;
      }
      if (active == null || active.kind != kind || RoadModel.Distance(active.points[active.points.Count - 1], point) > maxGap)
      {
        active = null;
        // Starts the new line at the snapped point so it joins the road just left.
        if (anchor != null && lastKind == kind && RoadModel.Distance(anchor, point) <= maxGap) active = RoadModel.Add(data, null, new RoadPoint(anchor.x, anchor.z), kind, maxGap);
      }
      active = RoadModel.Add(data, active, point, kind, maxGap); anchor = null; lastKind = kind;
      return true;
    }
  }
}
