/*
 * Checks road data for one world against size and value limits, fills missing line ids with
 * content hashes, and merges two data sets into a new one. Merge validates both inputs and works
 * on clones, so neither input is changed. It adds incoming lines with unknown ids, and extends
 * known lines whose shared point prefix matches exactly. Erasures, undo ids and material edits are
 * unioned by id, and an id whose content disagrees throws. The combined result is validated again
 * before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SimpleRoadMap
{
    public static class RoadMerge
    {
        /// <summary>
        /// Throws InvalidDataException at the first rule broken. The version must be 1 to 3, and
        /// each list must be present and under its count limit. Line ids may be empty, since
        /// EnsureIds fills them later, but a non-empty id must be at most 128 characters and
        /// unique.
        /// </summary>
        public static void Validate(RoadData data, long world)
        {
            if (data == null || data.world != world || data.version < 1 ||
                data.version > 3 || data.lines == null || data.lines.Count > 50000 ||
                data.erasures == null || data.restored == null || data.paints == null ||
                data.erasures.Count > 100000 || data.restored.Count > 100000 ||
                data.paints.Count > 100000)
                throw new InvalidDataException("Invalid road data or wrong world.");
            int points = 0;
            HashSet<string> ids = new HashSet<string>();
            foreach (RoadLine line in data.lines)
            {
                if (line == null || line.points == null || ((line.kind != RoadModel.Dirt && line.kind != RoadModel.Paved) ||
                    (!string.IsNullOrEmpty(line.id) && (line.id.Length > 128 ||
                    !ids.Add(line.id)))))
                    throw new InvalidDataException("Invalid or duplicate road identity.");
                // The point limit is cumulative across all lines, not per line.
                points += line.points.Count;
                if (points > 250000) throw new InvalidDataException("Too many road points.");
                foreach (RoadPoint p in line.points)
                {
                    // Each coordinate must be finite and within ±20000.
                    if (p == null || float.IsNaN(p.x) || float.IsNaN(p.z) ||
                        float.IsInfinity(p.x) || float.IsInfinity(p.z) ||
                        Math.Abs(p.x) > 20000 || Math.Abs(p.z) > 20000)
                        throw new InvalidDataException("Invalid road coordinate.");
                }
            }
            HashSet<string> erasures = new HashSet<string>();
            foreach (RoadErase erase in data.erasures)
            {
                // Every erasure needs all three ids, a unique own id, and a finite range with 0 ≤
                // from ≤ to ≤ 250000.
                if (erase == null || !ValidId(erase.id) || !ValidId(erase.stroke) ||
                    !ValidId(erase.line) || !erasures.Add(erase.id) ||
                    double.IsNaN(erase.from) || double.IsNaN(erase.to) ||
                    double.IsInfinity(erase.from) || double.IsInfinity(erase.to) ||
                    erase.from < 0 || erase.to < erase.from || erase.to > 250000)
                    throw new InvalidDataException("Invalid road erasure.");
            }
            HashSet<string> restored = new HashSet<string>();
            foreach (string id in data.restored)
            {
                if (!ValidId(id) || !restored.Add(id))
                    throw new InvalidDataException("Invalid road undo.");
            }
            HashSet<string> paints = new HashSet<string>();
            foreach (RoadPaint paint in data.paints)
            {
                // Material edits follow the same range rules as erasures, plus a valid kind and a
                // non-negative time.
                if (paint == null || !ValidId(paint.id) || !ValidId(paint.line) ||
                    !paints.Add(paint.id) || (paint.kind != RoadModel.Dirt && paint.kind != RoadModel.Paved) ||
                    paint.time < 0 || paint.time >= long.MaxValue ||
                    double.IsNaN(paint.from) || double.IsNaN(paint.to) ||
                    double.IsInfinity(paint.from) || double.IsInfinity(paint.to) ||
                    paint.from < 0 || paint.to < paint.from || paint.to > 250000)
                    throw new InvalidDataException("Invalid road material edit.");
            }
        }

        private static bool ValidId(string value)
        {
            return !string.IsNullOrEmpty(value) && value.Length <= 128;
        }

        /// <summary>
        /// Existing ids are collected first, so a generated id cannot collide with a line further
        /// down the list. Returns true if any line was given an id.
        /// </summary>
        public static bool EnsureIds(RoadData data)
        {
            bool changed = false;
            HashSet<string> ids = new HashSet<string>();
            foreach (RoadLine line in data.lines)
            {
                if (!string.IsNullOrEmpty(line.id)) ids.Add(line.id);
            }
            foreach (RoadLine line in data.lines)
            {
                if (!string.IsNullOrEmpty(line.id)) continue;
                // The hash input is the kind followed by "|x,z" per point, in round-trip invariant
                // formatting, so identical geometry yields the same id everywhere. Example: kind 1
                // with points (1.5,2),(3,4) hashes "1|1.5,2|3,4".
                StringBuilder builder = new StringBuilder(line.kind.ToString(
                    CultureInfo.InvariantCulture));
                foreach (RoadPoint p in line.points)
                {
                    builder.Append('|').Append(
                        p.x.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(
                        p.z.ToString("R", CultureInfo.InvariantCulture));
                }
                using (SHA256 hash = SHA256.Create())
                    line.id = "legacy-" + Convert.ToBase64String(hash.ComputeHash(
                        Encoding.UTF8.GetBytes(builder.ToString())));
                string baseId = line.id;
                int attempt = 1;
                // On collision the suffix counts from -2 upward: base-2, base-3, and so on.
                while (!ids.Add(line.id))
                    line.id = baseId + "-" + (++attempt).ToString(
                        CultureInfo.InvariantCulture);
                changed = true;
            }
            return changed;
        }

        public static RoadData Merge(RoadData target, RoadData incoming, out int addedPoints)
        {
            // Incoming must belong to the target's world.
            Validate(target, target.world);
            Validate(incoming, target.world);
            RoadData combined = new RoadData { world = target.world };
            Dictionary<string, RoadLine> lines = new Dictionary<string, RoadLine>();
            addedPoints = 0;
            foreach (RoadLine line in target.lines) combined.lines.Add(Clone(line));
            // Ids are filled on the clone, so target keeps its empty ids.
            EnsureIds(combined);
            foreach (RoadLine line in combined.lines)
            {
                if (!lines.ContainsKey(line.id)) lines.Add(line.id, line);
            }
            RoadData prepared = new RoadData();
            foreach (RoadLine line in incoming.lines) prepared.lines.Add(Clone(line));
            // Incoming ids are filled together, so identical legacy lines get "-2" and so on. A
            // legacy line equal to one in target hashes to the same id and is merged into it.
            EnsureIds(prepared);
            foreach (RoadLine copy in prepared.lines)
            {
                RoadLine existing;
                if (!lines.TryGetValue(copy.id, out existing))
                {
                    combined.lines.Add(copy);
                    lines.Add(copy.id, copy);
                    addedPoints += copy.points.Count;
                    continue;
                }
                // A shared id must keep the same material.
                if (existing.kind != copy.kind) throw new InvalidDataException("Conflicting road material.");
                // The shorter line must be an exact prefix of the longer one. Example: existing
                // has 5 points, incoming has 8 with the same first 5, so 3 are appended and
                // addedPoints rises by 3. A shorter incoming line adds nothing.
                int common = Math.Min(existing.points.Count, copy.points.Count);
                for (int i = 0; i < common; i++)
                {
                    if (existing.points[i].x != copy.points[i].x ||
                        existing.points[i].z != copy.points[i].z)
                        throw new InvalidDataException("Conflicting road coordinates.");
                }
                for (int i = existing.points.Count; i < copy.points.Count; i++)
                {
                    existing.points.Add(copy.points[i]);
                    addedPoints++;
                }
            }
            Dictionary<string, RoadErase> erasures = new Dictionary<string, RoadErase>();
            // Target entries come first, so they keep their order and the copy of each id comes
            // from target. A repeated id with identical fields is skipped; different fields throw.
            foreach (RoadData data in new RoadData[] { target, incoming })
            {
                foreach (RoadErase erase in data.erasures)
                {
                    RoadErase existing;
                    if (erasures.TryGetValue(erase.id, out existing))
                    {
                        if (existing.line != erase.line || existing.stroke != erase.stroke ||
                            existing.from != erase.from || existing.to != erase.to)
                            throw new InvalidDataException("Conflicting erasure identity.");
                        continue;
                    }
                    RoadErase copy = new RoadErase { id = erase.id, stroke = erase.stroke,
                        line = erase.line, from = erase.from, to = erase.to };
                    erasures.Add(copy.id, copy);
                    combined.erasures.Add(copy);
                }
            }
            HashSet<string> restored = new HashSet<string>();
            foreach (RoadData data in new RoadData[] { target, incoming })
            {
                foreach (string id in data.restored)
                    if (restored.Add(id)) combined.restored.Add(id);
            }
            Dictionary<string, RoadPaint> paints = new Dictionary<string, RoadPaint>();
            foreach (RoadData data in new RoadData[] { target, incoming })
            {
                foreach (RoadPaint paint in data.paints)
                {
                    RoadPaint existing;
                    if (paints.TryGetValue(paint.id, out existing))
                    {
                        if (existing.line != paint.line || existing.from != paint.from ||
                            existing.to != paint.to || existing.time != paint.time ||
                            existing.kind != paint.kind)
                            throw new InvalidDataException("Conflicting material edit identity.");
                        continue;
                    }
                    RoadPaint copy = new RoadPaint { id = paint.id, line = paint.line,
                        from = paint.from, to = paint.to, kind = paint.kind, time = paint.time };
                    paints.Add(copy.id, copy);
                    combined.paints.Add(copy);
                }
            }
            // Catches results that only go over the limits once combined, such as too many lines
            // or points in total.
            Validate(combined, target.world);
            return combined;
        }

        /// <summary>
        /// Points are copied, so appending during Merge never alters the source lines.
        /// </summary>
        private static RoadLine Clone(RoadLine line)
        {
            RoadLine copy = new RoadLine { id = line.id, kind = line.kind };
            foreach (RoadPoint p in line.points) copy.points.Add(new RoadPoint(p.x, p.z));
            return copy;
        }
    }
}
