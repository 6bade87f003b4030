using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace SimpleRoadMap
{
    [DataContract] public class RoadData
    {
        /// <summary>
        /// Stored format version; RoadStore reads it back.
        /// </summary>
        [DataMember(Name = "version")] public int version = 2;
        [DataMember(Name = "world")] public long world;
        [DataMember(Name = "lines")] public List<RoadLine> lines = new List<RoadLine>();
        [DataMember(Name = "erasures", EmitDefaultValue = false)] public List<RoadErase> erasures = new List<RoadErase>();
        [DataMember(Name = "restored", EmitDefaultValue = false)] public List<string> restored = new List<string>();
        /// <summary>
        /// True only when some erase or undo has been recorded.
        /// </summary>
        public bool HasCurrentEditFormat { get { return erasures.Count > 0 || restored.Count > 0; } }
    }
    [DataContract] public class RoadLine
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string id;
        [DataMember(Name = "kind")] public int kind;
        [DataMember(Name = "points")] public List<RoadPoint> points = new List<RoadPoint>();
    }
    [DataContract] public class RoadErase
    {
        [DataMember(Name = "id")] public string id;
        [DataMember(Name = "stroke")] public string stroke;
        [DataMember(Name = "line")] public string line;
        [DataMember(Name = "from")] public double from;
        [DataMember(Name = "to")] public double to;
    }
    [DataContract] public class RoadPoint
    {
        [DataMember(Name = "x")] public float x;
        [DataMember(Name = "z")] public float z;
        public RoadPoint() {}
        public RoadPoint(float x, float z) { this.x = x; this.z = z; }
    }
    /// <summary>
    /// Remembers the last placement so consecutive road pieces join into one line.
    /// </summary>
    public class RoadRecorder
    {
        private RoadPoint lastPoint;
        private int lastKind = -1;
        private double lastChainDistance;
        public void Reset() { lastPoint = null; lastKind = -1; lastChainDistance = 0d; }
        public bool Record(RoadData data, RoadPoint position, int kind, double connection, double proximity, RoadNetwork network = null)
        {
            // Repeated placements close to the last one are ignored; with a 6 m connection,
            // anything within 3 m of the last point of the same kind adds nothing.
            if (lastPoint != null && lastKind == kind && RoadModel.Distance(lastPoint, position) <= connection / 2d) return false;
            int storedKind = kind;
            // The network can report a different kind at this spot, for example a dirt piece laid
            // on a paved route; that kind is the one stored.
            if (network != null) network.Resolve(null, 0d, position, 0d, 0d, out storedKind);
            if (kind == storedKind)
            {
                // Joining an existing route is tried only when the stored kind is the placed kind.
                RoadPlacement.Hit hit = RoadPlacement.Nearest(data, position, kind, proximity, true);
                if (hit != null && RoadPlacement.Merge(hit, position, lastPoint, lastChainDistance))
                {
                    lastPoint = position;
                    lastKind = kind;
                    lastChainDistance = hit.Distance;
                    return true;
                }
            }

            // A cleared segment can be rebuilt without changing the piece kind.
            // Keep the chain going through already-visible ground so it does not
            // restart with an unnecessary new start tile and direction line.
            if (lastPoint != null && lastKind == kind)
            {
                double physicalDistance = RoadModel.Distance(lastPoint, position);
                // A short two-point line bridges an erased gap only when the step is within both
                // the connection and merge distances and stays on the same connected island.
                if (physicalDistance <= connection && physicalDistance <= proximity &&
                    network != null && network.SameIsland(lastPoint, lastKind, position, storedKind))
                {
                    data.lines.Add(new RoadLine { id = Guid.NewGuid().ToString("N"), kind = storedKind,
                        points = { new RoadPoint(lastPoint.x, lastPoint.z), new RoadPoint(position.x, position.z) } });
                    lastPoint = position;
                    lastKind = kind;
                    lastChainDistance += physicalDistance;
                    return true;
                }
            }

            // Otherwise a new single-point line starts, and the chain distance restarts from zero.
            data.lines.Add(new RoadLine { id = Guid.NewGuid().ToString("N"), kind = storedKind, points = { new RoadPoint(position.x, position.z) } });
            lastPoint = position;
            lastKind = kind;
            lastChainDistance = 0d;
            return true;
        }
    }
    public static class RoadModel
    {
        public const int Dirt = 0, Paved = 1;
        public static double Distance(RoadPoint a, RoadPoint b)
        {
            double dx = a.x - b.x, dz = a.z - b.z; return Math.Sqrt(dx * dx + dz * dz);
        }
        public static double PointDistance(RoadPoint a, RoadPoint b0, RoadPoint b1)
        {
            double dx = b1.x - b0.x, dz = b1.z - b0.z, length = dx * dx + dz * dz;
            if (length < 1e-8) return Distance(a, b0);
            double u = ((a.x - b0.x) * dx + (a.z - b0.z) * dz) / length;
            u = Math.Max(0d, Math.Min(1d, u));
            return Math.Sqrt(Math.Pow(a.x - b0.x - u * dx, 2d) + Math.Pow(a.z - b0.z - u * dz, 2d));
        }
        /// <summary>
        /// Invariant formatting keeps the hash the same across system cultures.
        /// </summary>
        private static string Stable(RoadPoint p) { return ((float)p.x).ToString(CultureInfo.InvariantCulture) + "," + ((float)p.z).ToString(CultureInfo.InvariantCulture); }
        public static string Hash(RoadData d)
        {
            var sb = new StringBuilder(); sb.Append(d.world).Append(';');
            foreach (RoadLine l in d.lines) { sb.Append(l.id).Append(':').Append(l.kind).Append(':'); foreach (RoadPoint p in l.points) sb.Append(Stable(p)).Append(';'); }
            // The hash covers the world, line ids, kinds and points, but not erasures; the result
            // is the first 6 bytes as 12 hex characters.
            using (MD5 m = MD5.Create()) return BitConverter.ToString(m.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "").Substring(0, 12);
        }
        public static int Points(RoadData d) { int n = 0; foreach (RoadLine l in d.lines) n += l.points.Count; return n; }
    }
}
