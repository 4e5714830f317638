/*
 * Stand-in for the game's world and flow: the main menu, starting a run (the world, the player's
 * body, the camera with its end screen, the wound panel), layers and their generation, the
 * explosion, the self-destruct, saving and loading. The world is a small cave per layer, made
 * the same way each time. The end screen shows three seconds after a death, or on finishing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class MainMenu : MonoBehaviour
{
    static readonly System.Random Rng = new System.Random(7);

    /// <summary>Starts the game: its art, its console and the main menu.</summary>
    public static void Boot()
    {
        Application.version = "0.9.4";
        Art.Register();
        var console = new GameObject("Console");
        console.AddComponent<ConsoleScript>();
        Object.DontDestroyOnLoad(console);
        Open();
    }

    public static void Open()
    {
        SceneManager.LoadScene("MainMenu");
        new GameObject("Main Menu").AddComponent<MainMenu>();
        Debug.Log("Main menu: newgame [species 0-2] [tutorial|merc|unchipped], loadgame, help.");
    }

    public static void NewGame(int species, string mode)
    {
        SaveSystem.loadedRun = false;
        StartRun(species, mode, new[] { Rng.Next(150, 200), Rng.Next(18, 60), Rng.Next(1000, 9999), Rng.Next(1, 5) }, 0, 0, 0.0);
        Debug.Log($"New run: species {species}, specimen {WoundView.view.cInfo[2]}.");
    }

    /// <summary>cInfo is [height, age, specimen number, firmware].</summary>
    public static Body StartRun(int species, string mode, int[] cInfo, int depth, int loops, double runTime)
    {
        SceneManager.LoadScene("SampleScene");
        WorldGeneration.runSettings = new Dictionary<string, object> { ["mode"] = mode, ["species"] = species, ["seed"] = cInfo[2] };
        WorldGeneration.runTime = runTime;

        var worldObject = new GameObject("World");
        var world = worldObject.AddComponent<WorldGeneration>();
        world.biomeOverride = mode == "tutorial" ? WorldGeneration.OverrideSceneType.Tutorial : WorldGeneration.OverrideSceneType.None;
        world.isMercRun = mode == "merc";
        world.unchippedMode = mode == "unchipped";
        world.biomeDepth = depth;
        world.endlessLoops = loops;
        world.generatingWorld = true;
        worldObject.AddComponent<FluidManager>();
        worldObject.AddComponent<MoodleManager>();

        var body = CreateBody("Player", species);
        var bottle = new GameObject("water_bottle");
        bottle.transform.SetParent(body.transform);
        bottle.AddComponent<WaterContainerItem>().id = "water_bottle";

        var camera = new GameObject("Main Camera");
        var cam = camera.AddComponent<PlayerCamera>();
        cam.body = body;
        cam.showInfection = new bool[body.limbs.Length];
        cam.endScreen = new GameObject("EndScreen");
        cam.endScreen.transform.SetParent(camera.transform);
        cam.endScreen.SetActive(false);
        var stats = new GameObject("DeathStats");
        stats.transform.SetParent(cam.endScreen.transform);
        cam.deathStats = stats.transform;
        for (var i = 0; i < 6; i++)
        {
            var line = new GameObject("Line " + i);
            line.transform.SetParent(stats.transform);
            line.AddComponent<TextMeshProUGUI>();
        }

        WoundView.Build(body, cInfo);
        return body;
    }

    /// <summary>A character's body with its limbs, in the current scene.</summary>
    public static Body CreateBody(string name, int species)
    {
        var holder = new GameObject(name);
        var body = holder.AddComponent<Body>();
        body.charType = species;
        body.talker = holder.AddComponent<Talker>();
        body.vomiter = holder.AddComponent<Vomiter>();
        holder.AddComponent<Painkillers>();
        body.limbs = Parts.Select(p =>
        {
            var part = new GameObject(p.id);
            part.transform.SetParent(holder.transform);
            var limb = part.AddComponent<Limb>();
            limb.body = body;
            limb.fullName = p.fullName;
            limb.isHead = p.id == "Head";
            limb.isVital = p.id == "Head" || p.id == "Torso";
            return limb;
        }).ToArray();
        return body;
    }

    /// <summary>The limbs and where their pictures sit on the wound panel: x, y, width, height.</summary>
    internal static readonly (string id, string fullName, float x, float y, float w, float h)[] Parts =
    {
        ("Head", "Head", 0f, 95f, 40f, 40f),
        ("Torso", "Torso", 0f, 30f, 60f, 80f),
        ("ArmL", "<b>Left arm</b>", -45f, 35f, 20f, 70f),
        ("ArmR", "<b>Right arm</b>", 45f, 35f, 20f, 70f),
        ("LegL", "<b>Left leg</b>", -16f, -55f, 24f, 80f),
        ("LegR", "<b>Right leg</b>", 16f, -55f, 24f, 80f),
    };
}

public class WorldGeneration : MonoBehaviour
{
    public enum OverrideSceneType { None, Tutorial }

    public static WorldGeneration world;
    public static Dictionary<string, object> runSettings;
    internal static double runTime;

    public OverrideSceneType biomeOverride;
    public bool worldExists;
    public bool generatingWorld;
    public bool isMercRun;
    public bool unchippedMode;
    public int biomeDepth;
    public int endlessLoops;
    public string[] biomeTitles = { "<b>Upper Caves</b>", "Fungal Hollow", "Flooded Tunnels", "The Deep Lab" };
    public float halfWidth;
    public float halfHeight;
    private string layerPrefix;
    private string layerDescription;
    private ushort[,] worldBlocks;

    static readonly string[][] Modifiers =
    {
        new[] { "", "" },
        new[] { "Damp", "Water drips from every ceiling." },
        new[] { "<i>Irradiated</i>", "Radiation seeps from the walls." },
        new[] { "Dark", "The lights are out." },
    };

    void Awake() => world = this;

    public static double TotalRunTime() => runTime;

    void Update()
    {
        if (generatingWorld) Generate();
        else if (worldExists) runTime += Time.deltaTime;
    }

    /// <summary>A tunnel through rock, a little different on each layer, with a pool on every other one.</summary>
    void Generate()
    {
        const int w = 64, h = 48;
        worldBlocks = new ushort[w, h];
        var fluid = new byte[w, h];
        for (var x = 0; x < w; x++)
        {
            var middle = h / 2 + 3.0 * Math.Sin(x * 0.2 + biomeDepth);
            for (var y = 0; y < h; y++)
            {
                var inTunnel = Math.Abs(y - middle) < 5.5 && x > 0 && x < w - 1;
                worldBlocks[x, y] = inTunnel ? (ushort)0 : (ushort)(1 + (x + y + biomeDepth) % 3);
                if (inTunnel && biomeDepth % 2 == 1 && x > 20 && x < 32 && y < middle - 3) fluid[x, y] = 200;
            }
        }
        FluidManager.main.fluid = fluid;
        halfWidth = w / 2f;
        halfHeight = h / 2f;
        var modifier = Modifiers[(biomeDepth + endlessLoops) % Modifiers.Length];
        layerPrefix = modifier[0];
        layerDescription = modifier[1];
        PlayerCamera.main.body.transform.position = Vector3.zero;
        generatingWorld = false;
        worldExists = true;
        Debug.Log($"Layer {biomeDepth + 1}: {biomeTitles[biomeDepth]}.");
    }

    public float PlayerTotalDepthMeters() =>
        (endlessLoops * biomeTitles.Length + biomeDepth) * 120f + halfHeight - PlayerCamera.main.body.transform.position.y;

    public void Descend()
    {
        if (++biomeDepth >= biomeTitles.Length)
        {
            biomeDepth = 0;
            endlessLoops++;
        }
        generatingWorld = true;
    }

    /// <summary>Hurts every body in the radius, more the closer it stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateExplosion(Vector2 position, float radius, float damage)
    {
        foreach (var body in FindObjectsOfType<Body>())
        {
            var distance = Vector3.Distance(body.transform.position, position);
            if (distance > radius) continue;
            var force = damage * (1f - 0.5f * distance / radius);
            foreach (var limb in body.limbs)
            {
                limb.skinHealth = Mathf.Max(0f, limb.skinHealth - force * 0.5f);
                limb.muscleHealth = Mathf.Max(0f, limb.muscleHealth - force * 0.3f);
                limb.totalBleedAmount += force * 0.001f;
            }
            body.brainHealth = Mathf.Max(0f, body.brainHealth - force * 0.4f);
        }
        Debug.Log("BOOM.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveAndExit()
    {
        SaveSystem.SaveGame();
        MainMenu.Open();
    }
}

public class FluidManager : MonoBehaviour
{
    public static FluidManager main;
    public byte[,] fluid;

    void Awake() => main = this;
}

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;
    public Body body;
    public bool[] showInfection = new bool[0];
    public GameObject endScreen;
    public Transform deathStats;
    float _selfDestructAt = -1f;
    float _deadSince = -1f;
    bool _finished;

    void Awake() => main = this;

    void Update()
    {
        if (_selfDestructAt >= 0f && Time.time >= _selfDestructAt)
        {
            _selfDestructAt = -1f;
            SelfDestructSequence();
        }
        if (body.alive)
        {
            _deadSince = -1f;
            if (!_finished && endScreen.activeSelf) endScreen.SetActive(false);
        }
        else if (_deadSince < 0f) _deadSince = Time.time;
        else if (Time.time - _deadSince >= 3f && !endScreen.activeSelf)
            ShowEndScreen("<b>YOU DIED</b>", "", "Specimen lost");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSelfDestruct()
    {
        if (_selfDestructAt >= 0f || !body.alive) return;
        _selfDestructAt = Time.time + 3f;
        Debug.Log("The implant will detonate in 3 seconds.");
    }

    /// <summary>The implant goes off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelfDestructSequence()
    {
        body.brainHealth = 0f;
        var head = body.limbs[0];
        head.skinHealth = 0f;
        head.muscleHealth = 0f;
    }

    public void Finish()
    {
        _finished = true;
        ShowEndScreen("<b>RUN COMPLETE</b>", "", "Escaped the facility");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryCraft(Recipe recipe) => recipe.result.SpawnResult();

    void ShowEndScreen(string title, string blank, string outcome)
    {
        var world = WorldGeneration.world;
        var lines = new[]
        {
            title, blank, outcome, $"Layer {world.biomeDepth + 1}, {world.PlayerTotalDepthMeters():0} m deep",
            "Time " + TimeSpan.FromSeconds(Math.Floor(WorldGeneration.TotalRunTime())).ToString("c"), "",
        };
        for (var i = 0; i < deathStats.childCount; i++) deathStats.GetChild(i).GetComponent<TextMeshProUGUI>().text = lines[i];
        endScreen.SetActive(true);
        Debug.Log(string.Join(" / ", lines.Where(l => l.Length > 0)));
    }
}

/// <summary>The medical panel: a picture per limb with its injury fill, and what is written about the character.</summary>
public class WoundView : MonoBehaviour
{
    public static WoundView view;
    public Image[] limbImages;
    public int[] cInfo;
    public Sprite[] headCharSprites;
    public Sprite[] icons;
    public Image disfiguredImage;
    public Image eyeGoneImage;
    public Image bothEyesGoneImage;
    public Image cargoImage;
    public Gradient bleedGradient;

    void Awake() => view = this;

    internal static void Build(Body body, int[] cInfo)
    {
        var canvas = Ui("HUD", null, 0f, 0f, 1920f, 1080f);
        canvas.gameObject.AddComponent<Canvas>();
        canvas.localScale = new Vector3(0.01f, 0.01f, 1f);
        var panel = Ui("WoundView", canvas, 700f, -300f, 300f, 400f);
        panel.localScale = new Vector3(2f, 2f, 1f);
        var v = panel.gameObject.AddComponent<WoundView>();
        var container = Ui("Limbs", panel, 0f, 0f, 300f, 400f);

        v.limbImages = MainMenu.Parts.Select(p =>
        {
            var outline = Picture(p.id, container, p.x, p.y, p.w, p.h, Art.Blank("limb-" + p.id, (int)p.w, (int)p.h, new Color32(150, 150, 150, 255)));
            Picture("Fill", outline.rectTransform, 0f, 0f, p.w - 4f, p.h - 4f, Art.Blank("fill-" + p.id, (int)p.w - 4, (int)p.h - 4, new Color32(255, 255, 255, 255)));
            return outline;
        }).ToArray();
        v.cInfo = cInfo;
        v.headCharSprites = Enumerable.Range(0, 6).Select(i => Art.Blank("head-" + i, 40 - i % 2 * 4, 40 - i % 2 * 4, new Color32(150, 150, (byte)(150 + i * 15), 255))).ToArray();
        v.icons = Enumerable.Range(0, 3).Select(i => Art.Blank("icon-" + i, 16, 16, new Color32(220, (byte)(60 * i), 60, 255))).ToArray();
        v.disfiguredImage = Picture("Disfigured", container, 0f, 95f, 40f, 40f, Art.Blank("disfigured", 40, 40, new Color32(120, 60, 60, 255)));
        v.eyeGoneImage = Picture("EyeGone", container, 8f, 100f, 8f, 8f, Art.Blank("eyegone", 8, 8, new Color32(20, 20, 20, 255)));
        v.bothEyesGoneImage = Picture("BothEyesGone", container, 0f, 100f, 24f, 8f, Art.Blank("botheyesgone", 24, 8, new Color32(20, 20, 20, 255)));
        v.cargoImage = Picture("Cargo", container, 0f, 20f, 20f, 20f, Art.Blank("cargo", 20, 20, new Color32(90, 90, 160, 255)));
        v.bleedGradient = new Gradient
        {
            colorKeys = new[] { new GradientColorKey(new Color(0.55f, 0f, 0f), 0f), new GradientColorKey(new Color(0.9f, 0.85f, 0.8f), 1f) },
        };
    }

    /// <summary>Puts a wound mark on a limb's picture, named as the game names its marks; limb pins it to one limb.</summary>
    public OnLimbWound AddMark(int limbIndex, string mark, Limb limb)
    {
        var picture = limbImages[limbIndex].rectTransform;
        var wound = Picture(mark, picture, 0f, 0f, 8f, 8f, Resources.Load<Sprite>("Special/" + mark)).gameObject.AddComponent<OnLimbWound>();
        wound.limb = limb;
        return wound;
    }

    static RectTransform Ui(string name, Transform parent, float x, float y, float w, float h)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent);
        rt.localPosition = new Vector3(x, y, 0f);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    static Image Picture(string name, Transform parent, float x, float y, float w, float h, Sprite sprite)
    {
        var image = Ui(name, parent, x, y, w, h).gameObject.AddComponent<Image>();
        image.sprite = sprite;
        return image;
    }
}

/// <summary>The game's pictures: blank placeholders of the right size, not readable from memory, as on the GPU.</summary>
static class Art
{
    internal static Sprite Blank(string name, int w, int h, Color32 colour)
    {
        var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
        texture.SetPixels32(Enumerable.Repeat(colour, w * h).ToArray());
        texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f);
    }

    internal static void Register()
    {
        var marks = new[] { "splintIcon", "tourniquetIcon", "footglasshealthpanel", "injectionWound", "selfHarmWound", "suicideWound" };
        for (var i = 0; i < marks.Length; i++)
            Resources.Register("Special/" + marks[i], Blank(marks[i], 12, 12, new Color32((byte)(200 - i * 20), 40, (byte)(i * 40), 255)));
        for (var species = 0; species < 3; species++)
            Resources.Register("Special/species" + species, Blank("species" + species, 32, 48, new Color32(80, (byte)(120 + species * 50), 90, 255)));
    }
}

public static class SaveSystem
{
    public static bool loadedRun;

    static string SavePath => Path.Combine(Application.persistentDataPath, "save.txt");

    static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveGame()
    {
        var world = WorldGeneration.world;
        var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (world == null || body == null) return;
        var mode = world.biomeOverride == WorldGeneration.OverrideSceneType.Tutorial ? "tutorial"
            : world.isMercRun ? "merc" : world.unchippedMode ? "unchipped" : "normal";
        File.WriteAllLines(SavePath, new[]
        {
            "species=" + body.charType,
            "mode=" + mode,
            "character=" + string.Join(",", WoundView.view.cInfo),
            "layer=" + world.biomeDepth + "," + world.endlessLoops,
            "runTime=" + F(WorldGeneration.runTime),
            "body=" + string.Join(",", new[] { body.brainHealth, body.bloodVolume, body.hunger, body.thirst }.Select(v => F(v))),
            "limbs=" + string.Join(",", body.limbs.Select(l => F(l.skinHealth) + ":" + F(l.muscleHealth))),
        });
        Debug.Log("Game saved.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryLoadGame()
    {
        if (!File.Exists(SavePath))
        {
            Debug.Log("There is no saved game.");
            return false;
        }
        var save = File.ReadAllLines(SavePath).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
        float[] Numbers(string key, char separator) => save[key].Split(separator).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        var layer = Numbers("layer", ',');
        var body = MainMenu.StartRun(int.Parse(save["species"]), save["mode"], Numbers("character", ',').Select(v => (int)v).ToArray(),
            (int)layer[0], (int)layer[1], double.Parse(save["runTime"], CultureInfo.InvariantCulture));
        var vitals = Numbers("body", ',');
        body.brainHealth = vitals[0];
        body.bloodVolume = vitals[1];
        body.hunger = vitals[2];
        body.thirst = vitals[3];
        var limbs = save["limbs"].Split(',');
        for (var i = 0; i < limbs.Length && i < body.limbs.Length; i++)
        {
            var health = limbs[i].Split(':');
            body.limbs[i].skinHealth = float.Parse(health[0], CultureInfo.InvariantCulture);
            body.limbs[i].muscleHealth = float.Parse(health[1], CultureInfo.InvariantCulture);
        }
        loadedRun = true;
        Debug.Log("Game loaded.");
        return true;
    }
}
