/*
 * Stand-in for the game's items, crafting, achievements and moodles. Using an item acts on the
 * body in Item.Use; a recipe's result is made in RecipeResult.SpawnResult, as items through
 * Utils.Create or as liquid poured into the water bottle the player carries. The moodle manager
 * rebuilds the moodle list from the body once a second, one AddMoodle call per moodle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemInfo
{
    public ItemInfo(string fullName) => this.fullName = fullName;

    public string fullName;
}

public class Item : MonoBehaviour
{
    static readonly Dictionary<string, ItemInfo> Catalog = new Dictionary<string, ItemInfo>
    {
        ["syringe"] = new ItemInfo("<b>Syringe</b>"),
        ["bandage"] = new ItemInfo("Bandage"),
        ["painkillers"] = new ItemInfo("Painkillers"),
        ["splint"] = new ItemInfo("Splint"),
        ["helmet"] = new ItemInfo("Mining helmet"),
        ["backpack"] = new ItemInfo("Backpack"),
        ["knife"] = new ItemInfo("Knife"),
        ["rope"] = new ItemInfo("Rope"),
        ["water"] = new ItemInfo("Water"),
        ["water_bottle"] = new ItemInfo("Water bottle"),
    };

    public string id;

    public ItemInfo Stats => GetItem(id);

    public static ItemInfo GetItem(string id) => id != null && Catalog.TryGetValue(id, out var info) ? info : null;

    public static Item Make(string id)
    {
        if (GetItem(id) == null) throw new ArgumentException($"No item {id}. Items: {string.Join(", ", Catalog.Keys)}");
        var item = new GameObject(id).AddComponent<Item>();
        item.id = id;
        return item;
    }

    /// <summary>What the item does to the body that uses it.</summary>
    public void Use(Body body)
    {
        switch (id)
        {
            case "syringe":
                // A jab in the left arm, which leaves its mark on the wound panel while the skin is hurt.
                var arm = body.limbs[2];
                arm.skinHealth = Mathf.Max(0f, arm.skinHealth - 2f);
                WoundView.view.AddMark(2, "injectionWound", arm).cond = l => l.skinHealth < 100f;
                break;
            case "bandage":
                var bleeding = body.limbs.OrderByDescending(l => l.totalBleedAmount).First();
                bleeding.totalBleedAmount = 0f;
                bleeding.bandageSlowAmount = 0.5f;
                break;
            case "painkillers":
                body.GetComponent<Painkillers>().opiateReception += 40f;
                foreach (var limb in body.limbs) limb.pain = 0f;
                break;
            case "splint":
                var broken = body.limbs.FirstOrDefault(l => l.broken && !l.splinted);
                if (broken != null) broken.splinted = true;
                break;
        }
    }
}

public class WaterContainerItem : Item
{
    public float capacity = 100f;
    public float contents;

    /// <summary>The bottle a body carries, or null.</summary>
    public static WaterContainerItem CarriedBy(Body body) =>
        body.transform.Cast<Transform>().Select(t => t.GetComponent<WaterContainerItem>()).FirstOrDefault(c => c != null);

    /// <summary>Pours in what fits and returns how much that was.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float AddLiquid(string liquid, float amount)
    {
        var added = Mathf.Min(amount, capacity - contents);
        contents += added;
        return added;
    }
}

public class RecipeResult
{
    public string id;
    public int amount = 1;
    public bool liquid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnResult()
    {
        var body = PlayerCamera.main.body;
        if (liquid)
        {
            var bottle = WaterContainerItem.CarriedBy(body);
            var added = bottle != null ? bottle.AddLiquid(id, amount) : 0f;
            Debug.Log(added > 0f ? $"Poured {added:0} {id} into the bottle." : "There is nowhere to put it.");
            return;
        }
        for (var i = 0; i < amount; i++) Utils.Create(id, body.transform.position, 0f);
        Debug.Log($"Made {amount} × {Item.GetItem(id).fullName}.");
    }
}

public class Recipe
{
    public string name;
    public RecipeResult result;
}

public static class Recipes
{
    public static List<Recipe> recipes = new List<Recipe>
    {
        new Recipe { name = "knife", result = new RecipeResult { id = "knife" } },
        new Recipe { name = "rope", result = new RecipeResult { id = "rope", amount = 2 } },
        new Recipe { name = "water", result = new RecipeResult { id = "water", amount = 60, liquid = true } },
    };
}

public static class Utils
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject Create(string id, Vector2 position, float rotation)
    {
        var item = Item.Make(id);
        item.transform.position = position;
        return item.gameObject;
    }
}

public static class SteamManager
{
    static readonly HashSet<string> Unlocked = new HashSet<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryUnlockAchievement(string type)
    {
        if (!Unlocked.Add(type)) return false;
        Debug.Log("Achievement unlocked: " + type);
        return true;
    }
}

public class MoodleManager : MonoBehaviour
{
    public readonly List<string> moodles = new List<string>();
    float _next;

    // The list is left as it was while there is no living body to read.
    void Update()
    {
        if (Time.time < _next || PlayerCamera.main == null || !PlayerCamera.main.body.alive) return;
        _next = Time.time + 1f;
        UpdateMoodles();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMoodles()
    {
        moodles.Clear();
        var b = PlayerCamera.main.body;
        if (b.hunger < 30f) AddMoodle(b.hunger < 10f ? 3 : 1, "hunger", b.hunger < 10f ? "Starving" : "Hungry", "Eat something.", b.hunger < 10f);
        if (b.thirst < 30f) AddMoodle(b.thirst < 10f ? 3 : 1, "thirst", b.thirst < 10f ? "Dehydrated" : "Thirsty", "Drink something.", b.thirst < 10f);
        if (b.totalBleedSpeed > 0.02f) AddMoodle(2, "blood", "<b>Bleeding</b>", "You are losing blood.", b.totalBleedSpeed > 0.134f);
        if (b.limbs.Any(l => l.pain > 30f)) AddMoodle(1, "pain", "In pain", "Something hurts.", false);
        if (b.GetComponent<Painkillers>().opiateReception > 20f) AddMoodle(1, "opiates", "High", "Feeling no pain.", false);
        if (b.temperature < 33f) AddMoodle(2, "cold", "Freezing", "Get warm.", b.temperature < 29f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddMoodle(int intensity, string icon, string name, string desc, bool critical) => moodles.Add(name);
}
