/*
 * Turns each limb of a body into numbers and records for the casualty report. GetFlags packs the
 * limb's true/false conditions into one word. Marks scans the wound sprites under the limb's
 * image. Chill, ProstheticColor and ShowInfection each derive a single float. Read lays all of
 * these out as a float row in Fields order, Snapshot gives the same values as named entries, and
 * Describe gives the fixed layout of index, ids, vital and head. A limb's position i in body.limbs
 * is also used as the index into the camera's showInfection array and into WoundView's limbImages,
 * so all three must keep the same order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CasualtiesAnalyzer;

// Per-limb state for the casualty page: the healths, the bleed rate, the pain, the infection,
// the limb's state as one FLAGS word, the bandage slow, the timers and the wound marks drawn
// over the limb.
internal static class Limbs
{
    // Every limb flag, packed into one word.
    [Flags]
    public enum LimbFlags
    {
        None        = 0,
        Broken      = 1,
        Dislocated  = 2,
        Splinted    = 4,
        Infected    = 8,
        Dismembered = 16,
        Prosthetic  = 32,
        Shrapnel    = 64,
        Tourniquet  = 128,      // blockedBleeding
    }

    // The wounds the game draws on top of the limb (its LimbImages), each one a GameObject
    // named after the wound it means, so the names are read.
    [Flags]
    public enum LimbMarks
    {
        None      = 0,
        Glass     = 1,
        Injection = 2,
        SelfHarm  = 4,
        Suicide   = 8,
    }

    /// <summary>
    /// Keys are matched exactly and case-sensitively against child GameObject names, so Marks
    /// ignores a child with any other name.
    /// </summary>
    static readonly Dictionary<string, LimbMarks> MarkNames = new Dictionary<string, LimbMarks>
    {
        ["footglasshealthpanel"] = LimbMarks.Glass,
        ["injectionWound"]       = LimbMarks.Injection,
        ["selfHarmWound"]        = LimbMarks.SelfHarm,
        ["suicideWound"]         = LimbMarks.Suicide,
    };

    /// <summary>
    /// Sets one bit per true condition, so a broken, splinted limb yields 1|4 = 5. Any shrapnel
    /// count above zero sets only the single Shrapnel bit.
    /// </summary>
    public static LimbFlags GetFlags(Limb l)
    {
        var f = LimbFlags.None;
        if (l.broken)                f |= LimbFlags.Broken;
        if (l.dislocated)            f |= LimbFlags.Dislocated;
        if (l.splinted)              f |= LimbFlags.Splinted;
        if (l.infected)              f |= LimbFlags.Infected;
        if (l.dismembered)           f |= LimbFlags.Dismembered;
        if (l.prostheticInfo.hasProsthetic) f |= LimbFlags.Prosthetic;
        if (l.shrapnel > 0)          f |= LimbFlags.Shrapnel;
        if (l.blockedBleeding)       f |= LimbFlags.Tourniquet;
        return f;
    }

    // The order the numbers from Read go out in.
    public static readonly string[] Fields = new[]
        { "skin", "muscle", "bleed", "pain", "infection", "flags", "bandage",
          "infectionSpeed", "disinfection", "chill", "boneHeal", "dislocationHeal", "color",
          "showInfection", "marks" };

    // Every limb value in the order of Fields.
    public static float[] Read(Limb l, int index) => new[]
    {
        l.skinHealth, l.muscleHealth, l.totalBleedAmount, l.pain, l.infectionAmount, (float)GetFlags(l),
        // The wound-"slow" fraction.
        l.bandageSlowAmount,
        // Read defensively - a bad limb losing one float is not a reason to lose the whole sample.
        Try(l.GetInfectionSpeed),
        l.disinfectionTime, Chill(l), l.boneHealTimer, l.dislocationTimer, ProstheticColor(l),
        // Not a property of the limb at all but of the camera; riding it on every limb means the
        // viewer never has to match this limb up with a player by name.
        ShowInfection(index),
        // The same for the wound sprites layered over this limb.
        (float)Marks(l, index),
    };

    // The camera's infection flag for this limb, 0 when there is no camera to ask.
    public static float ShowInfection(int index)
    {
        // A missing camera and a missing array both fall through to 0.
        var showing = PlayerCamera.main != null ? PlayerCamera.main.showInfection : null;
        // An index past the end of the array counts as not showing rather than throwing.
        return showing != null && index < showing.Length && showing[index] ? 1f : 0f;
    }

    // Which of the game's wound sprites under this limb's image belong to this limb: a sprite
    // tied to another limb, or whose condition says it is not showing, does not count.
    public static LimbMarks Marks(Limb l, int index)
    {
        var wounds = WoundView.view;
        // A break anywhere in the chain of views and images gives no marks instead of an
        // exception.
        if (wounds == null || wounds.limbImages == null || index >= wounds.limbImages.Length
            || wounds.limbImages[index] == null) return LimbMarks.None;
        var marks = LimbMarks.None;
        var limbImage = wounds.limbImages[index].transform;
        for (int i = 0; i < limbImage.childCount; i++)
        {
            var c = limbImage.GetChild(i);
            // Skipping once the bit is set means a second sprite of the same kind is never
            // examined.
            if (!MarkNames.TryGetValue(c.name, out var flag) || (marks & flag) != 0) continue;
            var wound = c.GetComponent<OnLimbWound>();
            // A sprite without an OnLimbWound component goes straight to the ownership test.
            if (wound != null)
            {
                // A null limb leaves the sprite unpinned, so it stays a candidate for this limb.
                if (wound.limb != null && wound.limb != l) continue;
                try
                {
                    // If the game's condition throws, the sprite is treated as not shown.
                    if (wound.cond != null && !wound.cond(l)) continue;
                }
                catch
                {
                    continue;
                }
            }
            // Last gate: a sprite sets its bit only if LimbImageBelongsTo accepts it for this
            // limb.
            if (Multiplayer.LimbImageBelongsTo(c, l)) marks |= flag;
        }
        return marks;
    }

    // NaN instead of an exception, so one bad value does not lose the rest.
    static float Try(Func<float> read)
    {
        try
        {
            // Catches every exception type, so a caller sees NaN for any failed read.
            return read();
        }
        catch
        {
            return float.NaN;
        }
    }

    // ChilledLimb.timeLeft/maxTime from the component on this limb, 0 when it has none.
    public static float Chill(Limb l)
    {
        var c = l.GetComponent<ChilledLimb>();
        // For example, timeLeft 3 and maxTime 12 give 0.25. The .001 floor keeps a chilled limb
        // above zero even when timeLeft reaches 0, so 0 always means no component. A maxTime of 0
        // or less reads as fully chilled (1).
        return c == null ? 0f : c.maxTime > 0f ? Mathf.Clamp(c.timeLeft / c.maxTime, .001f, 1f) : 1f;
    }

    // 0xRRGGBB as an exact float, and 0 when it has no prosthetic.
    public static float ProstheticColor(Limb l)
    {
        var p = l.prostheticInfo;
        if (!p.hasProsthetic) return 0f;
        // For example, r=1, g=0.5, b=0 give 255, 128, 0, which is 0xFF8000 = 16744448. The largest
        // value, 0xFFFFFF, is below 2^24, so the float holds it exactly. A black prosthetic also
        // gives 0, the same as having none.
        return (Byte(p.r) << 16) | (Byte(p.g) << 8) | Byte(p.b);
    }
    /// <summary>
    /// The clamp keeps an out-of-range channel within one byte, so the shifts in ProstheticColor
    /// cannot spill into the neighbouring channel.
    /// </summary>
    static int Byte(float v) => Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);

    // The limb's own name for the casualty page: fullName with its markup tags stripped, else
    // the GameObject's name.
    public static string DisplayName(Limb l)
    {
        try
        {
            var n = l.fullName;
            // A null or empty fullName falls through to the GameObject name.
            if (!string.IsNullOrEmpty(n)) return Json.StripTags(n);
        }
        catch { }
        return l.gameObject.name;
    }

    // The layout of a body's limbs. The gameObject name rides along so limbs can be matched
    // by it.
    public static List<Dictionary<string, object>> Describe(Body body)
    {
        var list = new List<Dictionary<string, object>>();
        // i is the limb's position in body.limbs, the same index Snapshot passes to ShowInfection
        // and Marks.
        for (var i = 0; i < body.limbs.Length; i++)
        {
            var l = body.limbs[i];
            list.Add(new Dictionary<string, object>
            {
                ["i"]     = i,
                ["id"]    = l.gameObject.name,
                ["name"]  = DisplayName(l),
                ["vital"] = l.isVital,
                ["head"]  = l.isHead,
            });
        }
        return list;
    }

    /// <summary>
    /// Holds the same values as Read, keyed by name. Flags become enum names such as "Broken,
    /// Splinted", color becomes an int, showInfection a bool, and shrapnel the raw count. The other
    /// numbers go through Json.Num with 3.
    /// </summary>
    public static List<Dictionary<string, object>> Snapshot(Body body)
    {
        var list = new List<Dictionary<string, object>>();
        for (var i = 0; i < body.limbs.Length; i++)
        {
            var l = body.limbs[i];
            var f = GetFlags(l);
            list.Add(new Dictionary<string, object>
            {
                ["i"]             = i,
                ["name"]          = DisplayName(l),
                ["skin"]          = Json.Num(l.skinHealth, 3),
                ["muscle"]        = Json.Num(l.muscleHealth, 3),
                ["bleed"]         = Json.Num(l.totalBleedAmount, 3),
                ["pain"]          = Json.Num(l.pain, 3),
                ["infection"]     = Json.Num(l.infectionAmount, 3),
                ["shrapnel"]      = l.shrapnel,
                ["flags"]         = f.ToString(),
                ["bandage"]       = Json.Num(l.bandageSlowAmount, 3),
                ["infectionSpeed"] = Json.Num(Try(l.GetInfectionSpeed), 3),
                ["disinfection"]   = Json.Num(l.disinfectionTime, 3),
                ["chill"]         = Json.Num(Chill(l), 3),
                ["boneHeal"]      = Json.Num(l.boneHealTimer, 3),
                ["dislocationHeal"] = Json.Num(l.dislocationTimer, 3),
                ["color"]         = (int)ProstheticColor(l),
                ["showInfection"] = ShowInfection(i) > 0f,
                ["marks"]         = (int)Marks(l, i),
            });
        }
        return list;
    }
}
