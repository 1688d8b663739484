/*
 * Carts Crush Enemies: bumper tweaks when carts and vehicles start, the ram (push, knockdown,
 * launch, damage) on the host, the veto of the game's impact damage from an active rammer, and
 * Log Hits.
 */
using System;
using System.Reflection;
using Landafen.CartsCrushEnemies;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Landafen.Tests;

/// <summary>
/// Shares the "Plugin" collection so these tests don't run alongside others that change the same
/// static settings.
/// </summary>
[Collection("Plugin")]
public class CartsCrushEnemiesTests
{
    /// <summary>
    /// Every ram starts at this spot far from the origin, and the enemy stands 1.5 m ahead along
    /// +z, the direction Ram drives the cart.
    /// </summary>
    static readonly Vector3 Spot = new(500f, 0f, 500f);
    static readonly Vector3 Ahead = Spot + new Vector3(0f, 0f, 1.5f);

    /// <summary>
    /// Only reaches non-public instance fields.
    /// </summary>
    static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    /// <summary>
    /// An enemy at Ahead whose private Health, Rigidbody and StateStunned fields are wired to its
    /// own components, so a ram can push, stun and hurt it.
    /// </summary>
    sealed class Target
    {
        public readonly GameObject Go = new("Enemy");
        public readonly EnemyHealth Health;
        public readonly Rigidbody Rb;
        public readonly EnemyStateStunned Stun;

        public Target(int health = 100)
        {
            Go.transform.position = Ahead;
            Go.AddComponent<BoxCollider>();
            var enemy = Go.AddComponent<Enemy>();
            Health = Go.AddComponent<EnemyHealth>();
            Health.health = health;
            Rb = Go.AddComponent<Rigidbody>();
            var body = Go.AddComponent<EnemyRigidbody>();
            body.enemy = enemy;
            Set(body, "rb", Rb);
            Stun = Go.AddComponent<EnemyStateStunned>();
            Set(enemy, "Health", Health);
            Set(enemy, "Rigidbody", body);
            Set(enemy, "StateStunned", Stun);
            // Knockdown needs this flag; RamCopesWithOddEnemiesAndSettings clears it to test an
            // enemy that can't be stunned.
            Set(enemy, "HasStateStunned", true);
        }
    }

    // A started cart (or vehicle) with its rigidbody, box collider and ram detector in place.
    static Rigidbody Rammer<T>(string name = "Cart") where T : MonoBehaviour
    {
        var go = new GameObject(name);
        go.transform.position = Spot;
        var rb = go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        go.AddComponent<PhysGrabObject>().rb = rb;
        go.AddComponent<T>();
        // Three frames let the start hooks run, so the ram detector is attached before Ram is
        // called.
        StandIn.Engine.RunFrames(3);
        return rb;
    }

    static void Ram(Rigidbody rammer, float speed)
    {
        // The speed is held for two frames and then zeroed, so only those frames can count as a
        // ram.
        rammer.linearVelocity = new Vector3(0f, 0f, speed);
        StandIn.Engine.RunFrames(2);
        rammer.linearVelocity = Vector3.zero;
    }

