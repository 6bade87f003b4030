/*
 * Defines the serialized road file: per-world lines of points with a kind, plus edit ledgers for
 * erasures, restores and paints. It also provides distance helpers and a short content hash over
 * world, line ids, kinds and points.
 */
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
        [DataMember(Name = "version")] public int version = 3;
        [DataMember(Name = "world")] public long world;
        [DataMember(Name = "lines")] public List<RoadLine> lines = new List<RoadLine>();
        /// <summary>
        /// With EmitDefaultValue false these members are left out of the output only when they are
        /// null.
        /// </summary>
        [DataMember(Name = "erasures", EmitDefaultValue = false)] public List<RoadErase> erasures = new List<RoadErase>();
        [DataMember(Name = "restored", EmitDefaultValue = false)] public List<string> restored = new List<string>();
        [DataMember(Name = "paints", EmitDefaultValue = false)] public List<RoadPaint> paints = new List<RoadPaint>();
        /// <summary>
        /// True only when the data holds at least one erasure or restore entry.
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
    public static partial class RoadModel
    {
        /// <summary>
        /// Road kind codes stored in RoadLine.kind and compared by the plugin.
        /// </summary>
        public const int Dirt = 0, Paved = 1;
        public static double Distance(RoadPoint a, RoadPoint b)
        {
            double dx = a.x - b.x, dz = a.z - b.z; return Math.Sqrt(dx * dx + dz * dz);
        }
        /// <summary>
        /// Distance from a to the segment b0–b1, with the projection clamped to the segment ends. A
        /// segment shorter than 1e-4 is treated as the point b0.
        /// </summary>
        public static double PointDistance(RoadPoint a, RoadPoint b0, RoadPoint b1)
        {
            double dx = b1.x - b0.x, dz = b1.z - b0.z, length = dx * dx + dz * dz;
            if (length < 1e-8) return Distance(a, b0);
            double u = ((a.x - b0.x) * dx + (a.z - b0.z) * dz) / length;
            u = Math.Max(0d, Math.Min(1d, u));
            return Math.Sqrt(Math.Pow(a.x - b0.x - u * dx, 2d) + Math.Pow(a.z - b0.z - u * dz, 2d));
        }
        /// <summary>
        /// Invariant culture makes the hash text, and so the hash, the same under every locale.
        /// </summary>
        private static string Stable(RoadPoint p) { return p.x.ToString(CultureInfo.InvariantCulture) + "," + p.z.ToString(CultureInfo.InvariantCulture); }
        public static string Hash(RoadData d)
        {
            var sb = new StringBuilder(); sb.Append(d.world).Append(';');
            foreach (RoadLine l in d.lines) { sb.Append(l.id).Append(':').Append(l.kind).Append(':'); foreach (RoadPoint p in l.points) sb.Append(Stable(p)).Append(';'); }
            // The first 12 hex characters of an MD5 digest. Erasures, restores and paints do not
            // affect it.
            using (MD5 m = MD5.Create()) return BitConverter.ToString(m.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "").Substring(0, 12);
        }
        /// <summary>
        /// Total number of points over all lines.
        /// </summary>
        public static int Points(RoadData d) { int n = 0; foreach (RoadLine l in d.lines) n += l.points.Count; return n; }
    }
}
