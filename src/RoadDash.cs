/*
 * Breaks curves into dash intervals and manages erasing on roads. Erasures are stored as parameter
 * ranges on a line: the integer part is the segment index and the fraction is the position along
 * that segment's curve. Erase samples curves in projected map space and records hit ranges tagged
 * with a stroke id. Undo does not delete entries; it lists their ids as restored, and
 * RoadEraseIndex skips restored entries when building merged hidden ranges.
 */
using System;
using System.Collections.Generic;

namespace SimpleRoadMap
{
    public struct RoadDash
    {
        double position, length, dash, period;
        int iterations;
        public RoadInterval Current;
        /// <summary>
        /// position starts at the dash phase. With distance 13, dash 6 and gap 4 (period 10),
        /// position is 10−13 = −3, so the first dash is clipped to [0,3] and continues the pattern
        /// from earlier segments.
        /// </summary>
        public RoadDash(double distance, double length, double dash, double gap) { this.length = length; this.dash = dash; period = dash + gap; position = period > 0 ? Math.Floor(distance / period) * period - distance : 0; iterations = 0; Current = new RoadInterval(); }
        public bool MoveNext()
        {
            if (period <= 0 || dash <= 0 || double.IsNaN(position) || double.IsInfinity(position)) return false;
            // The 10000-iteration cap bounds the work for very long lengths or tiny periods.
            while (position < length && iterations++ < 10000)
            {
                double from = Math.Max(0, position), to = Math.Min(length, position + dash), next = position + period;
                // Stops if adding the period no longer advances position due to floating-point
                // precision.
                if (next <= position) return false;
                position = next;
                if (to > from) { Current = new RoadInterval(from, to); return true; }
            }
            return false;
        }
    }
    public struct RoadInterval
    {
        public double from, to;
        public RoadInterval(double from, double to) { this.from = from; this.to = to; }
    }
    public sealed class RoadEraseIndex
    {
        /// <summary>
        /// Maps line id to sorted, merged hidden ranges.
        /// </summary>
        private readonly Dictionary<string, List<RoadInterval>> hidden = new Dictionary<string, List<RoadInterval>>();
        public RoadEraseIndex(RoadData data)
        {
            var restored = new HashSet<string>(data.restored);
            foreach (RoadErase erase in data.erasures)
            {
                List<RoadInterval> ranges;
                // Restored (undone) erasures do not hide anything.
                if (restored.Contains(erase.id)) continue;
                if (!hidden.TryGetValue(erase.line, out ranges)) hidden.Add(erase.line, ranges = new List<RoadInterval>());
                ranges.Add(new RoadInterval(erase.from, erase.to));
            }
            foreach (List<RoadInterval> ranges in hidden.Values) Combine(ranges);
        }
        public bool IsErased(string line, double point)
        {
            List<RoadInterval> ranges;
            if (line == null || !hidden.TryGetValue(line, out ranges)) return false;
            // Both ends are inclusive, so a point exactly on a range edge counts as erased.
            foreach (RoadInterval range in ranges) if (point >= range.from && point <= range.to) return true;
            return false;
        }
        /// <summary>
        /// Returns the visible parts of [from,to] after removing erased parts.
        /// </summary>
        public List<RoadInterval> Visible(string line, double from, double to)
        {
            var visible = new List<RoadInterval>();
            List<RoadInterval> ranges;
            if (line == null || !hidden.TryGetValue(line, out ranges)) { visible.Add(new RoadInterval(from, to)); return visible; }
            // Sweeps the sorted ranges with a cursor. For example, hidden [0.2,0.4] and [0.7,0.9]
            // over [0,1] yield [0,0.2], [0.4,0.7] and [0.9,1].
            double cursor = from;
            foreach (RoadInterval range in ranges)
            {
                if (range.to < cursor) continue;
                if (range.from > to) break;
                if (range.from > cursor) visible.Add(new RoadInterval(cursor, Math.Min(to, range.from)));
                cursor = Math.Max(cursor, range.to);
                if (cursor >= to) break;
            }
            if (cursor < to) visible.Add(new RoadInterval(cursor, to));
            return visible;
        }
        internal static void Combine(List<RoadInterval> ranges)
        {
            // Sorts by start, then merges ranges that overlap or touch within 1e-8. For example,
            // [0,0.5] and [0.5,0.8] become [0,0.8].
            ranges.Sort(delegate(RoadInterval a, RoadInterval b) { return a.from.CompareTo(b.from); });
            for (int i = 1; i < ranges.Count;)
            {
                RoadInterval a = ranges[i - 1], b = ranges[i];
                if (b.from <= a.to + 1e-8) { ranges[i - 1] = new RoadInterval(a.from, Math.Max(a.to, b.to)); ranges.RemoveAt(i); }
                else i++;
            }
        }
    }
    public static class RoadEditing
    {
        /// <summary>
        /// Returns true when any erasure was added. Each segment's curve is sampled into short
        /// chords in projected space, and each chord is intersected with the circle. Hits count
        /// only where the chord's world-space midpoint is explored and its kind is visible. Parts
        /// already erased are subtracted, and each line's hits are merged into one erasure per
        /// range.
        /// </summary>
        public static bool Erase(RoadData data, string stroke, RoadPoint center, double radius, Func<RoadPoint, RoadPoint> project, Func<int, bool> visible, Func<RoadPoint, bool> explored, RoadNetwork network = null)
        {
            if (radius <= 0) return false;
            RoadMerge.EnsureIds(data);
            var index = new RoadEraseIndex(data);
            var paint = new RoadPaintIndex(data);
            bool changed = false;
            foreach (RoadLine line in data.lines)
            {
                var hits = new List<RoadInterval>();
                // A single-point line is erased as the zero-length range [0,0].
                if (line.points.Count == 1)
                {
                    RoadPoint only = line.points[0];
                    if (explored(only) && RoadModel.Distance(project(only), center) <= radius && !index.IsErased(line.id, 0d))
                    {
                        int kind = paint.Kind(line, 0d);
                        if (network != null) network.Resolve(line, 0d, only, 0d, 0d, out kind);
                        // The network's resolved kind overrides the painted kind when a network is
                        // given.
                        if (visible(kind)) hits.Add(new RoadInterval(0d, 0d));
                    }
                }
                for (int s = 0; s + 1 < line.points.Count; s++)
                {
                    // Neighbour indices are clamped, so the first and last segments repeat their
                    // endpoint for the curve tangent.
                    RoadPoint p0 = line.points[Math.Max(0, s - 1)], p1 = line.points[s], p2 = line.points[s + 1], p3 = line.points[Math.Min(line.points.Count - 1, s + 2)];
                    RoadPoint previous = project(p1); RoadPoint previousPoint = p1;
                    double estimated = RoadModel.Distance(previous, project(p2));
                    // About one step per 2 projected units, clamped to 4..256. For example, a
                    // projected length of 100 gives 50 steps.
                    int steps = Math.Max(4, Math.Min(256, (int)Math.Ceiling(estimated / 2d)));
                    for (int i = 1; i <= steps; i++)
                    {
                        RoadPoint candidate = RoadCurve.Sample(p0, p1, p2, p3, (float)i / steps), point = project(candidate);
                        RoadPoint middle = new RoadPoint((candidate.x + previousPoint.x) * 0.5f, (candidate.z + previousPoint.z) * 0.5f);
                        double from, to;
                        if (CircleHit(previous, point, center, radius, out from, out to) && explored(middle))
                        {
                            int kind = paint.Kind(line, s + (i - .5d) / steps);
                            if (network != null) network.Resolve(line, s + (i - .5d) / steps, middle, candidate.x - previousPoint.x, candidate.z - previousPoint.z, out kind);
                            // Converts chord fractions into line parameters. With s=2, steps=10,
                            // i=3, from=0.5 and to=1, the range is 2.25 to 2.3.
                            double globalFrom = s + (i - 1 + from) / steps, globalTo = s + (i - 1 + to) / steps;
                            if (visible(kind) && globalTo > globalFrom + 1e-10) hits.AddRange(index.Visible(line.id, globalFrom, globalTo));
                        }
                        previous = point;
                        previousPoint = candidate;
                    }
                }
                RoadEraseIndex.Combine(hits);
                foreach (RoadInterval hit in hits)
                {
                    data.erasures.Add(new RoadErase { id = Guid.NewGuid().ToString("N"), stroke = stroke, line = line.id, from = hit.from, to = hit.to });
                    changed = true;
                }
            }
            return changed;
        }
        public static int Undo(RoadData data, string stroke)
        {
            // Marks each not-yet-restored erasure of the stroke as restored and returns how many
            // were newly marked. An empty or null stroke restores nothing.
            if (string.IsNullOrEmpty(stroke)) return 0;
            int restored = 0;
            var alreadyRestored = new HashSet<string>(data.restored);
            foreach (RoadErase erase in data.erasures)
                if (erase.stroke == stroke && alreadyRestored.Add(erase.id)) { data.restored.Add(erase.id); restored++; }
            return restored;
        }

