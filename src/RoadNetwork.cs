/*
 * Builds a grid index of short curve-sampled sections over every road line and uses it to find the
 * nearest road, decide which of several overlapping parallel lines draws a stretch and with what
 * kind, produce render pieces, and add paint records. The constructor ranks lines longest first
 * and fills the grid. Nearest, Resolve, GetRenderParts and Paint all gather candidates through
 * Around and measure them with Project. Resolve results and the render list are cached, and Paint
 * clears neither.
 */
using System;
using System.Collections.Generic;

namespace SimpleRoadMap
{
  public sealed class RoadNetwork
  {
    readonly double radius;
    readonly RoadEraseIndex erased;
    readonly RoadPaintIndex painted;
    readonly RoadData data;
    /// <summary>
    /// Grid buckets keyed by Key(x, z). A section is listed in every cell its bounding box touches.
    /// </summary>
    readonly Dictionary<long, List<Section>> cells = new Dictionary<long, List<Section>>();
    /// <summary>
    /// Maps a line id to its position in longest-first order. A lower rank wins ties in Nearest and
    /// can make another line non-canonical in ResolveUncached.
    /// </summary>
    readonly Dictionary<string, int> ranks = new Dictionary<string, int>();
    /// <summary>
    /// Memo of Resolve results keyed by the exact query, capped at 32768 entries.
    /// </summary>
    readonly Dictionary<ResolutionKey, Resolution> resolutions = new Dictionary<ResolutionKey, Resolution>();
    List<RoadRenderPart> renderParts;
    public int ResolutionCount { get; private set; }

