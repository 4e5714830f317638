/*
 * Stand-in for the game's character: the body with its vitals and limbs, and the parts that hang
 * off it. Plain physiology: bleeding drains blood, too little blood or no breathing drains oxygen,
 * and the body's conditions take brain health at fixed rates each frame. The body dies when brain
 * health reaches 0. Health is only ever lowered inside the game's own methods (Body.Update,
 * Limb.ImpactDamage, Limb.Dismember, the explosion, the self-destruct, items and the console), so
 * the damage is always written by a method the game has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    public int STR = 1;
    public int RES = 1;
    public int INT = 1;
}

public struct ProstheticInfo
{
    public bool hasProsthetic;
    public float r, g, b;
}

public class Body : MonoBehaviour
{
    public float brainHealth = 100f;
    public Limb[] limbs = new Limb[0];
    public bool alive = true;
    public bool conscious = true;
    public bool sleeping;
    public float lastStandTime;
    public string mindWipe;
    public bool disfigured;
    public bool eyeGone;
    public bool bothEyesGone;
    public bool usedNeuralBooster;
    public bool onHardStimulants;
    public Skills skills = new Skills();
    public Talker talker;
    public Vomiter vomiter;
    public int charType;
    public bool triedRollingLastStand;
    public bool succesfullyRolledLastStand;
    public float totalBleedSpeed;
    public float bloodVolume = 100f;
    public bool breathing = true;
    public float hunger = 80f;
    public float thirst = 80f;
    public float septicShock;
    public float temperature = 37f;
    public float radiationSickness;
    public float fibrillationProgress;
    public bool fibrillationRising;
    public float bloodPressure = 120f;
    public float bloodOxygen = 98f;
    public bool hasPulmonaryEmbolism;
    public bool inCardiacArrest;
    public float strokeAmount;
    public bool brainDying;
    public bool inWater;
    public bool hasGills;
    public bool hasScubaGear;
    public float internalBleeding;
    public float hemothorax;
    public readonly List<string> worn = new List<string>();

    // Walking direction: the body wanders from wall to wall while it can.
    float _walk = 1f;

    public Limb Limb(string nameOrIndex) =>
        int.TryParse(nameOrIndex, out var i) && i >= 0 && i < limbs.Length ? limbs[i]
        : limbs.FirstOrDefault(l => string.Equals(l.name, nameOrIndex, StringComparison.OrdinalIgnoreCase))
          ?? throw new ArgumentException("No limb " + nameOrIndex + ". Limbs: " + string.Join(", ", limbs.Select(l => l.name)));

    void Update()
    {
        if (alive && brainHealth <= 0f)
        {
            alive = false;
            Debug.Log("You died.");
        }
        if (!alive) return;
        var dt = Time.deltaTime;

        totalBleedSpeed = limbs.Sum(l => l.totalBleedAmount);
        bloodVolume = Mathf.Max(0f, bloodVolume - totalBleedSpeed * dt);
        hunger = Mathf.Max(0f, hunger - 0.02f * dt);
        thirst = Mathf.Max(0f, thirst - 0.03f * dt);
        if (!breathing) bloodOxygen = Mathf.Max(0f, bloodOxygen - 2f * dt);
        else if (bloodVolume < 50f) bloodOxygen = Mathf.Max(0f, bloodOxygen - (50f - bloodVolume) * 0.05f * dt);
        brainDying = bloodOxygen < 20f;

        // The brain suffers from what the body is going through.
        var rate = 0f;
        if (bloodOxygen < 80f && !brainDying) rate += (80f - bloodOxygen) / 600f;
        if (brainDying) rate += 1.5f;
        if (temperature > 42f) rate += 0.5f;
        if (thirst > 175f) rate += 0.05f;
        if (strokeAmount > 0f) rate += 0.025f;
        if (radiationSickness > 0f) rate += radiationSickness * 0.0003f;
        if (rate > 0f) brainHealth = Mathf.Max(0f, brainHealth - rate * dt);

        if (lastStandTime > 0f) lastStandTime = Mathf.Max(0f, lastStandTime - dt);

        var world = WorldGeneration.world;
        if (conscious && !sleeping && world != null && world.worldExists)
        {
            var p = transform.position;
            if (Math.Abs(p.x + _walk) > world.halfWidth - 4f) _walk = -_walk;
            transform.position = new Vector3(p.x + _walk * dt, p.y, 0f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Item item)
    {
        item.Use(this);
        Debug.Log("Used " + item.Stats.fullName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WearWearable(Item item)
    {
        worn.Add(item.id);
        Debug.Log("Wearing " + item.Stats.fullName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Eat(float hungerAmount, float thirstAmount, int foodType)
    {
        hunger = Mathf.Min(100f, hunger + hungerAmount);
        thirst = Mathf.Min(200f, thirst + thirstAmount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drink(float amt) => thirst = Mathf.Min(200f, thirst + amt);

    /// <summary>A body on its last legs rolls once for a last stand; resilience makes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryLastStand()
    {
        if (triedRollingLastStand) return;
        triedRollingLastStand = true;
        succesfullyRolledLastStand = skills.RES >= 3;
        if (succesfullyRolledLastStand) lastStandTime = 30f;
    }
}

public class Limb : MonoBehaviour
{
    public Body body;
    public string fullName;
    public float skinHealth = 100f;
    public float muscleHealth = 100f;
    public float totalBleedAmount;
    public float pain;
    public float infectionAmount;
    public bool broken;
    public bool dislocated;
    public bool splinted;
    public bool infected;
    public bool dismembered;
    public bool blockedBleeding;
    public ProstheticInfo prostheticInfo;
    public int shrapnel;
    public float bandageSlowAmount;
    public float disinfectionTime;
    public float boneHealTimer;
    public float dislocationTimer;
    public bool isVital;
    public bool isHead;

    public float GetInfectionSpeed() => infected ? 0.5f + infectionAmount * 0.01f : 0f;

    /// <summary>A blow or a fall: skin and muscle, bleeding past 15, a broken bone past 30, and the brain for the head.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ImpactDamage(float amount)
    {
        skinHealth = Mathf.Max(0f, skinHealth - amount * 0.6f);
        muscleHealth = Mathf.Max(0f, muscleHealth - amount * 0.4f);
        pain = Mathf.Min(100f, pain + amount);
        if (amount > 15f) totalBleedAmount += amount * 0.002f;
        if (amount > 30f) broken = true;
        if (isHead) body.brainHealth = Mathf.Max(0f, body.brainHealth - amount * 0.5f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dismember()
    {
        dismembered = true;
        skinHealth = 0f;
        muscleHealth = 0f;
        totalBleedAmount += 0.3f;
        if (isVital) body.brainHealth = 0f;
    }
}

public class ChilledLimb : MonoBehaviour
{
    public float timeLeft;
    public float maxTime;
}

public class Painkillers : MonoBehaviour
{
    public float opiateReception;
}

public class Talker : MonoBehaviour
{
    private string currentString = "";

    /// <summary>Says the first of the lines; what is being said stays in currentString.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Talk(List<string> lines, Limb limb, bool important, bool force)
    {
        currentString = lines.Count > 0 ? lines[0] : "";
        if (currentString.Length > 0) Debug.Log("\"" + currentString + "\"");
    }
}

public class Vomiter : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Vomit()
    {
        var body = GetComponent<Body>();
        body.hunger = Mathf.Max(0f, body.hunger - 15f);
        body.thirst = Mathf.Max(0f, body.thirst - 10f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VomitBlood()
    {
        var body = GetComponent<Body>();
        body.hunger = Mathf.Max(0f, body.hunger - 15f);
        body.bloodVolume -= 3f;
    }
}

/// <summary>A wound mark over a limb's picture; cond says when it is shown.</summary>
public class OnLimbWound : MonoBehaviour
{
    public Limb limb;
    public Func<Limb, bool> cond;
}
