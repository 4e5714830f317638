/*
 * Exports the wound panel's artwork and layout once per session, as soon as the panel's limb
 * pictures exist. EnsureOnce gates a single call to Export. Export gathers every sprite through a
 * Writer, which turns each sprite into PNG bytes once and names it. It also measures each
 * picture's placement in the coordinate space of the container holding the first limb picture.
 * Placed and PlacedAs describe a picture as an origin plus two edge vectors, using Matrix, while
 * NativeSize sizes icons from sprite pixels into canvas units. Only changed PNGs are rewritten,
 * and layout.json goes out after all the pictures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CasualtiesAnalyzer
{
    // The game's medical screen (the WoundView panel) is layered from loose
    // art: a body shape per part, an injury fill drawn on top, and the icons
    // that mark wounds. This exports those pictures and their layout, so the
    // viewer assembles the same panel instead of approximating it.
    internal static class MedicalArt
    {
        /// <summary>
        /// Written into layout.json as "formatVersion" so the viewer can tell which layout shape it
        /// is reading.
        /// </summary>
        private const int FormatVersion = 1;

        // The icons are built from fixed steps of the game's own canvas unit;
        // the viewer needs the length of one step to place them.
        private const float GameIconStep = 50f;

        /// <summary>
        /// Set before Export runs, so an export that throws is logged once and never retried.
        /// </summary>
        private static bool _done;

        internal static string Folder => Path.Combine(Plugin.DataDir, "medical");

        /// <summary>
        /// Safe to call repeatedly: it returns at once after the first time the panel was found
        /// ready.
        /// </summary>
        internal static void EnsureOnce()
        {
            if (_done) return;
            // Only the first limb picture is required, because Export takes both the shared
            // container and the head pictures' placement from it.
            var view = WoundView.view;
            if (view == null || view.limbImages == null || view.limbImages.Length == 0 ||
                view.limbImages[0] == null)
                return; // Not built yet; look again next time.
            // Marked done before exporting so that a failure does not repeat its warning on every
            // later call.
            _done = true;
            try { Export(view); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not save the medical screen art: "
                    + Plugin.Redact(e.ToString()));
            }
        }

        private static void Export(WoundView view)
        {
            // Every position is expressed in the container the pictures sit in,
            // so the viewer can nest the same positioning rules.
            Transform container = view.limbImages[0].rectTransform.parent;
            // The outermost canvas supplies the reference pixels-per-unit and the icon step's
            // scale; 100 is used when there is no canvas or its value is not positive.
            Canvas refCanvas = RootCanvas(view.transform);
            float refPpu = refCanvas != null && refCanvas.referencePixelsPerUnit > 0
                ? refCanvas.referencePixelsPerUnit : 100f;

            // Canvas units → container units: WoundView applies its own unit
            // scale, so converting an icon's pixels needs this much more than
            // the shared canvas unit does.
            float containerUnit = Mathf.Abs(container.lossyScale.x);
            // Guards the divisions below against a zero scale.
            if (containerUnit <= 0) containerUnit = 1f;
            // Example: if the view's world scale is 0.02 and the container's is 0.01, extraScale
            // is 2. Likewise, a root canvas scale of 0.01 over a container scale of 0.01 makes the
            // icon step 50 container units.
            float extraScale = Mathf.Abs(view.transform.lossyScale.x) / containerUnit;

            // The length of one icon step in container units.
            float iconStep = GameIconStep * (refCanvas != null
                ? Mathf.Abs(refCanvas.transform.lossyScale.x) : 1f) / containerUnit;

            // Collects every picture in memory; nothing touches the disk until the manifest is
            // complete.
            var w = new Writer();

            // The limb pictures: each limb's outline and the injury fill
            // drawn over it, both placed where the game draws them.
            var limbs = new List<object>();
            // A null entry is added for a missing picture so that list position i always matches
            // limb index i.
            for (int i = 0; i < view.limbImages.Length; i++)
            {
                Image outer = view.limbImages[i];
                if (outer == null) { limbs.Add(null); continue; }
                RectTransform rt = outer.rectTransform;
                // The injury fill is the first child's Image; it is null when there is no child or
                // the child has no Image.
                Image inner = rt.childCount > 0
                    ? rt.GetChild(0).GetComponent<Image>() : null;
                // "pivot" is the picture's own local origin mapped into the container; w and h are
                // the unscaled rect size, while "outer" and "fill" carry the full placement.
                limbs.Add(new Dictionary<string, object>
                {
                    ["i"] = i,
                    ["pivot"] = Vec(Matrix(rt, container).MultiplyPoint3x4(Vector3.zero)),
                    ["w"] = R(rt.rect.width),
                    ["h"] = R(rt.rect.height),
                    ["outer"] = Placed(w, outer, container, $"limb-{i}-outer"),
                    ["fill"] = inner != null ? Placed(w, inner, container, $"limb-{i}-fill") : null,
                });
            }

            // The head pictures, placed like the first limb picture; each of
            // the three has its own outline and fill.
            var heads = new List<object>();
            // Heads reuse the first limb's rectangle and its fill child, swapping in head sprites
            // instead of the ones currently shown.
            Image basePicture = view.limbImages[0];
            RectTransform baseRt = basePicture.rectTransform;
            Image baseInner = baseRt.childCount > 0 ? baseRt.GetChild(0).GetComponent<Image>() : null;
            Sprite[] head = view.headCharSprites;
            // Head sprites come in pairs, outline at 2z and fill at 2z+1, so head z=2 needs at
            // least six sprites.
            for (int z = 0; z < 3; z++)
            {
                // A null keeps all three head slots in place when the sprite array is too short.
                if (head == null || head.Length < z * 2 + 2) { heads.Add(null); continue; }
                heads.Add(new Dictionary<string, object>
                {
                    ["outer"] = PlacedAs(w, basePicture, head[z * 2], container, $"head-{z}-outer"),
                    ["fill"] = baseInner != null
                        ? PlacedAs(w, baseInner, head[z * 2 + 1], container, $"head-{z}-fill") : null,
                });
            }

            // The wound icons: each has its own fixed size.
            var icons = new List<object>();
            if (view.icons != null)
                for (int i = 0; i < view.icons.Length; i++)
                {
                    Sprite s = view.icons[i];
                    // A sprite already added returns its first file name, so a repeated icon
                    // sprite is stored once and shared.
                    string file = w.Add(s, $"icon-{i}");
                    if (file == null) { icons.Add(null); continue; }
                    // Example: a 64×64 sprite at 100 pixels per unit, with refPpu 100 and
                    // extraScale 2, gives 128×128.
                    Vector2 size = NativeSize(s, refPpu) * extraScale;
                    icons.Add(new Dictionary<string, object>
                    {
                        ["file"] = file, ["w"] = R(size.x), ["h"] = R(size.y),
                    });
                }

            // The marks laid over the body: a splint, a tourniquet, glass in
            // the foot, and the injection, self-harm and suicide wounds.
            var overlays = new Dictionary<string, object>();
            // Resources.Load gives null for a missing asset; Writer.Add then returns null and that
            // key is simply absent from overlays.
            var markSprites = new Dictionary<string, Sprite>
            {
                ["splint"] = Resources.Load<Sprite>("Special/splintIcon"),
                ["tourniquet"] = Resources.Load<Sprite>("Special/tourniquetIcon"),
                ["glass"] = Resources.Load<Sprite>("Special/footglasshealthpanel"),
                ["injection"] = Resources.Load<Sprite>("Special/injectionWound"),
                ["selfHarm"] = Resources.Load<Sprite>("Special/selfHarmWound"),
                ["suicide"] = Resources.Load<Sprite>("Special/suicideWound"),
            };
            foreach (KeyValuePair<string, Sprite> pair in markSprites)
            {
                string file = w.Add(pair.Value, "overlay-" + pair.Key.ToLowerInvariant());
                if (file == null) continue;
                // Overlay sizes are native canvas sizes and are not multiplied by extraScale,
                // unlike the wound icons above.
                Vector2 size = NativeSize(pair.Value, refPpu);
                overlays[pair.Key] = new Dictionary<string, object>
                {
                    ["file"] = file, ["w"] = R(size.x), ["h"] = R(size.y),
                };
            }

            // The special body pictures the panel can show.
            var body = new Dictionary<string, object>();
            foreach ((string Key, Image Value) pair in new (string, Image)[]
            {
                ("disfigured", view.disfiguredImage), ("eyeGone", view.eyeGoneImage),
                ("bothEyesGone", view.bothEyesGoneImage), ("cargo", view.cargoImage),
            })
            {
                if (pair.Value == null) continue;
                // Keys are lowercased for file names, so "eyeGone" becomes "body-eyegone.png".
                object entry = Placed(w, pair.Value, container, "body-" + pair.Key.ToLowerInvariant());
                if (entry != null) body[pair.Key] = entry;
            }

            // The bleed colours, sampled across the whole gradient.
            var gradient = new List<string>();
            // 101 samples at steps of 0.01 from 0 to 1 inclusive, each as "#RRGGBBAA"; the list
            // stays empty when there is no gradient.
            if (view.bleedGradient != null)
                for (int i = 0; i <= 100; i++)
                    gradient.Add("#" + ColorUtility.ToHtmlStringRGBA(view.bleedGradient.Evaluate(i / 100f)));

            var manifest = new Dictionary<string, object>
            {
                ["formatVersion"] = FormatVersion,
                ["modVersion"] = Plugin.Version,
                ["gameVersion"] = Plugin.GameVersion,
                ["iconStep"] = R(iconStep),
                ["limbs"] = limbs,
                ["heads"] = heads,
                ["icons"] = icons,
                ["overlays"] = overlays,
                ["body"] = body,
                ["bleedGradient"] = gradient,
            };

            string folder = Folder;
            Directory.CreateDirectory(folder);
            int written = 0;
            // Files whose bytes already match on disk are skipped, so written counts only new or
            // changed pictures.
            foreach (KeyValuePair<string, byte[]> file in w.Files)
            {
                string path = Path.Combine(folder, file.Key);
                if (File.Exists(path)
                    && File.ReadAllBytes(path).SequenceEqual(file.Value)) continue;
                File.WriteAllBytes(path, file.Value);
                written++;
            }
            // The layout is written last, after every picture it names has been saved.
            Json.WriteFileAtomic(Path.Combine(folder, "layout.json"), manifest);
            Plugin.Log.LogInfo($"Saved the medical screen art: {w.Files.Count} pictures, {written} changed.");
        }

        /// <summary>
        /// Walks up through every ancestor and keeps the last, outermost Canvas found, then returns
        /// its root canvas; returns null when no ancestor has one.
        /// </summary>
        private static Canvas RootCanvas(Transform t)
        {
            Canvas c = null;
            for (Transform p = t; p != null; p = p.parent)
            {
                var canvas = p.GetComponent<Canvas>();
                if (canvas != null) c = canvas;
            }
            return c != null ? c.rootCanvas : null;
        }

        // From the picture's own units to the container's.
        private static Matrix4x4 Matrix(RectTransform rt, Transform container) =>
            container.worldToLocalMatrix * rt.localToWorldMatrix;

        // Where one picture sits: where its rectangle's corners land in the
        // container, as a point plus the two edges the picture is stretched along.
        private static object Placed(Writer w, Image img, Transform container, string name)
        {
            // Returns null when the image or its current sprite is missing, and the caller leaves
            // that slot null or out.
            if (img == null || img.sprite == null) return null;
            return PlacedAs(w, img, img.sprite, container, name);
        }

        // The same, for a sprite that is not the one currently showing.
        private static object PlacedAs(Writer w, Image img, Sprite sprite,
            Transform container, string name)
        {
            string file = w.Add(sprite, name);
            if (file == null) return null;

            // Sprites of different sizes are shown fitted to the same
            // container, so the two are related by how they scale onto it.
            float sx = 1f, sy = 1f;
            // When the sprite shown differs from the one exported, its corners are stretched by
            // the ratio of the two sprites' sizes in units.
            Sprite current = img.sprite;
            if (current != null && current != sprite)
            {
                // Example: a 200-pixel-wide sprite at 100 ppu is 2 units, against a current
                // 100-pixel sprite at 100 ppu of 1 unit, so sx = 2.
                sx = (sprite.rect.width / sprite.pixelsPerUnit) / (current.rect.width / current.pixelsPerUnit);
                sy = (sprite.rect.height / sprite.pixelsPerUnit) / (current.rect.height / current.pixelsPerUnit);
            }

            RectTransform rt = img.rectTransform;
            Matrix4x4 m = Matrix(rt, container);
            Rect r = rt.rect;
            // Bottom-left, bottom-right and top-left corners; the two edges taken from them carry
            // rotation, scale and skew, not just an axis-aligned box.
            Vector3 o = m.MultiplyPoint3x4(new Vector3(r.xMin * sx, r.yMin * sy, 0));
            Vector3 right = m.MultiplyPoint3x4(new Vector3(r.xMax * sx, r.yMin * sy, 0));
            Vector3 up = m.MultiplyPoint3x4(new Vector3(r.xMin * sx, r.yMax * sy, 0));
            return new Dictionary<string, object>
            {
                ["file"] = file, ["o"] = Vec(o), ["x"] = Vec(right - o), ["y"] = Vec(up - o),
            };
        }

        // A picture's native size in the canvas's units.
        private static Vector2 NativeSize(Sprite s, float refPpu) =>
            s.rect.size * (refPpu / (s.pixelsPerUnit > 0 ? s.pixelsPerUnit : 100f));

        /// <summary>
        /// Shared rounding for every number in the manifest, to two decimal places.
        /// </summary>
        private static float R(float v) => (float)Math.Round(v, 2);
        /// <summary>
        /// Keeps only x and y; the depth component is dropped.
        /// </summary>
        private static float[] Vec(Vector3 v) => new[] { R(v.x), R(v.y) };

        // One sprite as a PNG of its rectangle: the texture can be bigger.
        internal static byte[] SpritePng(Sprite s, Dictionary<Texture, SpeciesPortraits.Pixels> cache)
        {
            // The cache is keyed by texture, so several sprites from one atlas read its pixels
            // only once; an unreadable texture yields null and the sprite is skipped.
            SpeciesPortraits.Pixels px = SpeciesPortraits.ReadTexture(s.texture, cache);
            if (px == null) return null;
            Rect tr;
            Vector2 offset;
            // Falls back to the sprite's full rect with no offset when textureRect cannot be read.
            try { tr = s.textureRect; offset = s.textureRectOffset; }
            catch { tr = s.rect; offset = Vector2.zero; }

            // The output has the sprite's full size; the texture area may be a trimmed part of it,
            // placed at the offset.
            int outW = Mathf.RoundToInt(s.rect.width), outH = Mathf.RoundToInt(s.rect.height);
            if (outW <= 0 || outH <= 0) return null;
            int srcX = Mathf.RoundToInt(tr.x), srcY = Mathf.RoundToInt(tr.y);
            int srcW = Mathf.RoundToInt(tr.width), srcH = Mathf.RoundToInt(tr.height);
            int dstX = Mathf.RoundToInt(offset.x), dstY = Mathf.RoundToInt(offset.y);

            // Unfilled pixels stay at the default Color32, fully transparent.
            var pixels = new Color32[outW * outH];
            for (int y = 0; y < srcH; y++)
            {
                int sy = srcY + y, dy = dstY + y;
                // Rows falling outside the source texture or the output image are skipped rather
                // than clamped.
                if (sy < 0 || sy >= px.height || dy < 0 || dy >= outH) continue;
                for (int x = 0; x < srcW; x++)
                {
                    int sx = srcX + x, dx = dstX + x;
                    if (sx < 0 || sx >= px.width || dx < 0 || dx >= outW) continue;
                    // Both buffers are row-major with width as the stride.
                    pixels[dy * outW + dx] = px.data[sy * px.width + sx];
                }
            }

            // The temporary texture is destroyed in finally, even if encoding throws.
            var tex = new Texture2D(outW, outH, TextureFormat.RGBA32, false);
            try
            {
                tex.SetPixels32(pixels);
                tex.Apply();
                return tex.EncodeToPNG();
            }
            finally { UnityEngine.Object.Destroy(tex); }
        }

        /// <summary>
        /// Holds the export's pictures: Names maps each sprite to its file, and Files maps file
        /// names to PNG bytes. The names passed in across one export are distinct.
        /// </summary>
        private sealed class Writer
        {
            public readonly Dictionary<Texture, SpeciesPortraits.Pixels> Cache =
                new Dictionary<Texture, SpeciesPortraits.Pixels>();
            public readonly Dictionary<Sprite, string> Names = new Dictionary<Sprite, string>();
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

            public string Add(Sprite sprite, string name)
            {
                // Null means "no picture"; callers store null or omit the entry.
                if (sprite == null || sprite.texture == null) return null;
                if (Names.TryGetValue(sprite, out string existing)) return existing;
                byte[] bytes = SpritePng(sprite, Cache);
                if (bytes == null) return null;
                string file = name + ".png";
                Files[file] = bytes;
                Names[sprite] = file;
                return file;
            }
        }
    }
}
