/*
 * Records material edits that repaint a parameter range of a road line, and answers which kind
 * applies at a given position. RoadPaintIndex groups edits by line id. Where edits overlap, the
 * latest time wins, and ties go to the ordinal-greater id, so the result does not depend on list
 * order. RoadModel adds helpers for extending the line being recorded and for testing dash
 * visibility.
 */
using System;
using System.Collections.Generic;

namespace SimpleRoadMap
{
    [Serializable]
    public class RoadPaint
    {
        public string id;
        public string line;
        public double from;
        public double to;
        public long time;
        public int kind; // RoadModel.Dirt or RoadModel.Paved
    }

    public sealed class RoadPaintIndex
    {
        private readonly Dictionary<string, List<RoadPaint>> paints =
            new Dictionary<string, List<RoadPaint>>();

        public RoadPaintIndex(RoadData data)
        {
            foreach (RoadPaint paint in data.paints)
            {
                List<RoadPaint> forLine;
                if (!paints.TryGetValue(paint.line, out forLine))
                {
                    paints.Add(paint.line, forLine = new List<RoadPaint>());
                }
                forLine.Add(paint);
            }
        }

        /// <summary>
        /// A null sorts below any edit, so the first matching edit beats Latest's initial null
        /// winner.
        /// </summary>
        public static int Compare(RoadPaint a, RoadPaint b)
        {
            if (a == null) return b == null ? 0 : -1;
            if (b == null) return 1;
            int order = a.time.CompareTo(b.time);
            return order == 0 ? StringComparer.Ordinal.Compare(a.id, b.id) : order;
        }

        /// <summary>
        /// Both range ends are inclusive. At a boundary shared by two edits, the later edit wins.
        /// </summary>
        public RoadPaint Latest(string line, double parameter)
        {
            List<RoadPaint> forLine;
            RoadPaint winner = null;
            if (line != null && paints.TryGetValue(line, out forLine))
            {
                foreach (RoadPaint paint in forLine)
                {
                    if (paint.from <= parameter && paint.to >= parameter &&
                        Compare(paint, winner) > 0)
                    {
                        winner = paint;
                    }
                }
            }
            return winner;
        }

        public int Kind(RoadLine line, double parameter)
        {
            RoadPaint paint = Latest(line.id, parameter);
            // With no covering edit, the line's own kind applies.
            return paint == null ? line.kind : paint.kind;
        }

        /// <summary>
        /// Cuts the range at every edit endpoint strictly inside it. The kind is constant between
        /// cuts, so each piece is sampled at its midpoint. Example: range 0–10, dirt line, an edit
        /// 4–6 to paved, kind dirt: cuts are 0,4,6,10, and only midpoint 5 differs, giving [4,6].
        /// Adjacent results are not joined.
        /// </summary>
        public List<RoadInterval> Different(
            RoadLine line, double from, double to, int kind)
        {
            List<double> cuts = new List<double> { from, to };
            List<RoadPaint> forLine;
            if (paints.TryGetValue(line.id, out forLine))
            {
                foreach (RoadPaint paint in forLine)
                {
                    if (paint.from > from && paint.from < to) cuts.Add(paint.from);
                    if (paint.to > from && paint.to < to) cuts.Add(paint.to);
                }
            }
            cuts.Sort();
            List<RoadInterval> result = new List<RoadInterval>();
            // A zero-length range never enters the loop, since equal cuts are skipped, so it is
            // tested directly.
            if (from == to && Kind(line, from) != kind)
            {
                result.Add(new RoadInterval(from, to));
            }
            for (int i = 1; i < cuts.Count; i++)
            {
                if (cuts[i] <= cuts[i - 1]) continue;
                if (Kind(line, (cuts[i] + cuts[i - 1]) * 0.5) != kind)
                {
                    result.Add(new RoadInterval(cuts[i - 1], cuts[i]));
                }
            }
            return result;
        }
    }

    public sealed class RoadNear
    {
        public RoadLine line;
        public RoadPoint point;
        public double parameter;
        public double distance;
        public double dx;
        public double dz;
    }

    public sealed class RoadRenderPart
    {
        public RoadPoint a;
        public RoadPoint b;
        public int kind;
        public double distance;
        /// <summary>
        /// Set for a part drawn as a single mark at a instead of a dashed stroke.
        /// </summary>
        public bool point;
    }

    public static partial class RoadModel
    {
        public static RoadLine Add(RoadData data, RoadLine active,
            RoadPoint point, int kind, double maxGap)
        {
            // Starts a new line with a random id when there is no active line, the kind changed,
            // the line is empty, or the new point is over maxGap away. Callers pass the returned
            // line back as active.
            if (active == null || active.kind != kind || active.points.Count == 0 ||
                Distance(active.points[active.points.Count - 1], point) > maxGap)
            {
                active = new RoadLine { kind = kind, id = Guid.NewGuid().ToString("N") };
                data.lines.Add(active);
            }
            // Points closer than 0.5 to the previous point are dropped, but the line is still
            // returned.
            if (active.points.Count == 0 || Distance(active.points[
                active.points.Count - 1], point) >= 0.5)
            {
                active.points.Add(point);
            }
            return active;
        }

        public static bool DashVisible(double distance, double dash, double gap)
        {
            // Example: dash 4, gap 2, distance 13: 13 % 6 = 1 < 4, so visible.
            return distance % (dash + gap) < dash;
        }
    }
}
