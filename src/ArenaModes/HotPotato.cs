/*
 * Runs a bomb-passing round loop in the arena, with all state held in static fields. On the master
 * client each frame, HostTick does four things: it picks a random holder, spawns a grenade prop
 * near them as a room object, passes the bomb on touch, and launches the holder when the synced
 * fuse time is reached. SetHolder and Net.Send broadcast the holder, the fuse end and the prop's
 * view id, and OnPotato and OnBoom apply them on every client. Every client then runs HoldTick,
 * which keeps the prop in the local holder's hands, and Visuals, which draws the HUD text, the
 * pulsing light and the countdown beeps. BombPatches blocks the prop's ordinary grenade behaviour,
 * and Reset clears the round state when the arena reaches state 8.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landafen.SacrificeBomb;
using Photon.Pun;
using UnityEngine;

namespace Landafen.ArenaModes;

/// <summary>
/// Hot Potato: one explosive round at a time. Somebody has the bomb with a fuse on it; any other
/// player who runs into it (what really connects is the prop you're carrying) takes it from them
/// and brings the fuse back down. Whoever has the bomb when the fuse runs out - wherever they are -
/// goes off, which kills them. They're launched into the basin when it happens (the host does that,
/// since the host decides who's alive), and the rest carry on with the next round.
/// 
/// The fuse ends at a synced server time, so every player reads the same time left. The bomb is a
/// real grenade item whose own switch, fuse and equipping are blocked.
/// </summary>
internal static class HotPotato
{
    /// <summary>Reach for a pass when there is a prop: from the prop to the nearest point along a player's height.</summary>
    private const float BombReach = 0.75f;

    /// <summary>Reach for a pass when nobody has a prop (the carrier is out of reach, or the prop is away): body to body.</summary>
    private const float TouchReach = 1.5f;

    /// <summary>Seconds between transfers, so timing the swing twice doesn't pass it back at once.</summary>
    private const float PassCooldown = 0.75f;

    /// <summary>Seconds the player who just passed it on can't take it back.</summary>
    private const float NoPassBack = 2f;

    /// <summary>Seconds of clear air after the bomb goes off before the next round.</summary>
    private const float BreakBetweenRounds = 4f;

    /// <summary>Seconds before the first round.</summary>
    private const float FirstRoundDelay = 4f;

    /// <summary>How far below the arena the holder's feet can be before the live prop is counted as having left with them (a fall, not a setback off an edge).</summary>
    private const float LostBelow = 12f;

    // --- The bomb, everywhere it can be -----------------------------------------
    private static int fuseEndMs;
    /// <summary>
    /// A cached view for Bomb, looked up again through PhotonView.Find whenever its ViewID no
    /// longer matches bombViewId.
    /// </summary>
    private static PhotonView bombView;

    /// <summary>
    /// Time.time of the last pass or round start; both PassCooldown and NoPassBack are measured
    /// from it.
    /// </summary>
    private static float lastPassAt;
    /// <summary>
    /// Counts rounds since the last Reset, used only in the log line.
    /// </summary>
    private static int round;

    /// <summary>
    /// The resource path of the prop to spawn, or null when no grenade was found; while null,
    /// passing falls back to body contact.
    /// </summary>
    private static string bombPath;
    /// <summary>
    /// Set on the first BombPath call and never cleared in this class, not even by Reset, so the
    /// item search runs at most once.
    /// </summary>
    private static bool bombPathLooked;
    /// <summary>
    /// Created lazily by Visuals, moved every frame, and destroyed by Reset.
    /// </summary>
    private static Light bombLight;

    // --- The explosion, landing and falling back down ---------------------------
    /// <summary>The upward speed given to somebody who leaves the arena this way.</summary>
    private const float LaunchUp = 11f;

    /// <summary>How far past the arena's outer edge they're aimed to land.</summary>
    private const float LandPastEdge = 5f;

    /// <summary>A second push into the basin to stop them in it, if the first left them gliding past.</summary>
    private const float RetryAfter = 3.5f;

    /// <summary>Seconds after the launch after which they're killed wherever they are.</summary>
    private const float GiveUpAfter = 7f;

    /// <summary>Below the arena's floor (measured, from the players), for somebody to count as having fallen out rather than pushed off an edge.</summary>
    private const float PitBelow = 8f;

    /// <summary>
    /// The lowest feet height among living players, measured once after each Reset; launched
    /// players count as fallen when they drop PitBelow under it.
    /// </summary>
    private static float floorY;
    private static bool floorKnown;

    /// <summary>
    /// The actor number holding the fuse, with -1 meaning no round is running.
    /// </summary>
    private static int holder = -1;
    /// <summary>
    /// The prop's Photon view id, with -1 meaning there is no prop, because none was spawned or
    /// none could be found.
    /// </summary>
    private static int bombViewId = -1;

    /// <summary>Host only: when the next round starts, for the breather between rounds.</summary>
    private static float nextRoundAt = -1f;
    /// <summary>
    /// The last holder, who CanTake blocks from taking the bomb straight back; StartRound clears
    /// it.
    /// </summary>
    private static int previousHolder = -1;

    /// <summary>The whole-second countdown, so the fuse can be warned about once every second.</summary>
    private static int lastBeep = -1;

    /// <summary>
    /// Harmony field references into PhysGrabber's private grab state, which LetGoOfBomb reads and
    /// clears.
    /// </summary>
    private static readonly AccessTools.FieldRef<PhysGrabber, PhysGrabObject> grabbedObject =
        AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
    private static readonly AccessTools.FieldRef<PhysGrabber, float> overrideGrabTimer =
        AccessTools.FieldRefAccess<PhysGrabber, float>("overrideGrabTimer");
    private static readonly AccessTools.FieldRef<PhysGrabber, PhysGrabObject> overrideGrabTarget =
        AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("overrideGrabTarget");

    /// <summary>
    /// The avatar's ragdoll component and its rigidbody, which launches push and whose height is
    /// checked against the pit.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> tumbleOf =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");
    private static readonly AccessTools.FieldRef<PlayerTumble, Rigidbody> tumbleBody =
        AccessTools.FieldRefAccess<PlayerTumble, Rigidbody>("rb");
    private static readonly AccessTools.FieldRef<PlayerTumble, bool> isTumbling =
        AccessTools.FieldRefAccess<PlayerTumble, bool>("isTumbling");
    /// <summary>
    /// The arena's crown transform, which Center uses as the basin's middle.
    /// </summary>
    private static readonly AccessTools.FieldRef<Arena, Transform> crownTransform =
        AccessTools.FieldRefAccess<Arena, Transform>("crownTransform");

    /// <summary>
    /// Players who have been launched, keyed by actor number, until LaunchTick kills them or they
    /// are already dead.
    /// </summary>
    private static readonly Dictionary<int, Flight> launched = new();

    /// <summary>
    /// Clears round and launch state but leaves fuseEndMs, lastPassAt, lastBeep and the cached bomb
    /// path alone; it does not destroy the networked prop, so the host calls DestroyBomb first.
    /// </summary>
    internal static void Reset()
    {
        holder = -1;
        bombViewId = -1;
        bombView = null;
        nextRoundAt = -1f;
        previousHolder = -1;
        round = 0;
        launched.Clear();
        floorKnown = false;
        ModeHud.Status = null;
        if (bombLight != null)
        {
            UnityEngine.Object.Destroy(bombLight.gameObject);
            bombLight = null;
        }
    }

    /// <summary>The arena states in which a round is being played.</summary>
    private static bool Playing(int state) => state is 1 or 2 or 3 or 6 or 7;

    /// <summary>
    /// Called every frame with the arena state. HostTick runs before HoldTick, so a pass made this
    /// frame already moves the grip on the host.
    /// </summary>
    internal static void Tick(int state)
    {
        if (!Playing(state))
        {
            // Outside a round, this runs every frame so that no one is left gripping the prop.
            ModeHud.Status = null;
            LetGoOfBomb();
            // In state 8 the host removes the prop while bombViewId still names it; Reset then
            // forgets it.
            if (state == 8)
            {
                if (PhotonNetwork.IsMasterClient) DestroyBomb();
                Reset();
            }
            return;
        }

        if (PhotonNetwork.IsMasterClient) HostTick();

        HoldTick();
        Visuals();
    }

    // -----------------------------------------------------------------------
    // The bomb, everywhere it can be
    // -----------------------------------------------------------------------

    private static PhotonView Bomb =>
        bombViewId < 0 ? null
                       : (bombView != null && bombView.ViewID == bombViewId ? bombView
                                                                            : bombView = PhotonView.Find(bombViewId));

    /// <summary>
    /// Null when there is no prop or it has no PhysGrabObject, and HoldTick then does nothing.
    /// </summary>
    private static PhysGrabObject BombPhysics =>
        Bomb != null ? Bomb.GetComponent<PhysGrabObject>() : null;

    /// <summary>Whether this object is the arena's prop.</summary>
    internal static bool IsBomb(Component component)
    {
        // The PhotonView is searched for upward through the parents, so any child component of the
        // prop, such as an item script, counts as the bomb.
        if (component == null || bombViewId < 0) return false;
        var view = component.GetComponentInParent<PhotonView>();
        return view != null && view.ViewID == bombViewId;
    }

    // -----------------------------------------------------------------------
    // Who has it, who touches it, how long is left
    // -----------------------------------------------------------------------

    private static void HostTick()
    {
        // Runs only on the master client; it alone decides passes, explosions and deaths.
        float now = Time.time;

        // Launches are advanced first, so the alive list below already excludes anyone still
        // flying or just killed.
        LaunchTick(now);

        // Launched players are out: they can't hold or take the bomb
        var alive = Modes.Alive().Where(a => !launched.ContainsKey(Modes.Actor(a))).ToList();

        // With one or no eligible players left, for example the survivor after a two-player blast,
        // the prop is removed and the holder cleared for everyone.
        if (alive.Count < 2)
        {
            // Nobody left to pass it to (and nobody to take it off), so the prop has nowhere to be
            if (holder != -1 || bombViewId >= 0)
            {
                DestroyBomb();
                SetHolder(-1, 0, -1);
            }
            return;
        }

        if (holder == -1)
        {
            // A negative nextRoundAt marks the first round after a Reset, which waits
            // FirstRoundDelay; after a blast it was already set to the break.
            if (nextRoundAt < 0f) nextRoundAt = now + FirstRoundDelay;
            if (now >= nextRoundAt) StartRound(alive);
            return;
        }

        // Null when the holder died, left, or is being launched, and then the round is dropped and
        // restarts two seconds later.
        var carrier = alive.FirstOrDefault(a => Modes.Actor(a) == holder);

        if (carrier == null)
        {
            DestroyBomb();
            SetHolder(-1, 0, -1);
            nextRoundAt = now + 2f;
            return;
        }

        // A lost prop (gone, or fallen far below its carrier) is replaced before anything else.
        if (bombPath != null && bombViewId >= 0)
        {
            // A missing prop, or one 12 m or more below its carrier (carrier at y 3, prop at y
            // -9.5), is respawned in front of the carrier.
            var bombView = Bomb;

            if (bombView == null || bombView.transform.position.y < carrier.transform.position.y - LostBelow)
            {
                DestroyBomb();
                // The holder and the fuse end are kept, so the replacement does not restart the
                // countdown; if the spawn fails, the id is -1 and passing continues by touch.
                SetHolder(holder, fuseEndMs, SpawnBomb(carrier));

                return;
            }
        }

        // Compared against the synced fuse end, so the host triggers at the time every client's
        // HUD shows as zero.
        if (Modes.SecondsUntil(fuseEndMs) <= 0f)
        {
            // Right where the bomb is: wherever it bounced to, not on top of whoever last had it
            var at = Bomb != null ? Bomb.transform.position : carrier.transform.position + Vector3.up;

            // Tells every client who blew up and where; OnBoom reads the position from the second
            // argument.
            Net.Send("boom", holder, at);

            DestroyBomb();

            Launch(carrier);

            Plugin.Log.LogInfo($"Hot Potato: the bomb went off on {Modes.NameOf(carrier)}; launching them into the pit.");

            // These are set directly rather than through SetHolder, so no "potato" message is
            // sent; clients clear their copies in OnBoom.
            holder = -1;
            bombViewId = -1;
            nextRoundAt = now + BreakBetweenRounds;
            return;
        }

        // Also applies just after StartRound, which sets lastPassAt, so the first holder keeps the
        // bomb for at least 0.75 s.
        if (now - lastPassAt < PassCooldown) return;

        // With a prop, the distance is measured from the prop itself; without one, it is measured
        // from the carrier's body.
        var touched = Bomb != null
            ? TouchedByBomb(Bomb.transform.position, alive, now)
            : TouchedByHolder(carrier, alive, now);

        if (touched != null)
        {
            previousHolder = holder;
            lastPassAt = now;

            // The same fuseEndMs is passed on, so a pass adds no time and only changes the holder.
            SetHolder(Modes.Actor(touched), fuseEndMs, bombViewId);
        }
    }

    // -----------------------------------------------------------------------
    // The explosion: out of the arena, and landed in the pit
    // -----------------------------------------------------------------------

    /// <summary>The arena's middle, so the centre of the basin: the crown's spot, which the arena keeps for exactly this.</summary>
    private static Vector3 Center()
    {
        var arena = Modes.Arena;
        var crown = arena != null ? crownTransform(arena) : null;

        // Falls back to the arena's own position, then to the world origin, when the crown or the
        // arena is missing.
        return crown != null ? crown.position : arena != null ? arena.transform.position : Vector3.zero;
    }

    /// <summary>How far the arena's platforms reach out, so the basin is measured and not a number copied between sets.</summary>
    private static float EdgeRadius(Vector3 center)
    {
        // Takes the farthest horizontal corner of every platform renderer's bounds from the
        // centre. For example, bounds reaching 10 m in x and 6 m in z give sqrt(136), about 11.7
        // m.
        float size = 0f;

        foreach (var platform in (Modes.Arena != null ? Modes.Platforms(Modes.Arena) : null) ?? new List<ArenaPlatform>())
        {
            if (platform == null) continue;

            foreach (var renderer in platform.GetComponentsInChildren<Renderer>())
            {
                var bounds = renderer.bounds;

                float x = Mathf.Max(Mathf.Abs(bounds.min.x - center.x), Mathf.Abs(bounds.max.x - center.x));
                float z = Mathf.Max(Mathf.Abs(bounds.min.z - center.z), Mathf.Abs(bounds.max.z - center.z));

                size = Mathf.Max(size, Mathf.Sqrt(x * x + z * z));
            }
        }

        // 15 m is used when there are no platforms or no renderers.
        return size > 0f ? size : 15f;
    }

    /// <summary>Knocks them ragdolling and marks them as launched; the host pushes them from there.</summary>
    private static void Launch(PlayerAvatar avatar)
    {
        // Without a ragdoll the player is killed at once and never added to launched.
        var tumble = tumbleOf(avatar);

        if (tumble == null)
        {
            avatar.PlayerDeath(-1);

            return;
        }

        // The ragdoll is started and held for 5 s; the push itself waits for LaunchTick, which
        // sees PushAt set above zero.
        tumble.TumbleRequest(true, false);
        tumble.TumbleOverrideTime(5f);

        launched[Modes.Actor(avatar)] = new Flight
        {
            Avatar = avatar,
            Since = Time.time,
            PushAt = Time.time
        };
    }

    /// <summary>One push up and away from the centre, fast enough to land a few metres past the arena's outer edge.</summary>
    private static void Push(PlayerAvatar avatar)
    {
        // Sets the horizontal distance for the flight from the current ragdoll position, not from
        // where the bomb went off.
        var tumble = tumbleOf(avatar);
        var body = tumble != null ? tumbleBody(tumble) : null;

        if (tumble == null || body == null) return;

        var center = Center();
        var position = body.position;
        var away = new Vector3(position.x - center.x, 0f, position.z - center.z);
        float distance = away.magnitude;

        // Within 0.5 m of the centre the outward direction is unreliable, so a random horizontal
        // heading is used.
        away = distance > 0.5f ? away / distance : Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;

        // A change of velocity scaled by the body's mass, so everyone flies the same way whatever they weigh.
        float gravity = Mathf.Max(1f, -Physics.gravity.y);

        // Time in the air for the upward speed, rising and falling back:
        float flightTimeUp = 2f * LaunchUp / gravity;
        // The distance still to cover to land LandPastEdge beyond the rim, never less than 4 m.
        // For example, edge 15 and distance 6 give 14.
        float outTo = Mathf.Max(4f, EdgeRadius(center) + LandPastEdge - distance);

        // With gravity 9.81, the flight time is 22/9.81, about 2.24 s, so 14 m needs about 6.2 m/s
        // sideways, which is kept within 6 to 30. The timing assumes landing at launch height.
        var velocity = away * Mathf.Clamp(outTo / flightTimeUp, 6f, 30f) + Vector3.up * LaunchUp;

        tumble.TumbleOverrideTime(5f);
        // The force is the mass times the gap between the wanted and current velocity, so existing
        // motion is replaced rather than added to; a random spin goes with it.
        tumble.TumbleForce((velocity - body.linearVelocity) * body.mass);
        tumble.TumbleTorque(UnityEngine.Random.onUnitSphere * 8f * body.mass);
    }

    /// <summary>Pushes launched players once they tumble, once more if they're still around, and kills them when they drop into the pit or time runs out.</summary>
    private static void LaunchTick(float now)
    {
        // The floor is measured from living players the first time this runs after a Reset, and
        // only if someone is alive.
        if (!floorKnown)
        {
            var standing = Modes.Alive();
            if (standing.Count > 0)
            {
                floorY = standing.Min(a => a.transform.position.y);
                floorKnown = true;
            }
        }

        // The keys are copied because entries are removed inside the loop.
        foreach (int actor in launched.Keys.ToList())
        {
            var flight = launched[actor];
            var avatar = flight.Avatar;

            // Players who are gone or already dead need no more handling.
            if (avatar == null || !Modes.IsAlive(avatar))
            {
                launched.Remove(actor);
                continue;
            }

            var tumble = tumbleOf(avatar);

            // Push once they're tumbling, or after a moment regardless
            if (flight.PushAt > 0f && tumble != null && (isTumbling(tumble) || now - flight.Since > 0.6f))
            {
                flight.PushAt = 0f;
                Push(avatar);
            }

            // The ragdoll body's height is preferred, since the avatar transform can lag behind
            // the flying body.
            float height = tumble != null && tumbleBody(tumble) != null
                ? tumbleBody(tumble).position.y
                : avatar.transform.position.y;

            float elapsed = now - flight.Since;

            // The pit is checked first. For example, with floorY 2 anyone below -6 is killed.
            if (floorKnown && height < floorY - PitBelow)
            {
                avatar.PlayerDeath(-1);
                launched.Remove(actor);
            }
            else if (elapsed > GiveUpAfter)
            {
                // Took too long to get out: out with them
                avatar.PlayerDeath(-1);
                launched.Remove(actor);
            }
            else if (elapsed > RetryAfter && !flight.Retried)
            {
                // The first shove left them gliding past the rim
                flight.Retried = true;
                tumble?.TumbleRequest(true, false);
                flight.PushAt = now;
            }
        }
    }

    /// <summary>
    /// A class rather than a struct, so changes made through the local variable in LaunchTick
    /// persist in the dictionary.
    /// </summary>
    private sealed class Flight
    {
        public PlayerAvatar Avatar;
        public float Since;
        public float PushAt;
        public bool Retried;
    }

    /// <summary>
    /// The holder is picked uniformly from eligible players. Random.Range with ints excludes the
    /// maximum, hence the +1; a maximum below the minimum gives the minimum, so 20 and 30 yield 20
    /// to 30 s.
    /// </summary>
    private static void StartRound(List<PlayerAvatar> alive)
    {
        round++;

        var first = alive[UnityEngine.Random.Range(0, alive.Count)];
        int fuse = UnityEngine.Random.Range(Plugin.PotatoFuseMin.Value, Math.Max(Plugin.PotatoFuseMin.Value, Plugin.PotatoFuseMax.Value) + 1);

        previousHolder = -1;
        // Starts the pass cooldown and clears the pass-back block for the new round.
        lastPassAt = Time.time;

        // The prop is spawned before SetHolder so its view id goes out in the same message, or -1
        // if there is none.
        int viewId = SpawnBomb(first);

        SetHolder(Modes.Actor(first), PhotonNetwork.ServerTimestamp + fuse * 1000, viewId);

        Plugin.Log.LogInfo($"Hot Potato round {round}: {Modes.NameOf(first)} has the bomb ({fuse}s{(viewId < 0 ? ", no bomb object: pass by touching" : "")}).");
    }

    /// <summary>Whether this player may take the bomb right now (not the one holding it, not the one who just passed it on).</summary>
    private static bool CanTake(PlayerAvatar other, float now)
    {
        // Eligibility for taking the bomb.
        int actor = Modes.Actor(other);

        if (actor == holder) return false;

        // The previous holder waits NoPassBack seconds from the last pass. For example, after A
        // passes to B at t=10, A can take it from t=12.
        return actor != previousHolder || now - lastPassAt >= NoPassBack;
    }

    /// <summary>The first eligible player the prop reaches: measured to the nearest point of the segment up along their height.</summary>
    private static PlayerAvatar TouchedByBomb(Vector3 bomb, List<PlayerAvatar> alive, float now)
    {
        foreach (var other in alive)
        {
            if (!CanTake(other, now)) continue;

            // Each player is a vertical segment from 0.3 m to 1.5 m above their feet, and the bomb
            // is tested against its nearest point.
            var near = other.transform.position + Vector3.up * 0.3f;
            var offset = other.transform.position + Vector3.up * TouchReach - near;
            // This projects the bomb onto the segment and clamps to its ends. For example, a bomb
            // 1 m up and 0.5 m to the side gives 0.84/1.44, about 0.58, so the nearest point is 1
            // m up and the distance 0.5 m passes.
            float along = Mathf.Clamp01(Vector3.Dot(bomb - near, offset) / offset.sqrMagnitude);

            // The first match in the alive list wins when several are in reach.
            if (Vector3.Distance(bomb, near + offset * along) <= BombReach) return other;
        }

        return null;
    }

    /// <summary>Without a prop: body to body, someone close to whoever has the fuse.</summary>
    private static PlayerAvatar TouchedByHolder(PlayerAvatar carrier, List<PlayerAvatar> alive, float now) =>
        alive.FirstOrDefault(o => CanTake(o, now) && Vector3.Distance(carrier.transform.position, o.transform.position) <= TouchReach);

    // -----------------------------------------------------------------------
    // The prop
    // -----------------------------------------------------------------------

    /// <summary>Spawns the prop in front of a player. Returns the prop's view id, or -1 if it can't be made.</summary>
    private static int SpawnBomb(PlayerAvatar near)
    {
        // Returns -1 when no grenade item exists or the spawned object has no PhotonView.
        string path = BombPath();

        if (path == null) return -1;

        // 1.2 m in front of the player and 1.3 m up.
        var at = near.transform.position + near.transform.forward * 1.2f + Vector3.up * 1.3f;

        // A room object, owned by the room rather than by one player.
        var spawned = PhotonNetwork.InstantiateRoomObject(path, at, Quaternion.identity);
        var view = spawned != null ? spawned.GetComponent<PhotonView>() : null;

        if (view == null) return -1;

        // Cached right away so Bomb resolves before SetHolder stores the same id again.
        bombViewId = view.ViewID;
        bombView = view;

        return view.ViewID;
    }

    /// <summary>
    /// Removes the networked prop but leaves bombViewId for the caller to clear or replace. A
    /// failure is logged, so the round flow still continues.
    /// </summary>
    private static void DestroyBomb()
    {
        var view = Bomb;

        if (view != null)
        {
            try
            {
                PhotonNetwork.Destroy(view);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't remove the bomb: {e.Message}");
            }
        }

        bombView = null;
    }

    /// <summary>The resource path of the grenade item to spawn: the one that actually blows up, if the game has one.</summary>
    private static string BombPath()
    {
        // The result is cached even when null, so a failed search is never repeated.
        if (bombPathLooked) return bombPath;

        bombPathLooked = true;

        try
        {
            // The game's own item list, looked through once for everything that mentions a grenade
            var items = (StatsManager.instance != null ? StatsManager.instance.itemDictionary.Values : Enumerable.Empty<Item>())
                .Where(i => i != null && i.prefab != null && (i.itemName ?? i.name ?? "").IndexOf("grenade", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            // An item with an explosive grenade component anywhere in its prefab is preferred,
            // including inactive children; otherwise any item with a grenade component is used.
            Item found = items.FirstOrDefault(i => Prefab(i)?.GetComponentInChildren<ItemGrenadeExplosive>(true) != null)
                      ?? items.FirstOrDefault(i => Prefab(i)?.GetComponentInChildren<ItemGrenade>(true) != null);

            bombPath = found?.prefab?.ResourcePath;

            Plugin.Log.LogInfo(bombPath != null
                ? $"Hot Potato bomb: {found.itemName}."
                : "Hot Potato: no grenade item found; passing works by touching players instead.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Hot Potato: couldn't find a grenade ({e.Message}); passing works by touching players instead.");
            bombPath = null;
        }

        return bombPath;
    }

    /// <summary>
    /// Any exception from reading the prefab makes this return null, so that item is skipped
    /// instead of breaking the search.
    /// </summary>
    private static GameObject Prefab(Item item)
    {
        try
        {
            return item.prefab.Prefab;
        }
        catch
        {
            return null;
        }
    }

    // -----------------------------------------------------------------------
    // The network
    // -----------------------------------------------------------------------

    /// <summary>Host: sets who has the prop, for everyone.</summary>
    private static void SetHolder(int actor, int endMs, int viewId)
    {
        // Stored locally first, so the host acts on the new values this frame; the three ints
        // match what OnPotato expects.
        holder = actor;
        fuseEndMs = endMs;
        bombViewId = viewId;

        Net.Send("potato", actor, endMs, viewId);
    }

    internal static void OnPotato(object[] args)
    {
        // Messages with too few or wrongly typed arguments are ignored.
        if (args.Length >= 3 && args[0] is int actor && args[1] is int endMs && args[2] is int viewId)
        {
            holder = actor;
            fuseEndMs = endMs;
            bombViewId = viewId;
            // Cleared so the warning beeps restart for a new holder or fuse.
            lastBeep = -1;
        }
    }

    /// <summary>
    /// Clears this client's holder and grip, then plays an explosion effect at the blast position
    /// if one was sent.
    /// </summary>
    internal static void OnBoom(object[] args)
    {
        holder = -1;
        bombViewId = -1;

        LetGoOfBomb();

        if (args.Length >= 2 && args[1] is Vector3 at)
        {
            var explosion = SacrificeNetwork.GetExplosion();
            if (explosion != null) explosion.Spawn(at, 1.4f, 0, 0, 3f);
        }
    }

    // -----------------------------------------------------------------------
    // Holding it (locally)
    // -----------------------------------------------------------------------

    /// <summary>Keeps the prop in the local player's hands while they hold the fuse, and lets go of it otherwise.</summary>
    private static void HoldTick()
    {
        // Runs on every client for its own avatar only.
        var avatar = PlayerAvatar.instance;
        var bombObject = BombPhysics;

        if (avatar == null || avatar.physGrabber == null || bombObject == null) return;

        var grabber = avatar.physGrabber;

        if (Modes.IsAlive(avatar) && Modes.Actor(avatar) == holder)
        {
            // The grab is renewed for 0.5 s every frame, so it lasts while this player holds the
            // fuse and lapses soon after they stop.
            grabber.OverrideGrab(bombObject, 0.5f, false);
            grabber.OverrideAlwaysGrabbable(0.5f);
        }
        else
        {
            LetGoOfBomb();
        }
    }

    /// <summary>
    /// Drops only the prop: a pending grab override on the prop is cancelled so it is not picked up
    /// again, then a live grip on it is released.
    /// </summary>
    private static void LetGoOfBomb()
    {
        var avatar = PlayerAvatar.instance;
        if (avatar == null || avatar.physGrabber == null) return;

        var grabber = avatar.physGrabber;
        var grabbed = grabbedObject(grabber);
        var target = overrideGrabTarget(grabber);

        if (target != null && IsBomb(target))
        {
            overrideGrabTimer(grabber) = 0f;
            overrideGrabTarget(grabber) = null;
        }

        if (grabber.grabbed && grabbed != null && IsBomb(grabbed))
        {
            grabber.ReleaseObject(-1);
        }
    }

    // -----------------------------------------------------------------------
    // The fuse
    // -----------------------------------------------------------------------

    /// <summary>Fuse light, HUD and the whole-second warning, all read off the synced time.</summary>
    private static void Visuals()
    {
        // Reads only the synced holder and fuse end, so every client shows the same countdown.
        var carrier = holder != -1 ? Modes.ByActor(holder) : null;

        if (carrier == null || !Modes.IsAlive(carrier))
        {
            ModeHud.Status = null;
            if (bombLight != null) bombLight.enabled = false;
            return;
        }

        float left = Mathf.Max(0f, Modes.SecondsUntil(fuseEndMs));
        // The count is rounded up, so 4.2 s left shows 5, and red is used from 5 s down.
        int seconds = Mathf.CeilToInt(left);
        string colour = left <= 5f ? "#FF4040" : "#FFB040";
        bool me = carrier == PlayerAvatar.instance;
        string how = Bomb != null ? "HIT SOMEONE WITH IT" : "TOUCH SOMEONE";

        ModeHud.Status = me
            ? $"<color={colour}>YOU HAVE THE BOMB! {how}  {seconds}</color>"
            : $"<color={colour}>{Modes.NameOf(carrier).ToUpperInvariant()} HAS THE BOMB  {seconds}</color>";

        // The light is created once, has no parent, and is repositioned every frame.
        if (bombLight == null)
        {
            var go = new GameObject("Landafen Hot Potato Light");
            bombLight = go.AddComponent<Light>();
            bombLight.type = LightType.Point;
            bombLight.color = new Color(1f, 0.15f, 0.05f);
            bombLight.range = 5f;
            bombLight.shadows = LightShadows.None;
        }

        // It sits just above the prop, or 2.3 m above the carrier when there is no prop.
        var at = Bomb != null
            ? Bomb.transform.position + Vector3.up * 0.3f
            : carrier.transform.position + Vector3.up * 2.3f;

        bombLight.enabled = true;
        bombLight.transform.position = at;

        float pulse = left <= 5f ? 14f : 5f;
        // The intensity swings between 0.5 and 5.5, pulsing faster in the last five seconds.
        bombLight.intensity = 3f + 2.5f * Mathf.Sin(Time.time * pulse);

        // Beeps once per new whole second at 5, 4, 3, 2 and 1. For example, 4.9 s gives 5, which
        // stays until 4.0 s, and 0 never beeps.
        if (left <= 5f && seconds != lastBeep && seconds > 0)
        {
            lastBeep = seconds;

            var sound = Modes.Arena != null ? Modes.WarningSound(Modes.Arena) : null;
            sound?.Play(at);
        }
    }
}

/// <summary>Keeps the bomb from being switched on, fused or equipped like an ordinary grenade.</summary>
[HarmonyPatch]
internal static class BombPatches
{
    /// <summary>
    /// Each prefix returns false only for the prop, which skips the game's method; every other item
    /// keeps its normal behaviour.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(ItemToggle), "ToggleItem")]
    private static bool NoToggle(ItemToggle __instance) => !HotPotato.IsBomb(__instance);

    [HarmonyPrefix, HarmonyPatch(typeof(ItemGrenade), "TickStart")]
    private static bool NoFuse(ItemGrenade __instance) => !HotPotato.IsBomb(__instance);

    [HarmonyPrefix, HarmonyPatch(typeof(ItemEquippable), "RequestEquip")]
    private static bool NoEquip(ItemEquippable __instance) => !HotPotato.IsBomb(__instance);
}
