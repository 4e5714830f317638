/*
 * Copies the current layer's block grid, plus the fluid grid when its size matches, into one byte
 * array and writes it gzip-compressed on a thread-pool thread for the death viewer. Save returns
 * the file name and grid size at once, before that write has finished.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace CasualtiesAnalyzer
{
    /// <summary>The layer's block and fluid grids, saved so the death viewer can draw the cave a body came from.</summary>
    internal static class LayerMap
    {
        /// <summary>World coords centre on the map's middle; the viewer wants array coords, where (0,0) is bottom-left.</summary>
        internal static Vector2 ToMap(WorldGeneration world, Vector3 pos) =>
            new Vector2(pos.x + world.halfWidth, pos.y + world.halfHeight);

        /// <summary>Copies the block grid on the main thread, then compresses and writes it off-thread.</summary>
        internal static MapInfo Save(WorldGeneration world, string dir, int ordinal)
        {
            // Reads the private worldBlocks field through Harmony's Traverse; no map is saved when
            // the field is missing or empty.
            var blocks = Traverse.Create(world).Field("worldBlocks").GetValue<ushort[,]>();
            if (blocks == null) return null;
            int w = blocks.GetLength(0), h = blocks.GetLength(1);
            if (w <= 0 || h <= 0) return null;

            var fluid = FluidManager.main != null ? FluidManager.main.fluid : null;
            bool liquids = fluid != null && fluid.GetLength(0) == w && fluid.GetLength(1) == h;
            int n = w * h;
            var data = new byte[liquids ? n * 2 : n];
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int x = 0; x < w; x++)
                {
                    var b = blocks[x, y];
                    // Row-major with y as the outer loop; block ids above 255 clamp to 255 to fit
                    // in one byte.
                    data[row + x] = b > 255 ? (byte)255 : (byte)b;
                }
            }
            if (liquids)
            {
                for (int y = 0; y < h; y++)
                {
                    // Fluid forms a second plane after the blocks: with w 4 and h 3, the block at
                    // (1,2) sits at index 9 and its fluid at 21.
                    int row = n + y * w;
                    for (int x = 0; x < w; x++) data[row + x] = fluid[x, y];
                }
            }

            // The ordinal is padded to three digits, so 7 gives map-007.bin.gz.
            var name = $"map-{ordinal:000}.bin.gz";
            var path = Path.Combine(dir, name);
            ThreadPool.QueueUserWorkItem(_ => Write(path, data));
            return new MapInfo { file = name, width = w, height = h, liquids = liquids };
        }

        static void Write(string path, byte[] data)
        {
            var tmp = path + ".tmp";
            try
            {
                using (var fs = File.Create(tmp))
                using (var gz = new GZipStream(fs, CompressionMode.Compress))
                    gz.Write(data, 0, data.Length);
                // The old map is deleted before the move, since File.Move fails when the target
                // exists.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e)
            {
                // A failed write is only logged, with the message passed through Plugin.Redact,
                // and then the temp file is removed.
                Plugin.Log.LogWarning("Could not save the layer map: " + Plugin.Redact(e.Message));
                try { File.Delete(tmp); } catch { }
            }
        }
    }
}
