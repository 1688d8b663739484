/*
 * Gives carts and vehicles a physics ram against enemies and blocks the game's own collision
 * damage from them. AddTo attaches a RamDetector. On the host, each physics step, it measures the
 * object's bounds, sphere-queries for enemies and hands each hit that heads toward an enemy to
 * Shove. Shove applies a cooldown, an optional stun, a velocity launch and then Damage.
 * Separately, ImpactContextPatch raises a thread-local flag for the span of an impact detector's
 * OnCollisionStay when that detector sits under an active RamDetector, and NoRamDamage vetoes
 * EnemyHealth.Hurt while the flag is up. The two static cooldown tables are shared by every
 * detector.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Landafen.CartsCrushEnemies;

/// <summary>
/// One per cart and per vehicle. While the object is moving fast enough it shoves
/// every enemy in its way, knocks it down when the hit is hard enough and the enemy
/// has a stunned state, and optionally takes some of its health. Runs only on the
/// host or in singleplayer.
/// </summary>
public class RamDetector : MonoBehaviour
{
    // Reflection onto enemy internals the game does not expose.
    private static readonly AccessTools.FieldRef<Enemy, EnemyHealth> HealthOf = AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");
    private static readonly AccessTools.FieldRef<Enemy, EnemyRigidbody> BodyOf = AccessTools.FieldRefAccess<Enemy, EnemyRigidbody>("Rigidbody");
    private static readonly AccessTools.FieldRef<Enemy, EnemyStateStunned> StunState = AccessTools.FieldRefAccess<Enemy, EnemyStateStunned>("StateStunned");
    private static readonly AccessTools.FieldRef<Enemy, bool> HasStun = AccessTools.FieldRefAccess<Enemy, bool>("HasStateStunned");
    private static readonly AccessTools.FieldRef<EnemyHealth, bool> IsDead = AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
    /// <summary>
    /// RbOf reaches the Unity Rigidbody inside the enemy's EnemyRigidbody wrapper; that is the body
    /// Shove pushes.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnemyRigidbody, Rigidbody> RbOf = AccessTools.FieldRefAccess<EnemyRigidbody, Rigidbody>("rb");

    /// <summary>
    /// Fixed buffer for the sphere query: with more than 64 colliders in reach, the extra ones are
    /// not seen that step.
    /// </summary>
    private readonly Collider[] overlap = new Collider[64];
    /// <summary>
    /// An enemy usually has several colliders; this set makes each enemy count once per
    /// FixedUpdate.
    /// </summary>
    private readonly HashSet<Enemy> hitThisStep = new();
    private bool isVehicle;
    private Rigidbody body;
    private Collider[] ownColliders;

    // Hit cooldowns keyed by enemy instance id, with a cap so the dictionaries
    // can't grow without bound over a long run.
    private static readonly Dictionary<int, float> LastRam = new();
    private static readonly Dictionary<int, float> LastDamage = new();

    /// <summary>
    /// Put the detector on the object, once.
    /// </summary>
    public static void AddTo(GameObject go, bool isVehicle)
    {
        // Repeated calls on the same object keep the first detector and its isVehicle setting.
        if (go.GetComponent<RamDetector>() != null)
        {
            return;
        }
        var detector = go.AddComponent<RamDetector>();
        detector.isVehicle = isVehicle;
    }

    private void Start()
    {
        var grab = GetComponent<PhysGrabObject>();
        // Prefer the grab object's own body, otherwise the first Rigidbody on the object or its
        // children; if neither exists, body stays null and FixedUpdate does nothing.
        body = grab != null && grab.rb != null ? grab.rb : GetComponentInChildren<Rigidbody>();
        // Inactive colliders are collected too; WorldBounds filters by enabled and trigger at use
        // time, so colliders switched on later still count.
        ownColliders = GetComponentsInChildren<Collider>(true);
    }

    /// <summary>
    /// Read from the config on every call, so toggling the settings takes effect at once, for the
    /// ram and for the impact-damage veto alike.
    /// </summary>
    internal bool Active => Plugin.Enabled.Value && (isVehicle ? Plugin.AffectVehicles.Value : Plugin.AffectCarts.Value);

    private void FixedUpdate()
    {
        // Only the host or singleplayer moves and hurts enemies; detectors on other clients stay
        // idle.
        if (!Active || body == null || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }
        var velocity = body.linearVelocity;
        if (velocity.magnitude < Plugin.PushMinSpeed.Value)
        {
            return;
        }

        // Size the reach around every collider the object owns (children included).
        var bounds = WorldBounds();
        // Reach is 80% of the bounds' half-diagonal plus the configured extra; e.g. extents (1,
        // 0.5, 2) give a half-diagonal of about 2.29, so 1.83 m plus RamReach.
        float radius = bounds.extents.magnitude * 0.8f + Plugin.RamReach.Value;
        // All layers, triggers included, so an enemy whose only nearby collider is a trigger is
        // still found.
        int count = Physics.OverlapSphereNonAlloc(bounds.center, radius, overlap, ~0, QueryTriggerInteraction.Collide);
        hitThisStep.Clear();
        for (var i = 0; i < count; i++)
        {
            var enemy = EnemyFrom(overlap[i]);
            if (enemy == null || !hitThisStep.Add(enemy))
            {
                continue;
            }
            var toEnemy = EnemyCenter(enemy) - bounds.center;
            // Only the part of the motion that heads towards the enemy counts.
            float speed = Vector3.Dot(velocity, toEnemy.normalized);
            // Example: moving at 6 m/s with the enemy 60° off the heading gives 3 m/s here, which
            // must still clear PushMinSpeed; enemies beside or behind the object come out at zero
            // or below and are skipped.
            if (speed >= Plugin.PushMinSpeed.Value)
            {
                Shove(enemy, speed, toEnemy);
            }
        }
    }

    /// <summary>
    /// Every collider the object owns, children included: a body is often a parent
    /// with the real collider on a child.
    /// </summary>
    private Bounds WorldBounds()
    {
        // Seeding with a half-metre box at the centre of mass keeps the bounds valid even when no
        // collider qualifies.
        var bounds = new Bounds(body.worldCenterOfMass, Vector3.one * 0.5f);
        foreach (var collider in ownColliders)
        {
            if (collider != null && collider.enabled && !collider.isTrigger)
            {
                bounds.Encapsulate(collider.bounds);
            }
        }
        return bounds;
    }

    private static Enemy EnemyFrom(Collider c)
    {
        if (c == null)
        {
            return null;
        }
        // Colliders under an enemy's rigidbody wrapper point at their enemy directly; otherwise
        // fall back to the nearest Enemy up the hierarchy, or null for anything else, the object's
        // own colliders included.
        var body = c.GetComponentInParent<EnemyRigidbody>();
        if (body != null && body.enemy != null)
        {
            return body.enemy;
        }
        return c.GetComponentInParent<Enemy>();
    }

    private static Vector3 EnemyCenter(Enemy enemy) =>
        enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;

    /// <summary>
    /// Launch the enemy and — when the hit is hard enough, and the enemy has a
    /// stunned state — knock it down, then optionally deal some damage.
    /// </summary>
    private void Shove(Enemy enemy, float speed, Vector3 toEnemy)
    {
        var health = HealthOf(enemy);
        // Dead enemies are neither pushed nor put on cooldown.
        if (health != null && IsDead(health))
        {
            return;
        }
        int id = enemy.GetInstanceID();
        // Per-enemy cooldown: within RamCooldown seconds of the last shove the enemy is left
        // alone, so staying in contact doesn't shove it every physics step.
        if (LastRam.TryGetValue(id, out float lastHit) && Time.time - lastHit < Plugin.RamCooldown.Value)
        {
            return;
        }
        LastRam[id] = Time.time;
        // Past 512 entries the whole table is dropped, which also resets every enemy's cooldown at
        // once.
        if (LastRam.Count > 512)
        {
            LastRam.Clear();
        }

        var flatDir = toEnemy;
        flatDir.y = 0f;
        // Horizontal push direction; when the enemy is almost straight above or below, the
        // object's forward is used instead of a zero vector.
        flatDir = flatDir.sqrMagnitude > 0.0001f ? flatDir.normalized : transform.forward;

        bool knockedDown = false;
        float seconds = Plugin.KnockdownSeconds.Value;
        // Knockdown needs a positive duration, enough approach speed, and an enemy that reports a
        // stunned state with the state object present.
        if (seconds > 0f && speed >= Plugin.KnockdownSpeed.Value && HasStun(enemy))
        {
            var state = StunState(enemy);
            if (state != null)
            {
                state.Set(seconds);
                knockedDown = true;
            }
        }

        // The full lift goes with a knockdown; a hit that did not reach it is a
        // flatter launch, more of a push along the ground.
        float launch = Mathf.Min(speed * Plugin.LaunchPerSpeed.Value, Plugin.MaxLaunchSpeed.Value);
        // Example: speed 8 with LaunchPerSpeed 1.5 gives a 12 m/s launch, unless MaxLaunchSpeed is
        // lower.
        var enemyBody = BodyOf(enemy);
        var rb = enemyBody != null ? RbOf(enemyBody) : null;
        // Kinematic bodies don't respond to forces, so such an enemy is only stunned or damaged.
        if (rb != null && !rb.isKinematic)
        {
            float lift = knockedDown ? Plugin.KnockbackLift.Value : Plugin.KnockbackLift.Value * 0.3f;
            // Lift only tilts the direction, which is normalised before scaling, so the launch
            // speed stays the same; VelocityChange ignores the enemy's mass.
            rb.AddForce((flatDir + Vector3.up * lift).normalized * launch, ForceMode.VelocityChange);
        }

        // Damage is tried on every accepted shove, knocked down or not, under its own cooldown.
        int damage = Damage(enemy, health, id, speed, flatDir);

        if (Plugin.LogHits.Value)
        {
            Plugin.Log.LogInfo($"{name} shoved {enemy.name} at {speed:0.0} m/s: launched {launch:0.0} m/s"
                + (knockedDown ? ", knocked down" : "") + (damage > 0 ? $", {damage} damage" : "") + ".");
        }
    }

    /// <summary>
    /// Take a percent of the target's current health off per ram, on its own
    /// per-target cooldown. Returns the points taken, 0 when nothing was landed.
    /// </summary>
    private static int Damage(Enemy enemy, EnemyHealth health, int id, float speed, Vector3 dir)
    {
        int percent = Plugin.DamagePercent.Value;
        // No damage when there is no health component, the percent is zero or negative, or the
        // approach was slower than DamageMinSpeed.
        if (health == null || percent <= 0 || speed < Plugin.DamageMinSpeed.Value)
        {
            return 0;
        }
        // Kept apart from the ram cooldown, so damage can land less often than shoves.
        if (LastDamage.TryGetValue(id, out float lastHit) && Time.time - lastHit < Plugin.DamageCooldown.Value)
        {
            return 0;
        }
        LastDamage[id] = Time.time;
        if (LastDamage.Count > 512)
        {
            LastDamage.Clear();
        }
        // Percent of current health, rounded, but never less than one point.
        int amount = Mathf.Max(1, Mathf.RoundToInt(health.health * percent / 100f));
        // Example: 80 health at 15% gives 12; 3 health at 10% gives 0.3, which rounds to 0 and is
        // raised to 1. This runs from FixedUpdate, outside OnCollisionStay, so the veto flag is
        // clear and NoRamDamage lets the call through.
        health.Hurt(amount, dir);
        return amount;
    }
}

/// <summary>
/// Marks the impact detector's OnCollisionStay while it belongs to an active
/// <see cref="Landafen.CartsCrushEnemies.RamDetector" />, so that
/// <see cref="Landafen.CartsCrushEnemies.NoRamDamage" /> can refuse the game's own
/// impact damage to enemies in that window: the shove handles the hit instead.
/// </summary>
[HarmonyPatch(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.OnCollisionStay))]
internal static class ImpactContextPatch
{
    /// <summary>
    /// Per thread; set in Prefix before the game's OnCollisionStay body runs and read by
    /// NoRamDamage inside it.
    /// </summary>
    [System.ThreadStatic]
    internal static bool FromRammer;

    // Cached per detector, so GetComponentInParent doesn't run on every collision-stay.
    private static readonly Dictionary<int, RamDetector> Owners = new();

    private static void Prefix(PhysGrabObjectImpactDetector __instance)
    {
        int key = __instance.GetInstanceID();
        if (!Owners.TryGetValue(key, out var owner))
        {
            // A null result is cached too, so objects without a detector aren't searched again;
            // past 4096 entries the cache starts over.
            owner = __instance.GetComponentInParent<RamDetector>();
            if (Owners.Count > 4096)
            {
                Owners.Clear();
            }
            Owners[key] = owner;
        }
        // Recomputed on every call, so a detector switched off in the config stops the veto at
        // once.
        FromRammer = owner != null && owner.Active;
    }

    private static System.Exception Finalizer(System.Exception __exception)
    {
        // Finalizers run whether or not OnCollisionStay threw, so the flag never outlives the
        // call; returning the exception passes it on unchanged.
        FromRammer = false;
        return __exception;
    }
}

/// <summary>
/// Returning false skips the game's Hurt while the flag is up, which is only inside an active
/// rammer's collision-stay; damage from RamDetector.Damage is dealt outside that window and goes
/// through.
/// </summary>
[HarmonyPatch(typeof(EnemyHealth), "Hurt")]
internal static class NoRamDamage
{
    private static bool Prefix() => !ImpactContextPatch.FromRammer;
}