        /// <summary>
        /// Compacts strokes that were never published. If some of the stroke
        /// reached the shared table, keeping a reversible ledger is safer.
        /// </summary>
        public static void CompactUnpublishedStroke(RoadData data, string stroke)
        {
            var grouped = new Dictionary<string, List<RoadInterval>>();
            var restored = new HashSet<string>(data.restored);
            foreach (RoadErase erase in data.erasures)
            {
                if (erase.stroke != stroke) continue;
                // If any entry of the stroke is already restored, the whole stroke is left
                // unchanged.
                if (restored.Contains(erase.id)) return;
                List<RoadInterval> ranges;
                if (!grouped.TryGetValue(erase.line, out ranges)) grouped.Add(erase.line, ranges = new List<RoadInterval>());
                ranges.Add(new RoadInterval(erase.from, erase.to));
            }
            // Replaces the stroke's entries with merged ranges per line, each under a new id,
            // which keeps the erasure list short.
            data.erasures.RemoveAll(delegate(RoadErase erase) { return erase.stroke == stroke; });
            foreach (KeyValuePair<string, List<RoadInterval>> group in grouped)
            {
                RoadEraseIndex.Combine(group.Value);
                foreach (RoadInterval range in group.Value)
                    data.erasures.Add(new RoadErase { id = Guid.NewGuid().ToString("N"), stroke = stroke, line = group.Key, from = range.from, to = range.to });
            }
        }

        public static bool CircleHit(RoadPoint a, RoadPoint b, RoadPoint center, double radius, out double from, out double to)
        {
            // Solves |a + t(b−a) − center|² = r² for t and clips the result to [0,1]. For a=(0,0),
            // b=(10,0), center (5,0) and r=2: aa=100, bb=−100, cc=21, d=1600, giving from 0.3 and
            // to 0.7.
            double cx = a.x - center.x, cz = a.z - center.z, dx = b.x - a.x, dz = b.z - a.z;
            double aa = dx * dx + dz * dz, bb = 2 * (cx * dx + cz * dz), cc = cx * cx + cz * cz - radius * radius;
            from = 0; to = 1;
            // A degenerate chord reduces to a point-in-circle test with the full range [0,1].
            if (aa < 1e-16) return cc <= 0;
            double d = bb * bb - 4 * aa * cc;
            if (d < 0) return false;
            double s = Math.Sqrt(d);
            from = Math.Max(0, (-bb - s) / (2 * aa)); to = Math.Min(1, (-bb + s) / (2 * aa));
            // from > to means the circle only crosses the line beyond the chord's ends.
            return from <= to;
        }
    }
}
