/*
 * Saves the game's picture of each of the three species for the viewer, and reads the pixels of
 * game textures for it and for MedicalArt. ReadTexture draws a texture into a temporary render
 * texture and reads that back, so textures the game never made readable are read too, and a
 * texture is read only once per cache. EnsureAll writes species/0.png to 2.png in the data
 * folder, rewriting only a picture that changed and skipping a species whose picture is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CasualtiesAnalyzer
{
    internal static class SpeciesPortraits
    {
        /// <summary>A texture's pixels, row-major from the bottom row, as Unity gives them.</summary>
        internal sealed class Pixels
        {
            public int width;
            public int height;
            public Color32[] data;
        }

        internal static string Folder => Path.Combine(Plugin.DataDir, "species");

        internal static void EnsureAll()
        {
            Directory.CreateDirectory(Folder);
            var cache = new Dictionary<Texture, Pixels>();
            int written = 0;
            for (int type = 0; type < 3; type++)
            {
                // Loaded the way MedicalArt loads the wound marks; a missing picture is skipped.
                Sprite sprite = Resources.Load<Sprite>("Special/species" + type);
                byte[] png = sprite != null && sprite.texture != null ? MedicalArt.SpritePng(sprite, cache) : null;
                if (png == null) continue;
                string path = Path.Combine(Folder, type + ".png");
                if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(png)) continue;
                File.WriteAllBytes(path, png);
                written++;
            }
            Plugin.Log.LogInfo($"Saved the species pictures: {written} changed.");
        }

        /// <summary>
        /// The texture's pixels, or null when they cannot be read. A null result is cached too, so
        /// a texture that fails is not tried again for each of its sprites.
        /// </summary>
        internal static Pixels ReadTexture(Texture texture, Dictionary<Texture, Pixels> cache)
        {
            if (texture == null) return null;
            if (cache.TryGetValue(texture, out Pixels known)) return known;

            Pixels pixels = null;
            RenderTexture previous = RenderTexture.active;
            RenderTexture target = null;
            Texture2D copy = null;
            try
            {
                // The render texture is drawn on the GPU, so this works whether or not the game
                // kept the texture readable in memory.
                target = RenderTexture.GetTemporary(texture.width, texture.height, 0);
                Graphics.Blit(texture, target);
                RenderTexture.active = target;
                copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
                copy.Apply();
                pixels = new Pixels { width = texture.width, height = texture.height, data = copy.GetPixels32() };
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Could not read the texture " + texture.name + ": " + e.Message);
            }
            finally
            {
                RenderTexture.active = previous;
                if (target != null) RenderTexture.ReleaseTemporary(target);
                if (copy != null) UnityEngine.Object.Destroy(copy);
            }
            cache[texture] = pixels;
            return pixels;
        }
    }
}
