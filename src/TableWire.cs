/*
 * Converts RoadData to and from the byte array carried in table RPCs: validated JSON in UTF-8,
 * gzip-compressed, with limits of 8 MiB of JSON and 1 MiB compressed checked in both directions.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

namespace SimpleRoadMap
{
    public static class TableWire
    {
        public const int MaxCompressed = 1048576;
        public const int MaxJson = 8388608;

        public static byte[] Encode(RoadData data)
        {
            RoadMerge.Validate(data, data.world);
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
            if (json.Length > MaxJson) throw new InvalidDataException("Road data exceeds transfer limit.");
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the gzip stream is disposed, which writes the
                // gzip trailer before the compressed length is checked.
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true)) gz.Write(json, 0, json.Length);
                if (ms.Length > MaxCompressed) throw new InvalidDataException("Compressed road data exceeds transfer limit.");
                return ms.ToArray();
            }
        }

        public static RoadData Decode(byte[] bytes, long world)
        {
            if (bytes == null || bytes.Length > MaxCompressed) throw new InvalidDataException("Invalid road transfer size.");
            using (MemoryStream src = new MemoryStream(bytes))
            using (GZipStream gz = new GZipStream(src, CompressionMode.Decompress))
            using (MemoryStream dst = new MemoryStream())
            {
                byte[] buffer = new byte[8192]; int n;
                while ((n = gz.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked per 8 KiB chunk so that a small payload which expands hugely stops
                    // at the 8 MiB limit.
                    if (dst.Length + n > MaxJson) throw new InvalidDataException("Expanded road data exceeds transfer limit.");
                    dst.Write(buffer, 0, n);
                }
                // MaxDepth 32 bounds JSON nesting; the result is validated against the expected
                // world before EnsureIds runs.
                RoadData data = JsonConvert.DeserializeObject<RoadData>(Encoding.UTF8.GetString(dst.ToArray()), new JsonSerializerSettings { MaxDepth = 32 });
                RoadMerge.Validate(data, world); RoadMerge.EnsureIds(data); return data;
            }
        }
    }
}