    public RoadNetwork(RoadData data, double radius)
    {
      this.data = data; this.radius = Math.Max(.25, radius);
      RoadMerge.EnsureIds(data);
      erased = new RoadEraseIndex(data); painted = new RoadPaintIndex(data);
      List<RoadLine> lines = new List<RoadLine>(data.lines); Dictionary<string, double> lengths = new Dictionary<string, double>();
      foreach (RoadLine line in lines) { double length = 0; for (int i = 1; i < line.points.Count; ++i) length += RoadModel.Distance(line.points[i - 1], line.points[i]); lengths[line.id] = length; }
      // Longest polyline first, with equal lengths ordered by ordinal id so ranks do not depend on
      // input order.
      lines.Sort((a, b) => { int result = lengths[b.id].CompareTo(lengths[a.id]); return result == 0 ? StringComparer.Ordinal.Compare(a.id, b.id) : result; });
      for (int l = 0; l < lines.Count; ++l)
      {
        RoadLine line = lines[l]; ranks[line.id] = l;
        // A one-point line still gets a zero-length section so that Nearest and Paint can find it.
        if (line.points.Count == 1) Add(new Section { line = line, a = line.points[0], b = line.points[0] });
        for (int i = 0; i + 1 < line.points.Count; ++i)
        {
          // Neighbours are clamped at the ends, so the first and last segments reuse their
          // endpoint as the outer control point.
          RoadPoint p0 = line.points[Math.Max(0, i - 1)], p1 = line.points[i], p2 = line.points[i + 1], p3 = line.points[Math.Min(line.points.Count - 1, i + 2)];
          // About one section per unit of length, kept between 4 and 256: a segment 10.2 long gets
          // 11, and one 1 long gets 4.
          int parts = Math.Max(4, Math.Min(256, (int)Math.Ceiling(RoadModel.Distance(p1, p2))));
          RoadPoint previous = p1;
          for (int n = 1; n <= parts; ++n)
          {
            RoadPoint sample = RoadCurve.Sample(p0, p1, p2, p3, (float)n / parts);
            // from and to are line parameters: the integer part is the segment index and the
            // fraction is the share along it, so piece 3 of 4 on segment 2 covers 2.5 to 2.75.
            Add(new Section { line = line, a = previous, b = sample, from = i + (n - 1.0) / parts, to = i + (double)n / parts });
            previous = sample;
          }
        }
      }
    }
    /// <summary>
    /// Packs x into the high 32 bits and z into the low 32 bits. The uint cast stops a negative z
    /// from sign-extending over x.
    /// </summary>
    static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }
    int Cell(double value) { return (int)Math.Floor(value / radius); }
    void Add(Section section)
    {
      for (int x = Cell(Math.Min(section.a.x, section.b.x)); x <= Cell(Math.Max(section.a.x, section.b.x)); ++x)
        for (int z = Cell(Math.Min(section.a.z, section.b.z)); z <= Cell(Math.Max(section.a.z, section.b.z)); ++z)
        {
          List<Section> list; long key = Key(x, z);
          if (!cells.TryGetValue(key, out list)) cells.Add(key, list = new List<Section>());
          list.Add(section);
        }
    }
    /// <summary>
    /// Lazily yields each distinct section registered in the cells covering the square of
    /// half-width distance around point. Sections may still lie farther than distance, so callers
    /// filter by projected distance.
    /// </summary>
    IEnumerable<Section> Around(RoadPoint point, double distance)
    {
      HashSet<Section> seen = new HashSet<Section>();
      for (int x = Cell(point.x - distance); x <= Cell(point.x + distance); ++x)
        for (int z = Cell(point.z - distance); z <= Cell(point.z + distance); ++z)
        {
          List<Section> list;
          if (cells.TryGetValue(Key(x, z), out list)) foreach (var section in list) if (seen.Add(section)) yield return section;
        }
    }
    static RoadNear Project(Section section, RoadPoint point)
    {
      double vx = section.b.x - section.a.x, vz = section.b.z - section.a.z, length = vx * vx + vz * vz;
      // The projection fraction is clamped to the segment, and a zero-length section projects to
      // its start point.
      double parameter = length < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((point.x - section.a.x) * vx + (point.z - section.a.z) * vz) / length));
      RoadPoint closest = new RoadPoint((float)(section.a.x + vx * parameter), (float)(section.a.z + vz * parameter));
      // The fraction is mapped into the section's from–to range. dx and dz are the unnormalised
      // section direction, used later for parallel checks.
      return new RoadNear { line = section.line, point = closest, parameter = section.from + (section.to - section.from) * parameter, distance = RoadModel.Distance(closest, point), dx = vx, dz = vz };
    }
    public RoadNear Nearest(RoadPoint point)
    {
      RoadNear best = null;
      foreach (var section in Around(point, radius))
      {
        RoadNear near = Project(section, point); if (near.distance > radius) continue;
        // Distances within 1e-6 count as equal, and the lower rank, meaning the longer line, then
        // wins.
        if (best == null || near.distance < best.distance - 1e-6 || Math.Abs(near.distance - best.distance) <= 1e-6 && ranks[near.line.id] < ranks[best.line.id]) best = near;
      }
      // If the closest point is erased the result is null, and no farther candidate is tried.
      return best != null && !erased.IsErased(best.line.id, best.parameter) ? best : null;
    }
    /// <summary>
    /// Equality compares fields exactly, so any float difference in a query gives a separate cache
    /// entry.
    /// </summary>
    struct ResolutionKey : IEquatable<ResolutionKey>
    {
      public string line; public double parameter, dx, dz; public float x, z;
      public bool Equals(ResolutionKey other) { return line == other.line && parameter == other.parameter && dx == other.dx && dz == other.dz && x == other.x && z == other.z; }
      public override bool Equals(object obj) { return obj is ResolutionKey && Equals((ResolutionKey)obj); }
      public override int GetHashCode() { return ((((((line.GetHashCode() * 397) ^ parameter.GetHashCode()) * 397) ^ x.GetHashCode()) * 397 ^ z.GetHashCode()) * 397 ^ dx.GetHashCode()) * 397 ^ dz.GetHashCode(); }
    }
    struct Resolution { public int kind; public bool canonical; }
    /// <summary>
    /// Returns whether line is canonical here, meaning it is the one that draws this spot, and
    /// outputs the kind to show.
    /// </summary>
    public bool Resolve(RoadLine line, double parameter, RoadPoint point, double dx, double dz, out int kind)
    {
      ResolutionKey key = new ResolutionKey { line = line.id, parameter = parameter, x = point.x, z = point.z, dx = dx, dz = dz };
      Resolution cached;
      if (resolutions.TryGetValue(key, out cached)) { kind = cached.kind; return cached.canonical; }
      bool result = ResolveUncached(line, parameter, point, dx, dz, out kind);
      // Once the cache is full, further results are still computed but no longer stored.
      if (resolutions.Count < 32768) resolutions[key] = new Resolution { kind = kind, canonical = result };
      return result;
    }
    bool ResolveUncached(RoadLine line, double parameter, RoadPoint point, double dx, double dz, out int kind)
    {
      // Counts only uncached evaluations.
      ++ResolutionCount;
      kind = line.kind;
      RoadPaint overlap = painted.Latest(line.id, parameter);
      bool canonical = true; Dictionary<string, RoadNear> otherLines = new Dictionary<string, RoadNear>();
      foreach (var section in Around(point, radius))
      {
        if (section.line.id == line.id) continue;
        RoadNear near = Project(section, point);
        if (near.distance > radius || erased.IsErased(near.line.id, near.parameter)) continue;
        double length = dx * dx + dz * dz, otherLength = near.dx * near.dx + near.dz * near.dz;
        // Other lines are ignored unless nearly parallel, which needs an absolute cosine of at
        // least 0.95, about 18 degrees. A zero-length direction skips this test.
        if (length > 1e-10 && otherLength > 1e-10 && Math.Abs(dx * near.dx + dz * near.dz) < .95 * Math.Sqrt(length * otherLength)) continue;
        RoadNear previous;
        // Keeps only the closest qualifying section per other line.
        if (!otherLines.TryGetValue(near.line.id, out previous) || near.distance < previous.distance) otherLines[near.line.id] = near;
      }
      foreach (var near in otherLines.Values)
      {
        double otherLength = Math.Sqrt(near.dx * near.dx + near.dz * near.dz);
        // side is the signed offset of point from the other line's closest point, measured along
        // that line's direction.
        double side = otherLength < 1e-8 ? 0 : ((point.x - near.point.x) * near.dx + (point.z - near.point.z) * near.dz) / otherLength;
        // Skips a line whose closest point is its own start or end when point lies more than 0.05
        // beyond it, so roads that only meet end to end do not overlap.
        if (near.parameter < 1e-8 && side < -.05 || near.parameter > near.line.points.Count - 1 - 1e-8 && side > .05) continue;
        // Only a longer line can take over. If that line is canonical at its own point, this one
        // yields. Recursion ends because each call moves to a strictly lower rank.
        if (canonical && ranks[near.line.id] < ranks[line.id]) { int ignored; if (Resolve(near.line, near.parameter, near.point, near.dx, near.dz, out ignored)) canonical = false; }
        // Overlapping lines show the highest kind among them unless a paint overrides it below.
        kind = Math.Max(kind, near.line.kind);
        RoadPaint otherOverlap = painted.Latest(near.line.id, near.parameter);
        // Keeps whichever paint RoadPaintIndex.Compare ranks higher across all overlapping lines.
        if (RoadPaintIndex.Compare(otherOverlap, overlap) > 0) overlap = otherOverlap;
      }
      if (overlap != null) kind = overlap.kind;
      return canonical;
    }

    /// <summary>
    /// The list is built on the first call and returned unchanged afterwards.
    /// </summary>
    public IList<RoadRenderPart> GetRenderParts()
    {
      if (renderParts != null) return renderParts;
      renderParts = new List<RoadRenderPart>();
      foreach (var line in data.lines)
      {
        double accumulated = 0;
        int lineKind;
        if (line.points.Count == 1 && !erased.IsErased(line.id, 0) && Resolve(line, 0, line.points[0], 0, 0, out lineKind)) renderParts.Add(new RoadRenderPart { a = line.points[0], b = line.points[0], kind = lineKind, point = true });
        for (int i = 0; i + 1 < line.points.Count; ++i)
        {
          RoadPoint p0 = line.points[Math.Max(0, i - 1)], p1 = line.points[i], p2 = line.points[i + 1], p3 = line.points[Math.Min(line.points.Count - 1, i + 2)];
          // Twice the index's sampling density, giving 4 to 256 pieces per segment.
          int parts = Math.Max(4, Math.Min(256, (int)Math.Ceiling(RoadModel.Distance(p1, p2) * 2)));
          RoadPoint previous = p1;
          for (int part = 1; part <= parts; ++part)
          {
            RoadPoint next = RoadCurve.Sample(p0, p1, p2, p3, (float)part / parts);
            double wholeLength = RoadModel.Distance(previous, next);
            RoadPoint middle = new RoadPoint((previous.x + next.x) * .5f, (previous.z + next.z) * .5f);
            int kind;
            // The piece is tested at its midpoint with its own direction. Pieces that are not
            // canonical are left for another line to draw.
            if (Resolve(line, i + (part - .5) / parts, middle, next.x - previous.x, next.z - previous.z, out kind))
            {
              // The piece's line-parameter span, using the same convention as the index sections.
              double whole0 = i + (part - 1.0) / parts, whole1 = i + (double)part / parts;
              foreach (var visible in erased.Visible(line.id, whole0, whole1))
              {
                List<double> breaks = new List<double>(); breaks.Add(visible.from); breaks.Add(visible.to);
                // Paint bounds strictly inside the visible span become cut points, so each
                // sub-piece lies under a single paint.
                foreach (var paint in data.paints) if (paint.line == line.id)
                  { if (paint.from > visible.from && paint.from < visible.to) breaks.Add(paint.from); if (paint.to > visible.from && paint.to < visible.to) breaks.Add(paint.to); }
                breaks.Sort();
                for (int j = 1; j < breaks.Count; ++j)
                {
                  // Duplicate cut points would give empty pieces.
                  if (breaks[j] <= breaks[j - 1]) continue;
                  // Fractions within the piece: with whole0 2.25, whole1 2.5 and visible 2.3 to
                  // 2.5, f1 is 0.2 and f2 is 1.
                  double f1 = (breaks[j - 1] - whole0) / (whole1 - whole0), f2 = (breaks[j] - whole0) / (whole1 - whole0);
                  RoadPoint a = new RoadPoint((float)(previous.x + (next.x - previous.x) * f1), (float)(previous.z + (next.z - previous.z) * f1));
                  RoadPoint b = new RoadPoint((float)(previous.x + (next.x - previous.x) * f2), (float)(previous.z + (next.z - previous.z) * f2));
                  RoadPoint center = new RoadPoint((a.x + b.x) * .5f, (a.z + b.z) * .5f);
                  int partKind;
                  if (Resolve(line, (breaks[j - 1] + breaks[j]) * .5, center, next.x - previous.x, next.z - previous.z, out partKind))
                    renderParts.Add(new RoadRenderPart { a = a, b = b, kind = partKind, distance = accumulated + wholeLength * f1 });
                }
              }
            }
            // Advanced for every piece, drawn or not, so each distance is measured from the line
            // start.
            accumulated += wholeLength;
            previous = next;
          }
        }
      }
      return renderParts;
    }
    /// <summary>
    /// from and to are the line parameters at a and b.
    /// </summary>
    sealed class Section { public RoadLine line; public RoadPoint a, b; public double from, to; }

    /// <summary>
    /// Adds paint records of kind over the brush circle and returns whether any were added.
    /// </summary>
    public bool Paint(RoadPoint center, double brushRadius, int kind)
    {
      Dictionary<RoadLine, List<RoadInterval>> result = new Dictionary<RoadLine, List<RoadInterval>>();
      foreach (var section in Around(center, brushRadius))
      {
        double a, b; if (!RoadEditing.CircleHit(section.a, section.b, center, brushRadius, out a, out b)) continue;
        double p1 = section.from + (section.to - section.from) * a, p2 = section.from + (section.to - section.from) * b;
        List<RoadInterval> list;
        if (!result.TryGetValue(section.line, out list)) result.Add(section.line, list = new List<RoadInterval>());
        // A one-point line is painted at a single parameter if that parameter is not erased. Other
        // sections are painted only over their visible parts.
        if (p1 == p2 && section.from == section.to && !erased.IsErased(section.line.id, p1))
          list.AddRange(painted.Different(section.line, p1, p2, kind));
        else foreach (var visible in erased.Visible(section.line.id, p1, p2))
          list.AddRange(painted.Different(section.line, visible.from, visible.to, kind));
      }
      long now = DateTime.UtcNow.Ticks;
      // New paints are stamped strictly after every existing paint, even when the clock is behind,
      // so they come out latest.
      foreach (var paint in data.paints) now = Math.Max(now, paint.time + 1);
      bool changed = false;
      foreach (var pair in result)
      {
        RoadEraseIndex.Combine(pair.Value);
        foreach (var interval in pair.Value)
        {
          data.paints.Add(new RoadPaint { id = Guid.NewGuid().ToString("N"), line = pair.Key.id, from = interval.from, to = interval.to, kind = kind, time = now });
          changed = true;
        }
      }
      return changed;
    }
  }
}