    static void Clean(params Object[] objects)
    {
        // A component stands for its whole GameObject.
        foreach (var o in objects) Object.Destroy(o is Component c ? c.gameObject : o);
        StandIn.Engine.RunFrames(1);
    }

    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, actual.ToString());

    [Fact]
    public void SmallCartBumperStopsHurtingAndVehicleBumpersPushHarderOnce()
    {
        var bumper = new GameObject("Bumper");
        var hurt = bumper.AddComponent<HurtCollider>();
        hurt.enemyDamage = 20;
        var cart = new GameObject("Small Cart").AddComponent<PhysGrabCart>();
        cart.isSmallCart = true;
        cart.smallCartHurtCollider = bumper;

        var small = new GameObject("Small").AddComponent<HurtCollider>();
        small.enemyHitForce = 10f; small.enemyHitTorque = 4f;
        var big = new GameObject("Big").AddComponent<HurtCollider>();
        big.enemyHitForce = 10f; big.enemyHitTorque = 4f;
        var first = new GameObject("Vehicle").AddComponent<ItemVehicle>();
        first.hurtColliderSmall = small; first.hurtColliderBig = big;
        var second = new GameObject("Vehicle 2").AddComponent<ItemVehicle>();
        second.hurtColliderBig = big;
        StandIn.Engine.RunFrames(1);

        // The small cart's bumper deals no enemy damage at all.
        Assert.Equal(0, hurt.enemyDamage);
        Assert.NotNull(cart.GetComponent<RamDetector>());
        // The vehicle bumpers push three times harder: force 10 becomes 30 and torque 4 becomes
        // 12.
        Assert.Equal(30f, small.enemyHitForce);
        Assert.Equal(12f, small.enemyHitTorque);
        // The second vehicle shares the big collider, yet its force stays 30 instead of 90, so a
        // collider is only adjusted once.
        Assert.Equal(30f, big.enemyHitForce);
        Assert.Equal(12f, big.enemyHitTorque);
        Assert.NotNull(second.GetComponent<RamDetector>());
        Clean(bumper, cart, small, big, first, second);
    }

    [Fact]
    public void BumpersFollowTheSettings()
    {
        Plugin.AffectCarts.Value = false;
        Plugin.AffectVehicles.Value = false;
        var hurt = new GameObject("Bumper").AddComponent<HurtCollider>();
        hurt.enemyDamage = 20; hurt.enemyHitForce = 10f;
        var cart = new GameObject("Small Cart").AddComponent<PhysGrabCart>();
        cart.isSmallCart = true;
        cart.smallCartHurtCollider = hurt.gameObject;
        var vehicle = new GameObject("Vehicle").AddComponent<ItemVehicle>();
        vehicle.hurtColliderSmall = hurt;
        StandIn.Engine.RunFrames(1);
        Plugin.AffectCarts.Value = true;
        Plugin.AffectVehicles.Value = true;

        Assert.Equal(20, hurt.enemyDamage);
        Assert.Equal(10f, hurt.enemyHitForce);
        // With AffectCarts off, the cart still gets a detector but its bumper keeps its values.
        // The vehicle gets no detector at all.
        Assert.NotNull(cart.GetComponent<RamDetector>());
        Assert.Null(vehicle.GetComponent<RamDetector>());

        // Met while disabled, the collider is not recorded, so a later start still adjusts it.
        Plugin.Enabled.Value = false;
        var off = new GameObject("Small Cart").AddComponent<PhysGrabCart>();
        off.isSmallCart = true;
        off.smallCartHurtCollider = hurt.gameObject;
        StandIn.Engine.RunFrames(1);
        Plugin.Enabled.Value = true;
        Assert.Equal(20, hurt.enemyDamage);
        // The copy keeps the same bumper reference and starts while the plugin is enabled, so the
        // bumper is adjusted now.
        var on = Object.Instantiate(off);
        StandIn.Engine.RunFrames(1);
        Assert.Equal(0, hurt.enemyDamage);
        Clean(hurt, cart, vehicle, off, on);
    }

    [Fact]
    public void RammingLaunchesKnocksDownAndHurtsTheEnemy()
    {
        var cart = Object.Instantiate(Resources.Load<GameObject>(StandIn.Game.MediumCartPath), Spot, Quaternion.identity).GetComponent<PhysGrabObject>().rb;
        StandIn.Engine.RunFrames(3);
        var enemy = new Target();
        Ram(cart, 5f);

        // A 5 m/s ram launches at 15 m/s along (0, 0.35, 1), knocks down for 2.5 s, and takes 10
        // of the 100 health.
        Near(new Vector3(0f, 0.35f, 1f).normalized * 15f, enemy.Rb.linearVelocity);
        Assert.Equal(2.5f, enemy.Stun.stunTimer);
        Assert.Equal(90, enemy.Health.health);
        Clean(cart, enemy.Go);
    }

    [Fact]
    public void SpeedThresholdsAndCooldownsDecideWhatARamDoes()
    {
        var cart = Rammer<PhysGrabCart>();
        var enemy = new Target();
        Ram(cart, 1f);
        // At 1 m/s the enemy is only shoved: 3 m/s along the flatter (0, 0.105, 1), with no stun
        // and no damage.
        Near(new Vector3(0f, 0.105f, 1f).normalized * 3f, enemy.Rb.linearVelocity);
        Assert.Equal(0f, enemy.Stun.stunTimer);
        Assert.Equal(100, enemy.Health.health);

        enemy.Rb.linearVelocity = Vector3.zero;
        Ram(cart, 12f);
        // A second ram straight away does nothing, because it is still inside the cooldown.
        Assert.Equal(Vector3.zero, enemy.Rb.linearVelocity);

        StandIn.Engine.RunSeconds(0.5f);
        Ram(cart, 12f);
        // After 0.5 s a 12 m/s ram launches at 30 m/s rather than 3 × 12 = 36 m/s.
        Near(new Vector3(0f, 0.35f, 1f).normalized * 30f, enemy.Rb.linearVelocity);
        Assert.Equal(90, enemy.Health.health);

        enemy.Stun.stunTimer = 0f;
        StandIn.Engine.RunSeconds(0.5f);
        Ram(cart, 5f);
        // 0.5 s later the enemy can be knocked down again, but it takes no further damage in that
        // time.
        Assert.Equal(2.5f, enemy.Stun.stunTimer);
        Assert.Equal(90, enemy.Health.health);
        Clean(cart, enemy.Go);
    }

    [Fact]
    public void NothingHappensSlowAwayDeadOnAClientOrTurnedOff()
    {
        var cart = Rammer<PhysGrabCart>();
        var vehicle = Rammer<ItemVehicle>("Vehicle");
        var enemy = new Target();
        void Nothing(Rigidbody rammer, float speed)
        {
            Ram(rammer, speed);
            Assert.Equal(Vector3.zero, enemy.Rb.linearVelocity);
            Assert.Equal(100, enemy.Health.health);
        }

        // Each case is checked in turn: too slow, moving away, as a client, carts off, vehicles
        // off, plugin off, and a dead enemy.
        Nothing(cart, 0.2f);
        Nothing(cart, -5f);
        // Joining as actor 2 with actor 1 as host makes this process a client.
        StandIn.Network.JoinRoom(2, "Guest", 1, (1, "Host"));
        Nothing(cart, 5f);
        StandIn.Network.GoOffline();
        Plugin.AffectCarts.Value = false;
        Nothing(cart, 5f);
        Plugin.AffectCarts.Value = true;
        Plugin.AffectVehicles.Value = false;
        Nothing(vehicle, 5f);
        Plugin.AffectVehicles.Value = true;
        Plugin.Enabled.Value = false;
        Nothing(vehicle, 5f);
        Plugin.Enabled.Value = true;
        Set(enemy.Health, "dead", true);
        Nothing(cart, 5f);
        Clean(cart, vehicle, enemy.Go);
    }

    [Fact]
    public void RamCopesWithOddEnemiesAndSettings()
    {
        var cart = Rammer<PhysGrabCart>();
        Target Rammed(Action<Target> setup)
        {
            // Ten percent of 3 health rounds up to 1 damage, so a rammed enemy drops from 3 to 2.
            var enemy = new Target(3);
            setup(enemy);
            Ram(cart, 5f);
            Clean(enemy.Go);
            return enemy;
        }

        var kinematic = Rammed(e => e.Rb.isKinematic = true);
        Assert.Equal(Vector3.zero, kinematic.Rb.linearVelocity);
        // A kinematic body isn't moved, but it is still knocked down and hurt.
        Assert.Equal(2.5f, kinematic.Stun.stunTimer);
        Assert.Equal(2, kinematic.Health.health);

        var noStun = Rammed(e => Set(e.Go.GetComponent<Enemy>(), "HasStateStunned", false));
        Assert.Equal(0f, noStun.Stun.stunTimer);
        // Without a knockdown, the launch keeps the flatter 0.105 lift at the full 15 m/s.
        Near(new Vector3(0f, 0.105f, 1f).normalized * 15f, noStun.Rb.linearVelocity);

        Plugin.KnockdownSeconds.Value = 0f;
        Plugin.DamagePercent.Value = 0;
        var mild = Rammed(e => { });
        Plugin.KnockdownSeconds.Value = 2.5f;
        Plugin.DamagePercent.Value = 10;
        Assert.Equal(0f, mild.Stun.stunTimer);
        Assert.Equal(3, mild.Health.health);
        // With knockdown and damage set to zero, the ram only shoves.
        Near(new Vector3(0f, 0.105f, 1f).normalized * 15f, mild.Rb.linearVelocity);
        Clean(cart);
    }

    [Fact]
    public void GameImpactDamageIsSkippedOnlyFromAnActiveRammer()
    {
        var cart = Rammer<PhysGrabCart>();
        var onCart = new GameObject("Impact");
        onCart.transform.SetParent(cart.transform);
        var cartDetector = onCart.AddComponent<PhysGrabObjectImpactDetector>();
        var loose = new GameObject("Crate").AddComponent<PhysGrabObjectImpactDetector>();
        var enemy = new Target();
        // The collision reaches the enemy's collider at a relative speed of 4 along z.
        var hit = new Collision(enemy.Go.GetComponent<Collider>(), new Vector3(0f, 0f, 4f));

        // The detector under the cart is skipped, while the loose crate deals its 4 damage,
        // bringing the enemy from 100 to 96.
        cartDetector.OnCollisionStay(hit);
        Assert.Equal(100, enemy.Health.health);
        loose.OnCollisionStay(hit);
        Assert.Equal(96, enemy.Health.health);
        Plugin.AffectCarts.Value = false;
        cartDetector.OnCollisionStay(hit);
        Plugin.AffectCarts.Value = true;
        // Once AffectCarts is off, the cart's detector deals its 4 damage again, so 96 falls to
        // 92.
        Assert.Equal(92, enemy.Health.health);

        // The flag is cleared even when the game's method throws.
        Assert.Throws<NullReferenceException>(() => cartDetector.OnCollisionStay(null));
        enemy.Health.Hurt(2, Vector3.zero);
        // A direct Hurt of 2 still lands, so no veto was left in place by the throw.
        Assert.Equal(90, enemy.Health.health);
        Clean(cart, loose, enemy.Go);
    }

    [Fact]
    public void LogHitsLogsOneLinePerShove()
    {
        var cart = Rammer<PhysGrabCart>("Logging Cart");
        var enemy = new Target();
        Plugin.LogHits.Value = true;
        Ram(cart, 5f);
        Plugin.LogHits.Value = false;
        // With LogHits on, each ram writes a single line giving the speed, the launch speed, the
        // knockdown and the damage.
        Assert.True(PluginFixture.Log.Has("Logging Cart shoved Enemy at 5.0 m/s: launched 15.0 m/s, knocked down, 10 damage."));

        var quiet = new Target();
        quiet.Go.name = "Quiet Enemy";
        Clean(enemy.Go);
        Ram(cart, 5f);
        // With LogHits off, the ram still does its damage but logs nothing.
        Assert.Equal(90, quiet.Health.health);
        Assert.False(PluginFixture.Log.Has("shoved Quiet Enemy"));
        Clean(cart, quiet.Go);
    }
}
