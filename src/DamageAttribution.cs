/*
 * Finds every method in the game assembly, and optionally in the multiplayer mod's assembly, whose
 * IL writes brainHealth, skinHealth or muscleHealth, and wraps each one in a Harmony prefix and
 * postfix. The prefix pushes a snapshot of the local body's brain and limb health onto a fixed
 * stack. The postfix compares the body against that snapshot, subtracts what nested patched calls
 * already reported, and passes the rest to Record under a label built by Describe. Record sends
 * each amount to a pending acute hit, to continuous history or to synced-state handling.
 * FrameUpdate runs once per frame: it attributes loss that no wrapper saw, confirms waiting limb
 * loss, completes hits and trims the history. Begin must run with the local body first, because
 * every step reads the static state it sets.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace CasualtiesAnalyzer;

/// <summary>
/// Measures how much injury each kind of damage writer gives, by sampling the body while a
/// damaging method runs. There is no global hook for a body part changing condition, so every
/// writer of the condition state is found in the game and, for multiplayer, in the multiplayer
/// mod that assigns it.
/// </summary>
/// <remarks>
/// Brain damage the game applies from the body's own conditions has no writer that says what
/// it is, so it is split over the current conditions by the rates the game uses for them.
/// Limb loss that no patched method wrote waits briefly and is then recorded as unknown.
/// </remarks>
internal static class DamageAttribution
{
    // Labels for brain damage from the body's own conditions. These come from the state that
    // produces them, with the rates the game uses, so they are not a guess about the cause but
    // they do not say where the exposure came from.
    public const string LowOxygen = "Hypoxia";
    public const string NoBloodFlow = "Circulatory collapse";
    public const string TooHot = "Hyperthermia";
    public const string TooMuchWater = "Water intoxication";
    public const string Stroke = "Stroke";
    public const string Radiation = "Radiation poisoning";
    public const string OtherBody = "Other body damage";
    /// <summary>
    /// Used both as the label Describe gives to the multiplayer sync packet methods and as the
    /// acute-hit label for large synced amounts in Record.
    /// </summary>
    public const string SyncedHit = "Damage (synced from host)";

    /// <summary>
    /// Set by the item-use patches and used to label damage from writers on the Item type.
    /// </summary>
    internal static string ItemContext;

    /// <summary>
    /// Caps the tracked limbs: _limbCount is Math.Min of the body's limb count and this, so limbs
    /// past 32 are never snapshotted or compared.
    /// </summary>
    private const int MaxLimbs = 32;
    /// <summary>
    /// Bounds call nesting. At deeper levels Prefix pushes no frame, so the postfix skips, and the
    /// loss is counted by the enclosing frame instead.
    /// </summary>
    private const int MaxDepth = 64;

    /// <summary>
    /// One reusable snapshot per nesting level. Prefix creates each frame lazily on first use, and
    /// the frames are kept for the life of the process.
    /// </summary>
    private static readonly Frame[] Stack = new Frame[MaxDepth];
    /// <summary>
    /// Limb loss that Record reported during the current frame. FrameUpdate adds this back to the
    /// observed change so that only unreported loss is left, then clears it.
    /// </summary>
    private static readonly float[] FrameSkin = new float[MaxLimbs];
    private static readonly float[] FrameMuscle = new float[MaxLimbs];
    /// <summary>
    /// Limb health at the end of the previous FrameUpdate, or at Begin. This is the baseline for
    /// that frame-to-frame comparison.
    /// </summary>
    private static readonly float[] LastSkin = new float[MaxLimbs];
    private static readonly float[] LastMuscle = new float[MaxLimbs];
    /// <summary>
    /// Unreported limb loss waiting to be confirmed, per limb. Gains reduce it, and ConfirmUnknown
    /// empties it.
    /// </summary>
    private static readonly float[] UnknownSkin = new float[MaxLimbs];
    private static readonly float[] UnknownMuscle = new float[MaxLimbs];
    /// <summary>
    /// -1 means nothing is waiting. Otherwise it holds the run time at which the current batch of
    /// unreported limb loss started.
    /// </summary>
    private static double _unknownSince = -1;

    /// <summary>
    /// Filled by Install for every patched method. Record adds an entry the first time it meets a
    /// method that is missing.
    /// </summary>
    private static readonly Dictionary<System.Reflection.MethodBase, SourceInfo> Sources = new();
    /// <summary>
    /// Keyed by label, not by method, so different writers with the same label within the merge
    /// window become one hit.
    /// </summary>
    private static readonly Dictionary<string, AcuteHit> PendingAcute = new();

    // A 15 minute ring of per-source amounts for the window options, plus running session
    // totals.
    private static readonly LinkedList<HistoryEntry> History = new();
    /// <summary>
    /// Keyed by label. These totals are not trimmed with the history and are cleared only by Begin.
    /// </summary>
    private static readonly Dictionary<string, SourceTotal> SessionTotals = new();
    /// <summary>
    /// Completed hits in order of completion. FlushAcute caps the list at 200 by dropping the
    /// oldest.
    /// </summary>
    private static readonly List<AcuteHit> RecentHits = new();

    /// <summary>
    /// Index of the next free Stack slot. Postfix resets it to its own slot, and FrameUpdate resets
    /// it to 0 each frame, so a prefix whose postfix never ran cannot leave it high.
    /// </summary>
    private static int _depth;
    private static Body _local;
    private static Limb[] _limbs;
    private static int _limbCount;
    /// <summary>
    /// Set only by FrameUpdate. Every history entry and hit recorded before the next frame update
    /// carries this same time.
    /// </summary>
    private static double _now;
    internal const double HistorySeconds = 900;
    /// <summary>
    /// A pending hit completes once this many seconds have passed since its first part. Later
    /// same-label damage inside that time joins it.
    /// </summary>
    private const double AcuteMergeWindow = 0.5;
    internal static int PatchedMethodCount { get; private set; }

    /// <summary>
    /// Fires for each completed acute hit of at least 0.25 in total.
    /// </summary>
    public static event Action<AcuteHit> OnAcuteHit;

    /// <summary>
    /// Must run before Begin. Record can describe an unmapped method later, but only the methods
    /// patched here are measured at all.
    /// </summary>
    public static void Install(HarmonyLib.Harmony harmony)
    {
        var start = DateTime.UtcNow;
        var assemblies = new List<System.Reflection.Assembly> { typeof(Body).Assembly };
        if (Plugin.AttributeMultiplayerDamage.Value)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Matched by exact assembly name, so the multiplayer methods are scanned only when
                // that assembly is already loaded at install time.
                if (asm.GetName().Name == "CasualtiesMP")
                {
                    assemblies.Add(asm);
                }
            }
        }

        // Runs after the writer and after other postfixes, which is when brainHealth has its
        // final value for the call.
        var post = new HarmonyLib.HarmonyMethod(typeof(DamageAttribution), nameof(Postfix)) { priority = 0 };
        // Runs first among prefixes, so the snapshot is taken before other patches act.
        var pre = new HarmonyLib.HarmonyMethod(typeof(DamageAttribution), nameof(Prefix)) { priority = 800 };

        // Counts targets Harmony refused. They are logged at debug level and do not stop the rest
        // of the install.
        var failures = 0;
        foreach (var asm in assemblies)
        {
            var isGame = asm == typeof(Body).Assembly;
            foreach (var method in FindWriters(asm))
            {
                // The multiplayer mod's own Harmony patch methods are skipped.
                if (!isGame && method.Name is "Prefix" or "Postfix" or "Finalizer" or "Transpiler")
                {
                    continue;
                }

                try
                {
                    // Each method is patched inside its own try, and its Sources entry is added
                    // only after the patch succeeds.
                    harmony.Patch(method, prefix: pre, postfix: post);
                    Sources[method] = Describe(method);
                    PatchedMethodCount++;
                }
                catch (Exception ex)
                {
                    failures++;
                    Plugin.Log.LogDebug($"Could not patch {method.DeclaringType?.FullName}.{method.Name}: {ex.Message}");
                }
            }
        }

        Plugin.Log.LogInfo($"Patched {PatchedMethodCount} damage methods " +
                    $"({failures} skipped) in {(DateTime.UtcNow - start).TotalMilliseconds:0} ms.");
    }

    /// <summary>
    /// Methods anywhere that write brainHealth or skin/muscle health. Compiled lambdas are
    /// their own methods, so they are included.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> FindWriters(System.Reflection.Assembly asm)
    {
        Type[] types;
        try
        {
            types = asm.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException e)
        {
            // The Types array of this exception holds null for every type that failed to load. The
            // remaining types are still scanned.
            types = e.Types.Where(t => t != null).ToArray();
        }

        // Metadata tokens only mean something within their module. The cache is built fresh for
        // each assembly scanned and stores misses as well as hits.
        var tokenCache = new Dictionary<int, bool>();
        foreach (var type in types)
        {
            // Open generic types have no concrete methods to patch.
            if (type.ContainsGenericParameters)
            {
                continue;
            }

            System.Reflection.MethodInfo[] methods;
            try
            {
                // DeclaredOnly keeps inherited methods from being scanned again under each
                // subclass. GetMethods returns no constructors, so those are not scanned.
                methods = type.GetMethods(System.Reflection.BindingFlags.Public |
                                           System.Reflection.BindingFlags.NonPublic |
                                           System.Reflection.BindingFlags.Static |
                                           System.Reflection.BindingFlags.Instance |
                                           System.Reflection.BindingFlags.DeclaredOnly);
            }
            catch
            {
                continue;
            }

            foreach (var method in methods)
            {
                // Abstract and generic-definition methods have no body to scan. A body that
                // will not decode is simply not a writer we can find this way.
                if (method.IsAbstract || method.ContainsGenericParameters)
                {
                    continue;
                }

                byte[] il;
                try
                {
                    // Methods without an IL body give a null body or null IL. These are skipped at
                    // the null check below.
                    il = method.GetMethodBody()?.GetILAsByteArray();
                }
                catch
                {
                    continue;
                }

                if (il is not null && WritesTarget(method, il, tokenCache))
                {
                    yield return method;
                }
            }
        }
    }

    /// <summary>
    /// True when the IL stores to, or takes the address of, one of the three target fields.
    /// Reading the field is not enough.
    /// </summary>
    private static bool WritesTarget(System.Reflection.MethodInfo m, byte[] il, Dictionary<int, bool> cache)
    {
        // stfld is 0x7D and ldflda is 0x7C. Scan for the opcode with a field token after it.
        // A byte that merely matches inside another operand gives a token that resolves to
        // nothing or to a field that is not one of the three.
        for (var i = 0; i + 4 < il.Length; i++)
        {
            // The loop bound keeps four readable bytes after the candidate opcode for the token.
            var b = il[i];
            if (b != 0x7D && b != 0x7C)
            {
                continue;
            }

            // The token is a little-endian int32. Its top byte is the ECMA-335 table: 0x04 is the
            // Field table and 0x0A is MemberRef, used for fields referenced from other assemblies
            // or generic types. For example, 0x04000123 gives table 4.
            var token = BitConverter.ToInt32(il, i + 1);
            var table = (token >> 24) & 0xFF;
            if (table != 0x04 && table != 0x0A)
            {
                continue;
            }

            if (!cache.TryGetValue(token, out var hit))
            {
                try
                {
                    // ResolveField throws for a MemberRef that names a method, or for a token read
                    // from the middle of another operand. Those cases are cached as misses.
                    var field = m.Module.ResolveField(token);
                    // Matching uses the declaring type's short name plus the field name, so the
                    // namespace does not matter.
                    hit = field is not null && field.DeclaringType is not null
                          && TargetFields.Contains(field.DeclaringType.Name + "." + field.Name);
                }
                catch
                {
                    hit = false;
                }
                cache[token] = hit;
            }

            if (hit)
            {
                return true;
            }
        }

        return false;
    }

    private static readonly HashSet<string> TargetFields = new()
    {
        "Body.brainHealth", "Limb.skinHealth", "Limb.muscleHealth",
    };

    /// <summary>
    /// Captures the text between a leading "&lt;" and the first "&gt;": "&lt;Update&gt;b__12_0"
    /// gives "Update". For a lambda container such as "&lt;&gt;c" the group is empty.
    /// </summary>
    private static readonly Regex CompilerName = new("^<([^>]*)>", RegexOptions.Compiled);

    /// <summary>
    /// Keyed by "Type.Method" exactly as Describe builds it. These are checked before the type-wide
    /// labels and apply only to non-multiplayer methods.
    /// </summary>
    private static readonly Dictionary<string, string> LabelOverrides = new()
    {
        ["Limb.ImpactDamage"] = "Fall or impact",
        ["Limb.OnCollisionEnter2D"] = "Fall or impact",
        ["Body.OnCollisionEnter2D"] = "Fall or impact",
        ["WorldGeneration.CreateExplosion"] = "Explosion",
        ["PlayerCamera.SelfDestructSequence"] = "Self-destruct",
        ["PlayerCamera.StartSelfDestruct"] = "Self-destruct",
        ["Limb.Update"] = "Wounds and infection",
        ["Limb.Dismember"] = "Lost limb",
        ["Limb.BreakBone"] = "Broken bone",
        ["Body.HandleGroundedState"] = "Burns from hot ground",
        ["Body.Attack"] = "Your own attack",
        ["Body.Disfigure"] = "Disfigurement",
        ["Body.EmbedCargo"] = "Cargo implant",
        ["Item.Defibrillate"] = "Defibrillator",
        ["SelfHarmer.Suicide"] = "Suicide",
        ["SelfHarmer.SelfHarm"] = "Self-harm",
        ["SelfHarmer.AttemptHarm"] = "Self-harm",
        ["CustomItemBehaviour.Update"] = "Broken lightbulb",
        ["EndLabScript.ForceBaseStats"] = "Ending",
    };

    /// <summary>
    /// Excludes these keys from Describe's Handle/Update rule, so their damage is recorded as acute
    /// hits.
    /// </summary>
    private static readonly HashSet<string> NotContinuous = new()
    {
        "Body.HandleGroundedState",
    };

    /// <summary>
    /// Consulted only for methods declared in the multiplayer assembly. The key uses the outermost
    /// type that is not compiler-named.
    /// </summary>
    private static readonly Dictionary<string, string> MpLabels = new()
    {
        ["TrapClaim.ApplyBear"] = "Bear trap",
        ["TrapClaim.ApplySpikeLimb"] = "Spike trap",
        ["TrapClaim.ApplyCoil"] = "Coil",
        ["TrapClaim.ApplyBoomLimb"] = "Explosion",
        ["TrapClaim.ApplyManifestLunge"] = "Crystal creature",
        ["TrapClaim.ApplyCryoLimbHit"] = "Cryo laser",
        ["TrapClaim.ApplyGlassLimb"] = "Broken glass",
        ["PlayerCrush.Crush"] = "Crushed",
        ["Body_Attack_MultiplayerPatch.DoPVPMeleeDamage"] = "Another player (melee)",
        ["Body_Attack_MultiplayerPatch.DoToolSpecificPVPDamage"] = "Another player (weapon)",
        ["Body_Attack_MultiplayerPatch.BodyAttack_StolenHitEffectsOrWhatever"] = "Your own attack",
        ["DuneBiteSession.ApplyBite"] = "Bitten by another player",
        ["Impact.Hurt"] = "Fall or impact",
        ["ScavTraps.DamagingCrate_OnCollisionEnter2D_TheDamagingPartStolen"] = "Damaging crate",
        ["YOU_SHOULD_KILL_YOURSELF_NOOOW.SelfHarm_Copypasted"] = "Self-harm",
        ["CombatStuff.BetterDismember"] = "Lost limb",
        ["Con._RegisterMultiplayerConsoleCommands"] = "Console command",
        ["TrackerSoundCannon.Update"] = "Sound cannon",
        ["TrackerSoundCannon.Fire"] = "Sound cannon",
        ["TrapClaim.HitManifestLimb"] = "Crystal creature",
        ["TrapClaim.ApplyTraderHit"] = "Trader",
        ["BlueHeartMp.ApplyCargoEffectsNoSfx"] = "Cargo implant",
        ["PlayerCamera_StartSelfDestruct_MultiplayerPatch.SelfDestructSequence"] = "Self-destruct",
        ["PlayerCamera_TryCraft_MultiplayerPatch.RecipeResult_SpawnResult"] = "Crafting accident",
        ["AmputationMinigame_PhysicsUpdate_MultiplayerPatch.Server_AmputationMinigame_cutting"] = "Amputation",
        ["ShrapnelMinigame_BreakGrasp_MultiplayerPatch.Server_ShrapnelMinigame_BreakGrasp"] = "Shrapnel removal",
        ["ProsthesisRepairMinigame_Update_MultiplayerPatch.Init"] = "Prosthesis repair",
        ["NetBody.CreateNewPlayerCharacter"] = "Health reset",
        ["Util_BodyExtensions.ResetHealth"] = "Health reset",
        ["Util_BodyExtensions.ResetLimbHealth"] = "Health reset",
    };

    /// <summary>
    /// For multiplayer methods this set alone decides the continuous flag; the Body/Limb name rule
    /// is overwritten.
    /// </summary>
    private static readonly HashSet<string> MpContinuous = new()
    {
        "Body_HandleCirculation_MultiplayerPatch.Postfix",
        "Body_Update_MultiplayerPatch.Postfix",
        "CharacterHealthStateSyncPacket.Apply",
        "CharacterLimbHealthState.Apply",
    };

    /// <summary>
    /// These keys are also in MpContinuous, but Record checks sync first, so the continuous flag
    /// never takes effect for them.
    /// </summary>
    private static readonly HashSet<string> MpSync = new()
    {
        "CharacterHealthStateSyncPacket.Apply",
        "CharacterLimbHealthState.Apply",
    };

    /// <summary>
    /// Labels by outer type name, used when no method key matched in LabelOverrides.
    /// </summary>
    private static readonly Dictionary<string, string> TypeLabelOverrides = new()
    {
        ["ConsoleScript"] = "Console command",
        ["Liquids"] = "Dangerous liquid",
        ["LiquidAffect"] = "Liquid exposure",
        ["Item"] = "Item use",
        ["SpiderHandlerTBE"] = "Creature",
        ["StalactiteDropper"] = "Falling stalactite",
        ["SpikeStabberScript"] = "Spike trap",
        ["BearTrap"] = "Bear trap",
        ["CrystalEnemy"] = "Crystal creature",
        ["LaserDroneScript"] = "Cryo laser",
        ["GroundGlass"] = "Broken glass",
        ["SoundCannon"] = "Sound cannon",
        ["DamagingCrate"] = "Damaging crate",
        ["RecipeResult"] = "Crafting accident",
        ["AmputationMinigame"] = "Amputation",
        ["ShrapnelMinigame"] = "Shrapnel removal",
        ["ProsthesisRepairMinigame"] = "Prosthesis repair",
        ["LockpingMinigame"] = "Lockpicking",
        ["CargoMinigame"] = "Cargo removal",
        ["CrystalBurning"] = "Burning crystal",
        ["CrystalElectric"] = "Electric crystal",
        ["FanTrap"] = "Fan trap",
        ["BarbedFence"] = "Barbed fence",
        ["BloodSuckerScript"] = "Bloodsucker",
        ["BasicCourse"] = "Tutorial",
        ["CraftingCourse"] = "Tutorial",
        ["EscapeCourse"] = "Tutorial",
        ["FirstAidCourse"] = "Tutorial",
        ["MovementCourse"] = "Tutorial",
    };

    /// <summary>
    /// A name for a method for the meter. Compiled lambdas and state machines have names in
    /// angle brackets, which say little, so they are walked to the declaring type and the
    /// method they were written in is taken from their name.
    /// </summary>
    private static SourceInfo Describe(System.Reflection.MethodBase m)
    {
        var type = m.DeclaringType;
        var name = m.Name;
        // For a compiled lambda such as "<Fire>b__3_0" the method name becomes "Fire". A name
        // without angle brackets is left as it is.
        var match = CompilerName.Match(name);
        if (match.Success && match.Groups[1].Value.Length > 0)
        {
            name = match.Groups[1].Value;
        }

        // Walks out of nested compiler types such as "<>c" or "<Run>d__5" until it reaches a real
        // type that the key and labels use.
        while (type is not null && type.Name.StartsWith("<") && type.DeclaringType is not null)
        {
            var outer = CompilerName.Match(type.Name);
            // Only MoveNext takes its name from the state-machine type, so "<Fire>d__7".MoveNext
            // is keyed as "Fire" on the outer type.
            if (outer.Success && outer.Groups[1].Value.Length > 0 && m.Name == "MoveNext")
            {
                // An iterator or async method names its state-machine type, which is the
                // body of the original method.
                name = outer.Groups[1].Value;
            }
            type = type.DeclaringType;
        }

        // "?" covers a method with no declaring type, giving a key such as "?.Name".
        var typeName = type?.Name ?? "?";
        var key = typeName + "." + name;

        // Body and Limb update and Handle methods write on every frame a condition applies,
        // so they are recorded as continuous damage rather than as acute hits.
        var continuous = (typeName == "Body" || typeName == "Limb")
            && !NotContinuous.Contains(typeName + "." + name)
            && (name == "Update" || name == "FixedUpdate" || name == "LateUpdate"
                || name.StartsWith("Handle"));

        // In the multiplayer mod, the health-state packets copy the host's state onto this
        // body, so they always get the synced label rather than one derived from the type.
        var isMp = m.DeclaringType is not null && m.DeclaringType.Assembly.GetName().Name == "CasualtiesMP";
        // The sync flag is only ever set for the multiplayer packet methods. Record handles those
        // before any other routing.
        var sync = false;
        string label;
        if (isMp)
        {
            // Overwrites the Body/Limb result computed above. Multiplayer methods are continuous
            // only when listed by key.
            continuous = MpContinuous.Contains(key);
            sync = MpSync.Contains(key);
            if (sync)
            {
                label = SyncedHit;
            }
            else if (!MpLabels.TryGetValue(key, out label))
            {
                // The fallback keeps the type name up to its first underscore, so "FooBar_Patch"
                // becomes "FooBar" and then "Foo Bar". A name that starts with "_" is used whole.
                var cut = typeName.IndexOf('_');
                label = Humanize(cut > 0 ? typeName.Substring(0, cut) : typeName);
            }
        }
        else if (!LabelOverrides.TryGetValue(key, out label) && !TypeLabelOverrides.TryGetValue(typeName, out label))
        {
            label = Humanize(typeName);
        }

        // onItem is true for every method whose outer type is Item, so any of them can take the
        // item-use label.
        return new SourceInfo { key = key, label = label, continuous = continuous, sync = sync, onItem = typeName == "Item" };
    }

    /// <summary>
    /// A humanised form of a type name, for damage sources nobody put a label on.
    /// </summary>
    internal static string Humanize(string typeName)
    {
        var name = typeName;
        // Each suffix is tried once, in this order: "FooHandlerScript" loses Script and then
        // Handler to give "Foo", but "FooScriptHandler" loses only Handler. The length check keeps
        // a name that is nothing but a suffix.
        foreach (var strip in new[] { "Script", "Behaviour", "Behavior", "Handler", "Controller" })
        {
            if (name.Length > strip.Length && name.EndsWith(strip))
            {
                name = name.Substring(0, name.Length - strip.Length);
            }
        }

        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (i > 0 && char.IsUpper(c) && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
            {
                sb.Append(' ');
            }
            sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Called when the local body spawns, the same point the rest of the tracker is wiped.
    /// </summary>
    public static void Begin(Body local)
    {
        // The limb array and count must be set before Snapshot, which reads them.
        _local = local;
        _limbs = local.limbs;
        _limbCount = Math.Min(_limbs.Length, MaxLimbs);
        _depth = 0;
        History.Clear();
        SessionTotals.Clear();
        PendingAcute.Clear();
        RecentHits.Clear();
        // Gives the first FrameUpdate the spawn values as its baseline instead of zeros. Otherwise
        // the whole health would count as a change.
        Snapshot();
        _frameBrain = 0;
        Array.Clear(FrameSkin, 0, MaxLimbs);
        Array.Clear(FrameMuscle, 0, MaxLimbs);
        Array.Clear(UnknownSkin, 0, MaxLimbs);
        Array.Clear(UnknownMuscle, 0, MaxLimbs);
        _unknownSince = -1;
        _unknownLargestFrame = 0;
    }

    public static void End()
    {
        // Runs before _local is cleared, because FlushPending does nothing when there is no local
        // body.
        FlushPending();
        _local = null;
        _limbs = null;
        _depth = 0;
    }

    private static void Snapshot()
    {
        // Copies only the first _limbCount limbs, in line with every other loop here.
        _lastBrain = _local.brainHealth;
        for (var i = 0; i < _limbCount; i++)
        {
            LastSkin[i] = _limbs[i].skinHealth;
            LastMuscle[i] = _limbs[i].muscleHealth;
        }
    }

    /// <summary>
    /// Call at the end of a session, before the spawn reset.
    /// </summary>
    public static void FlushPending()
    {
        if (_local == null)
        {
            return;
        }

        // Unknown loss is confirmed first, so an unknown hit it creates lands in PendingAcute and
        // is completed by the FlushAcute call that follows.
        ConfirmUnknown(force: true);
        FlushAcute(force: true);
    }

    /// <summary>
    /// Brain health at the end of the previous FrameUpdate, or at Begin.
    /// </summary>
    private static float _lastBrain;

    /// <summary>
    /// The brain loss recorded by patched damage writers this frame, so the frame update can
    /// tell what is left over.
    /// </summary>
    private static float _frameBrain;

    /// <summary>
    /// Called once per game frame. Anything left over was not written by a patched method:
    /// brain loss is split over the body's current conditions, and limb loss waits in the
    /// unknown pool until it is confirmed.
    /// </summary>
    public static void FrameUpdate(double runTime)
    {
        // Clears any depth left over from prefixes whose postfix did not run, so the next frame's
        // stack starts empty.
        _depth = 0;
        _now = runTime;
        if (_local == null)
        {
            return;
        }

        var brainNow = _local.brainHealth;
        // Whatever the patched writers did not report. For example, last 100, now 97 and reported
        // 2 gives 1 unattributed. A gain or full reporting gives zero or less, and nothing is
        // recorded.
        var brainDrop = _lastBrain - brainNow - _frameBrain;
        if (brainDrop > 0.0005f)
        {
            // The "(unattributed)" key never equals "Body.HandlePeriodicChecks", so a large
            // leftover goes to other body damage, never to radiation.
            AttributeContinuousBrain(brainDrop, UnityEngine.Time.deltaTime, "(unattributed)");
        }

        var frameWaiting = 0f;
        var waitingLimbs = false;
        for (var i = 0; i < _limbCount; i++)
        {
            var limb = _limbs[i];
            var skin = limb.skinHealth;
            var muscle = limb.muscleHealth;
            // change is current minus last, plus what was reported. For example, skin 50 to 45
            // with 3 reported gives -2, so 2 waits.
            frameWaiting += TrackUnknown(ref UnknownSkin[i], skin - LastSkin[i] + FrameSkin[i]);
            frameWaiting += TrackUnknown(ref UnknownMuscle[i], muscle - LastMuscle[i] + FrameMuscle[i]);
            LastSkin[i] = skin;
            LastMuscle[i] = muscle;
            waitingLimbs |= UnknownSkin[i] > 0 || UnknownMuscle[i] > 0;
        }

        // When gains have cancelled every waiting amount, the batch is dropped and its start time
        // and largest frame reset.
        if (!waitingLimbs)
        {
            _unknownSince = -1;
            _unknownLargestFrame = 0;
        }

        // The batch starts at the first frame that had new loss, and it remembers the largest
        // single-frame loss in it.
        if (frameWaiting > 0)
        {
            if (_unknownSince < 0)
            {
                _unknownSince = _now;
            }
            _unknownLargestFrame = Math.Max(_unknownLargestFrame, frameWaiting);
        }

        // Runs before the per-frame buffers are cleared, once this frame's loss is in the pool.
        ConfirmUnknown(force: false);
        _lastBrain = brainNow;
        _frameBrain = 0;
        // Only _limbCount entries are ever written, so only those need clearing.
        Array.Clear(FrameSkin, 0, _limbCount);
        Array.Clear(FrameMuscle, 0, _limbCount);
        FlushAcute(force: false);
        // Trimmed every frame against _now, so the history never holds much more than
        // HistorySeconds.
        TrimHistory();
    }

    // The largest unattributed loss in a single frame in the current waiting batch.
    private static float _unknownLargestFrame;

    /// <summary>
    /// How long an unmatched limb loss waits before it is confirmed as unknown damage.
    /// </summary>
    private const double UnknownConfirmSeconds = 1.0;

    /// <summary>
    /// Adds a limb's unexplained loss this frame to its waiting amount and returns it. A gain
    /// reduces what is waiting.
    /// </summary>
    private static float TrackUnknown(ref float waiting, float change)
    {
        // Losses within 0.0005 count as noise. The return value is only this frame's new loss, not
        // the pool, so the caller's largest-frame check sees single-frame spikes.
        if (change < -0.0005f)
        {
            waiting += -change;
            return -change;
        }

        if (change > 0 && waiting > 0)
        {
            // A gain can only shrink the waiting amount down to zero. It never creates a credit
            // against later loss.
            waiting = Math.Max(0, waiting - change);
        }

        return 0;
    }

    // Per-limb amounts below the rounding step are treated as noise. Synced brain damage is
    // compared with what the conditions would give over the sync window, and synced or
    // unknown amounts from the minimum up are shown as hits.
    private const float SyncRoundingStep = 0.4f;
    /// <summary>
    /// The synced-brain test multiplies the summed condition rates by this many seconds.
    /// </summary>
    private const float SyncWindowSeconds = 3f;
    /// <summary>
    /// A synced or unknown batch needs at least this much in total to show as a hit, and an unknown
    /// batch also needs a single frame above it.
    /// </summary>
    private const float SyncedHitMinimum = 1.5f;

    /// <summary>
    /// Confirms the waiting limb loss once it has waited long enough. A batch that had a large
    /// loss in a single frame is shown as an unknown hit; anything else goes into the history
    /// as slow unknown damage.
    /// </summary>
    private static void ConfirmUnknown(bool force)
    {
        // Waits until the batch is a second old, unless forced. If _now is below the batch start,
        // for instance after run time restarts, it confirms at once.
        if (_unknownSince < 0 || (!force && _now - _unknownSince < UnknownConfirmSeconds && _now >= _unknownSince))
        {
            return;
        }

        var total = 0f;
        // Fresh arrays, because AddAcute only adds from them; the pooled arrays are reset in the
        // same loop.
        var skin = new float[_limbCount];
        var muscle = new float[_limbCount];
        for (var i = 0; i < _limbCount; i++)
        {
            // Each limb's amount below 0.4 is dropped as noise. The pool is cleared either way.
            skin[i] = UnknownSkin[i] >= SyncRoundingStep ? UnknownSkin[i] : 0f;
            muscle[i] = UnknownMuscle[i] >= SyncRoundingStep ? UnknownMuscle[i] : 0f;
            total += skin[i] + muscle[i];
            UnknownSkin[i] = 0f;
            UnknownMuscle[i] = 0f;
        }

        var batchSince = _unknownSince;
        // For example, a largest frame of 2.0 with a total of 3.0 becomes a hit. The same 3.0
        // spread at 1.0 per frame goes to history as slow damage.
        var anyLarge = _unknownLargestFrame > SyncedHitMinimum && total > SyncedHitMinimum;
        _unknownSince = -1;
        _unknownLargestFrame = 0;
        if (total <= 0.0005f)
        {
            return;
        }

        if (anyLarge)
        {
            // at: batchSince dates the hit to when the loss began, not to when it was confirmed a
            // second later.
            AddAcute("Unknown source", "(unattributed)", 0f, skin, muscle, at: batchSince);
        }
        else
        {
            AddHistory("Unknown source (slow)", acute: false, 0f, total);
        }
    }

    /// <summary>
    /// Takes a snapshot of the local body before a damage writer runs. Calls on other bodies
    /// or limbs are ignored.
    /// </summary>
    private static void Prefix(object __instance, out int __state)
    {
        // -1 tells the postfix that no frame was pushed for this call.
        __state = -1;
        if (_local is not { } local)
        {
            return;
        }

        // Static writers (a null instance) and writers on other types are always measured, against
        // the local body.
        switch (__instance)
        {
            case Limb limb when !ReferenceEquals(limb.body, local):
                return;
            case Body body when !ReferenceEquals(body, local):
                return;
        }

        if (_depth >= MaxDepth)
        {
            return;
        }

        // Each depth's frame is reused, so every field is overwritten here, including the child
        // sums.
        var frame = Stack[_depth] ??= new Frame();
        frame.brain = local.brainHealth;
        frame.childBrain = 0;
        for (var i = 0; i < _limbCount; i++)
        {
            var limb = _limbs[i];
            frame.skin[i] = limb.skinHealth;
            frame.muscle[i] = limb.muscleHealth;
            frame.childSkin[i] = 0;
            frame.childMuscle[i] = 0;
        }

        // The postfix receives this slot index, pairs with it, and resets _depth to it.
        __state = _depth;
        _depth++;
    }

    private static void Postfix(int __state, System.Reflection.MethodBase __originalMethod)
    {
        if (__state < 0)
        {
            return;
        }

        // The depth unwinds before any other check, even when the body is gone, so the stack stays
        // balanced.
        _depth = __state;

        // Also returns when the local body converts to false in a boolean test.
        if (_local is not { } local || !local)
        {
            return;
        }

        try
        {
            var frame = Stack[__state];
            var parent = __state > 0 ? Stack[__state - 1] : null;

            // Positive for loss. It includes what nested patched calls did.
            var brainDelta = frame.brain - local.brainHealth;
            // Keeps only this call's own part. For example, the frame starts at 100, an inner call
            // takes it to 96 and reports 4, and the outer call ends at 95: the delta is 5, the
            // children took 4, so 1 is its own.
            var brain = brainDelta - frame.childBrain;
            if (parent is not null)
            {
                // The parent gets the raw delta, subtree included, so an ancestor further up
                // subtracts the whole subtree once.
                parent.childBrain += brainDelta;
            }

            var any = false;
            float[] dSkin = null;
            float[] dMuscle = null;
            for (var i = 0; i < _limbCount; i++)
            {
                var limb = _limbs[i];
                var rawSkin = frame.skin[i] - limb.skinHealth;
                var rawMuscle = frame.muscle[i] - limb.muscleHealth;
                if (parent is not null)
                {
                    parent.childSkin[i] += rawSkin;
                    parent.childMuscle[i] += rawMuscle;
                }

                var ds = rawSkin - frame.childSkin[i];
                var dm = rawMuscle - frame.childMuscle[i];
                // Each limb's gain is clamped to zero, and arrays are created only once a limb
                // actually lost something.
                if (ds > 0.0001f || dm > 0.0001f)
                {
                    dSkin ??= new float[_limbCount];
                    dMuscle ??= new float[_limbCount];
                    dSkin[i] = Math.Max(0, ds);
                    dMuscle[i] = Math.Max(0, dm);
                    any = true;
                }
            }

            // Calls that only healed, or changed nothing, are not recorded.
            if (brain <= 0.00001f && !any)
            {
                return;
            }

            // Errors while measuring are logged and swallowed, so the game method's own result is
            // unaffected.
            Record(__originalMethod, Math.Max(0, brain), dSkin, dMuscle);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug($"Could not measure the damage from a game method: {ex.Message}");
        }
    }

    private static void Record(System.Reflection.MethodBase method, float brain, float[] skin, float[] muscle)
    {
        // Describes a method on first sight if Install did not map it.
        if (!Sources.TryGetValue(method, out var info))
        {
            info = Describe(method);
            Sources[method] = info;
        }

        // limb is the total loss over all limbs, skin plus muscle.
        var limb = 0f;
        if (skin is not null)
        {
            for (var i = 0; i < skin.Length; i++)
            {
                limb += skin[i] + muscle[i];
                // Every reported amount goes into the frame buffers, sync and continuous included,
                // so FrameUpdate does not count it again as unknown.
                FrameSkin[i] += skin[i];
                FrameMuscle[i] += muscle[i];
            }
        }

        _frameBrain += brain;

        // A copied condition state is not a new exposure and not damage done by this body.
        if (info.sync)
        {
            // Cells under the rounding step are noise from the sync and not damage.
            var syncedLimb = 0f;
            if (skin is not null)
            {
                for (var i = 0; i < skin.Length; i++)
                {
                    // The Postfix arrays are edited in place. They were made for this call alone.
                    if (skin[i] < SyncRoundingStep) { skin[i] = 0; }
                    if (muscle[i] < SyncRoundingStep) { muscle[i] = 0; }
                    syncedLimb += skin[i] + muscle[i];
                }
            }

            // Brain loss well beyond what the current conditions give over the sync window is
            // a hit; anything else is the host's condition damage arriving late.
            var syncedBrain = 0f;
            if (brain > 0)
            {
                // For example, rates summing to 0.05 per second give 0.05 × 3 + 0.4 = 0.55. A
                // synced brain loss of 2 passes both tests and counts as a hit, while 1 is split
                // over the conditions.
                if (brain >= SyncedHitMinimum && brain > ReadRates(_local).Sum * SyncWindowSeconds + SyncRoundingStep)
                {
                    syncedBrain = brain;
                }
                else
                {
                    AttributeContinuousBrain(brain, SyncWindowSeconds, info.key);
                }
            }

            // Once either part is large, the synced hit includes the limb amounts left after
            // rounding.
            if (syncedLimb >= SyncedHitMinimum || syncedBrain > 0)
            {
                AddAcute(SyncedHit, info.key, syncedBrain, skin, muscle);
                return;
            }

            if (syncedLimb > 0)
            {
                // Small synced limb loss is kept only as slow body-condition history.
                AddHistory("Body condition", acute: false, 0f, syncedLimb);
            }
            return;
        }

        // Continuous writers never produce hits. Brain loss is split over the conditions, and limb
        // loss goes to one slow label.
        if (info.continuous)
        {
            if (brain > 0)
            {
                AttributeContinuousBrain(brain, UnityEngine.Time.deltaTime, info.key);
            }

            if (limb > 0)
            {
                AddHistory(info.key == "Limb.Update" ? "Wounds and infection" : "Body condition", acute: false, 0f, limb);
            }
            return;
        }

        var label = info.label;
        // ItemContext is set by other code, so the label reflects whatever item use was last set
        // when the write happened.
        if (info.onItem && !string.IsNullOrEmpty(ItemContext))
        {
            label = "Item: " + ItemContext;
        }

        // Ordinary writers form acute hits under their label. Same-label damage within the merge
        // window joins one hit.
        AddAcute(label, info.key, brain, skin, muscle);
    }

    /// <summary>
    /// Splits brain loss over the body's current conditions by their rates. A loss far above
    /// what the conditions give in the time is labelled as other body damage, or as radiation
    /// when it comes from the periodic checks with heavy radiation sickness.
    /// </summary>
    private static void AttributeContinuousBrain(float amount, float dt, string sourceKey)
    {
        var body = _local;
        var rates = ReadRates(body);
        var sum = rates.Sum;

        // Called only after sum is known to be positive, so the weights form fractions of the
        // amount that add up to it.
        void Part(float weight, string label)
        {
            if (weight > 0)
            {
                AddHistory(label, acute: false, amount * (weight / sum), 0f);
            }
        }

        // For example, a sum of 0.05 and dt 0.02 expect 0.001, giving a limit of 0.01 + 0.5 =
        // 0.51. A loss of 0.3 is split over the conditions, while 1.0, or any loss with no active
        // condition, is taken whole.
        var expected = sum * Math.Max(dt, 0.0001f);
        if (sum <= 0 || amount > expected * 10f + 0.5f)
        {
            var radiation = false;
            try
            {
                // Only losses coming from the periodic-check method are labelled radiation, and
                // then only with radiation sickness above 30.
                radiation = sourceKey == "Body.HandlePeriodicChecks" && body.radiationSickness > 30f;
            }
            catch
            {
            }

            AddHistory(radiation ? Radiation : OtherBody, acute: false, amount, 0f);
            return;
        }

        // For example, hypoxia 0.05 and stroke 0.025 give a sum of 0.075, so a loss of 0.3 becomes
        // 0.2 hypoxia and 0.1 stroke.
        Part(rates.hypoxia, LowOxygen);
        Part(rates.collapse, NoBloodFlow);
        Part(rates.heat, TooHot);
        Part(rates.water, TooMuchWater);
        Part(rates.stroke, Stroke);
        Part(rates.radiation, Radiation);
    }

    private static ConditionRates ReadRates(Body body)
    {
        // Starts at all zeros. If a read throws, the rates read so far are kept and the rest stay
        // zero.
        var rates = default(ConditionRates);
        try
        {
            var dying = body.brainDying;
            if (body.bloodOxygen < 80f && !dying)
            {
                // For example, a blood oxygen of 50 gives (80 - 50) / 600 = 0.05. Hypoxia and
                // collapse never both count, since hypoxia requires the brain not to be dying.
                rates.hypoxia = (80f - body.bloodOxygen) / 600f;
            }

            if (dying)
            {
                rates.collapse = 1.5f;
            }

            if (body.temperature > 42f)
            {
                rates.heat = 0.5f;
            }

            if (body.thirst > 175f)
            {
                rates.water = 0.05f;
            }

            if (body.strokeAmount > 0f)
            {
                rates.stroke = 0.025f;
            }

            if (body.radiationSickness > 0f)
            {
                // The rate grows with sickness: 50 gives 0.015.
                rates.radiation = body.radiationSickness * 0.0003f;
            }
        }
        catch
        {
        }

        return rates;
    }

    private static void AddAcute(string label, string sourceKey, float brain, float[] skin, float[] muscle, double at = -1)
    {
        // An existing pending hit keeps its first time, so the merge window counts from the first
        // part and not from the latest.
        if (!PendingAcute.TryGetValue(label, out var hit))
        {
            hit = new AcuteHit
            {
                t = at >= 0 ? at : _now,
                label = label,
                source = sourceKey,
                skin = new float[_limbCount],
                muscle = new float[_limbCount],
            };
            PendingAcute[label] = hit;
        }

        hit.brain += brain;
        var limb = 0f;
        if (skin is not null)
        {
            // Bounded by both lengths, so an array shorter than the limb count only fills its own
            // entries.
            for (var i = 0; i < _limbCount && i < skin.Length; i++)
            {
                hit.skin[i] += skin[i];
                hit.muscle[i] += muscle[i];
                limb += skin[i] + muscle[i];
            }
        }

        // History and session totals take the amount at once, even when the hit is later dropped
        // for being under 0.25.
        AddHistory(label, acute: true, brain, limb);
    }

    /// <summary>
    /// Completes pending hits older than the merge window, so damage from one source in quick
    /// succession is one hit.
    /// </summary>
    private static void FlushAcute(bool force)
    {
        if (PendingAcute.Count == 0)
        {
            return;
        }

        List<string> done = null;
        foreach (var pair in PendingAcute)
        {
            // A hit also completes when _now is earlier than its time, as happens after run time
            // restarts.
            if (force || _now - pair.Value.t >= AcuteMergeWindow || _now < pair.Value.t)
            {
                done ??= new List<string>();
                done.Add(pair.Key);
            }
        }

        if (done is null)
        {
            return;
        }

        // Keys are gathered first and removed afterwards, because changing a Dictionary while
        // enumerating it throws.
        foreach (var label in done)
        {
            var hit = PendingAcute[label];
            PendingAcute.Remove(label);
            // Hits under 0.25 in total are discarded quietly: no list entry and no event.
            if (hit.Total < 0.25f)
            {
                continue;
            }

            RecentHits.Add(hit);
            if (RecentHits.Count > 200)
            {
                RecentHits.RemoveAt(0);
            }

            try
            {
                // A throwing subscriber is logged, and the remaining hits are still processed.
                OnAcuteHit?.Invoke(hit);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug($"Could not record a damage hit: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Adds this frame's per-source amount to the history ring, merging with a recent entry
    /// from the same source so a stream from one source is one entry rather than one per
    /// frame. The ring is read to answer questions like "how much came from this source in
    /// the last 15 minutes", and 15 minutes of per-frame entries would be far too many.
    /// </summary>
    private static void AddHistory(string label, bool acute, float brain, float limb)
    {
        // Session totals keep the acute flag of the first amount recorded under each label.
        if (!SessionTotals.TryGetValue(label, out var total))
        {
            total = new SourceTotal { label = label, acute = acute };
            SessionTotals[label] = total;
        }

        total.brain += brain;
        total.limb += limb;

        // Merge only with a recent entry from the same source, looking back up to eight
        // entries within the last second, so sources that alternate every frame still merge.
        var node = History.Last;
        // Looks back at most eight entries and stops at the first one older than a second. This
        // works because entries are appended in time order.
        for (var examined = 0; node is not null && examined < 8; examined++, node = node.Previous)
        {
            var last = node.Value;
            if (_now - last.t > 1.0)
            {
                break;
            }

            if (last.label == label)
            {
                last.brain += brain;
                last.limb += limb;
                // HistoryEntry is a struct, so the modified copy has to be written back into the
                // node.
                node.Value = last;
                return;
            }
        }

        // A merged entry keeps its creation time, so amounts added to it later age with that time.
        History.AddLast(new HistoryEntry { t = _now, label = label, acute = acute, brain = brain, limb = limb });
    }

    private static void TrimHistory()
    {
        // Removes from the oldest end until the first entry is within HistorySeconds of _now.
        while (History.First is not null && _now - History.First.Value.t > HistorySeconds)
        {
            History.RemoveFirst();
        }
    }

    /// <summary>
    /// Per-source totals over the last <paramref name="seconds" />, largest brain damage first.
    /// </summary>
    public static List<SourceTotal> TotalsInWindow(double seconds)
    {
        var totals = new Dictionary<string, SourceTotal>();
        // Walks from the newest entry and stops at the first one outside the window. A merged
        // entry counts wholly in or out by its creation time.
        for (var node = History.Last; node is not null; node = node.Previous)
        {
            var entry = node.Value;
            if (_now - entry.t > seconds)
            {
                break;
            }

            if (!totals.TryGetValue(entry.label, out var total))
            {
                // Each label takes its acute flag from its newest entry in the window.
                total = new SourceTotal { label = entry.label, acute = entry.acute };
                totals[entry.label] = total;
            }

            total.brain += entry.brain;
            total.limb += entry.limb;
        }

        // Sorted by brain damage, with limb damage breaking ties. Labels that only damaged limbs
        // come last.
        return totals.Values.OrderByDescending(x => x.brain).ThenByDescending(x => x.limb).ToList();
    }

    public static List<SourceTotal> SessionTotalsSorted()
    {
        return SessionTotals.Values.OrderByDescending(x => x.brain).ThenByDescending(x => x.limb).ToList();
    }

    public static List<AcuteHit> HitsInWindow(double seconds)
    {
        // Forces pending hits to complete so the newest damage shows. A hit completed this way can
        // no longer merge with damage that follows.
        FlushAcute(force: true);
        // Filtered by each hit's start time against the last frame time, so the seconds count back
        // from that frame.
        return RecentHits.Where(h => _now - h.t <= seconds).ToList();
    }

    internal sealed class AcuteHit
    {
        /// <summary>
        /// The time of the hit's first part, or the batch start for unknown hits.
        /// </summary>
        public double t;
        public string label;
        /// <summary>
        /// The source key of the first part only, even when later parts from other writers with the
        /// same label were merged in.
        /// </summary>
        public string source;
        public float brain;
        public float[] skin;
        public float[] muscle;

        /// <summary>
        /// Brain loss plus every limb's skin and muscle loss. FlushAcute compares this with 0.25.
        /// </summary>
        public float Total
        {
            get
            {
                var total = brain;
                for (var i = 0; i < skin.Length; i++)
                {
                    total += skin[i] + muscle[i];
                }
                return total;
            }
        }
    }

    internal sealed class SourceTotal
    {
        public string label;
        public bool acute;
        public float brain;
        public float limb;
    }

    /// <summary>
    /// Snapshot of one patched call. The child sums collect the raw deltas of nested patched calls
    /// for subtraction in the postfix.
    /// </summary>
    private sealed class Frame
    {
        public float brain;
        public float childBrain;
        public readonly float[] skin = new float[MaxLimbs];
        public readonly float[] muscle = new float[MaxLimbs];
        public readonly float[] childSkin = new float[MaxLimbs];
        public readonly float[] childMuscle = new float[MaxLimbs];
    }

    /// <summary>
    /// key is "Type.Method" after unwrapping compiler names. The flags choose Record's route: sync
    /// first, then continuous, then acute.
    /// </summary>
    private sealed class SourceInfo
    {
        public string key;
        public string label;
        public bool continuous;
        public bool sync;
        public bool onItem;
    }

    /// <summary>
    /// Callers treat each value as brain loss per second: they multiply the Sum by the frame time
    /// or the sync window.
    /// </summary>
    private struct ConditionRates
    {
        public float hypoxia;
        public float collapse;
        public float heat;
        public float water;
        public float stroke;
        public float radiation;

        public float Sum => hypoxia + collapse + heat + water + stroke + radiation;
    }

    /// <summary>
    /// One merged history amount. t is when the entry was created, not when its last amount was
    /// added.
    /// </summary>
    private struct HistoryEntry
    {
        public double t;
        public string label;
        public bool acute;
        public float brain;
        public float limb;
    }
}
