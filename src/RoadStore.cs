/*
 * Loads and saves road data as JSON. Read rejects another world or a version outside 1 to 3, gives
 * files without lines an empty list, checks lines and points, and marks the data as version 3.
 * Save validates before writing. WriteJson writes to a temporary file, flushes it to disk, then
 * swaps it in and keeps the old file as .bak.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace SimpleRoadMap
{
  public static class RoadStore
  {
    public static RoadData Read(string path, long world, out bool legacy)
    {
      JObject root = JObject.Parse(File.ReadAllText(path));
      // A file with no lines property is treated as legacy.
      legacy = root["lines"] == null;
      if (root["world"] == null || root["world"].Value<long>() != world || root["version"] == null || root["version"].Value<int>() < 1 || root["version"].Value<int>() > 3) throw new InvalidDataException("Unsupported road data or wrong world.");
      RoadData data = root.ToObject<RoadData>(); if (legacy) data.lines = new System.Collections.Generic.List<RoadLine>();
      if (data.lines == null) throw new InvalidDataException("Missing road list.");
      // Kind must be Dirt or Paved. Coordinates must be finite and within ±20000.
      foreach (var line in data.lines) { if (line == null || line.points == null || line.kind != RoadModel.Dirt && line.kind != RoadModel.Paved) throw new InvalidDataException("Invalid road line."); foreach (var p in line.points) if (p == null || float.IsNaN(p.x) || float.IsNaN(p.z) || float.IsInfinity(p.x) || float.IsInfinity(p.z) || Math.Abs(p.x) > 20000 || Math.Abs(p.z) > 20000) throw new InvalidDataException("Invalid road point."); }
      RoadMerge.Validate(data, world);
      data.version = 3;
      return data;
    }
    public static void Save(string path, RoadData data) { RoadMerge.Validate(data, data.world); WriteJson(path, JsonConvert.SerializeObject(data, Formatting.Indented)); }
    public static void WriteJson(string path, string json)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
      byte[] bytes = Encoding.UTF8.GetBytes(json);
      // Flush(true) pushes the bytes to disk before the file is swapped in.
      using (FileStream stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
      // File.Replace needs an existing target, so the first save moves the file instead.
      if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak"); else File.Move(path + ".tmp", path);
    }
  }
}
