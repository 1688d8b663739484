using System.Collections;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Landafen.SacrificeBomb;

/// <summary>
/// Finds an enemy the local player can sacrifice: a living enemy whose back the player
/// is standing behind. Once latched on, the player is held against the enemy's back
/// until the bomb goes off.
/// </summary>
public class SacrificeController : MonoBehaviour
{
    static readonly AccessTools.FieldRef<Enemy, EnemyHealth> HealthOf = AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");
    static readonly AccessTools.FieldRef<Enemy, EnemyRigidbody> BodyOf = AccessTools.FieldRefAccess<Enemy, EnemyRigidbody>("Rigidbody");
    static readonly AccessTools.FieldRef<EnemyHealth, bool> IsDead = AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSet = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");

    Enemy target;
    Enemy latchedTo;
    float scanTimer;
    GUIStyle style;

    const float PlayerRadius = 0.3f;

    /// <summary>How far back the player stands, measured along the enemy's back.</summary>
    float clingDistance;

    void Update()
    {
        target = null;
        if (!Plugin.Enabled.Value || latchedTo != null)
            return;

        PlayerAvatar me = LocalPlayer();
        if (me == null || !SemiFunc.RunIsLevel())
            return;

        scanTimer -= Time.deltaTime;
        Enemy candidate = null;
        if (scanTimer <= 0f) { scanTimer = 0.1f; candidate = FindEnemyBehind(me); lastCandidate = candidate; }
        else                 candidate = lastCandidate != null && IsBehind(me, lastCandidate) ? lastCandidate : null;

        target = candidate;
        if (target != null && SemiFunc.InputDown(InputKey.Interact))
            StartCoroutine(Sacrifice(me, target));
    }

    Enemy lastCandidate;

    static PlayerAvatar LocalPlayer()
    {
        PlayerAvatar me = PlayerController.instance != null ? PlayerController.instance.playerAvatarScript : null;
        return me == null || IsDisabled(me) || DeadSet(me) ? null : me;
    }

    /// <summary>
    /// The nearest enemy within range, if the player is standing behind it.
    /// </summary>
    static Enemy FindEnemyBehind(PlayerAvatar me)
    {
        // Own facing does not matter, that's the point.
        Enemy candidate = SemiFunc.EnemyGetNearest(me.transform.position, Plugin.PromptRange.Value, true);
        return candidate != null && IsBehind(me, candidate) ? candidate : null;
    }

    static bool IsAlive(Enemy enemy)
    {
        if (enemy == null || !enemy.isActiveAndEnabled)
            return false;
        EnemyHealth health = HealthOf(enemy);
        return health == null || !IsDead(health);
    }

    static Transform Body(Enemy enemy)
    {
        EnemyRigidbody rb = BodyOf(enemy);
        if (rb != null)
            return rb.transform;
        return enemy.CenterTransform != null ? enemy.CenterTransform : enemy.transform;
    }

    static Vector3 Center(Enemy enemy) =>
        enemy.CenterTransform != null ? enemy.CenterTransform.position : Body(enemy).position;

    /// <summary>True when the player is standing behind the enemy body: near it and on the back side.</summary>
    static bool IsBehind(PlayerAvatar me, Enemy enemy)
    {
        if (!IsAlive(enemy))
            return false;

        Vector3 toMe = me.transform.position - Center(enemy);
        toMe.y = 0f;
        if (toMe.magnitude > Plugin.PromptRange.Value + 0.5f)
            return false;

        Vector3 forward = Body(enemy).forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.0001f || toMe.sqrMagnitude < 0.0001f)
            return false;

        // `BehindAngle` is the full width of the cone behind the enemy's back.
        return Vector3.Angle(-forward.normalized, toMe.normalized) <= Plugin.BehindAngle.Value / 2f;
    }

    /// <summary>
    /// Latches onto the enemy, says a last line, waits `FinalLineSeconds`, then sets off
    /// the explosion and kills the player. Gives up if the player or the enemy dies first.
    /// Holding the player against the enemy's back is `FixedUpdate`'s job.
    /// </summary>
    System.Collections.IEnumerator Sacrifice(PlayerAvatar me, Enemy enemy)
    {
        latchedTo = enemy;
        target = null;
        clingDistance = BackDepth(enemy) + PlayerRadius + Plugin.ClingGap.Value;
        ProtectMe(me);

        string line = Plugin.RandomLine();
        if (line != null)
            me.ChatMessageSend(line, null);

        float lastWords = Plugin.FinalLineSeconds.Value;
        while (lastWords > 0f)
        {
            if (!StillValid(me, enemy))
            {
                Release();
                yield break;
            }
            lastWords -= Time.deltaTime;
            yield return null;
        }

        // Find the center again, in case the enemy moved.
        Vector3 position = Center(enemy);
        SacrificeNetwork.SendExplosion(me, enemy, position);

        yield return null;

        Release();
        if (me != null && me.playerHealth != null)
        {
            me.playerHealth.InvincibleSet(0f);
            me.playerHealth.Hurt(9999, false);
        }
    }

    /// <summary>True while the player is alive and the enemy is alive.</summary>
    bool StillValid(PlayerAvatar me, Enemy enemy)
    {
        if (me == null || IsDisabled(me) || DeadSet(me))
            return false;
        if (!IsAlive(enemy))
            return false;

        // The enemy being moved isn't a reason to stop.
        return true;
    }

    /// <summary>Drops the latch and takes away the player's invincibility.</summary>
    void Release()
    {
        latchedTo = null;
        PlayerAvatar me = PlayerController.instance != null ? PlayerController.instance.playerAvatarScript : null;
        if (me != null && me.playerHealth != null)
            me.playerHealth.InvincibleSet(0f);
    }

    static void ProtectMe(PlayerAvatar me)
    {
        if (me != null && me.playerHealth != null)
            me.playerHealth.InvincibleSet(0.5f);
    }

    /// <summary>How far the enemy's colliders reach behind its centre, along its back.</summary>
    static float BackDepth(Enemy enemy)
    {
        Transform body = BodyOf(enemy) != null ? BodyOf(enemy).transform : enemy.transform;
        Vector3 back = -Body(enemy).forward;
        back.y = 0f;
        back = back.sqrMagnitude > 0.0001f ? back.normalized : Vector3.back;

        Vector3 center = Center(enemy);
        float depth = 0f;
        foreach (Collider collider in body.GetComponentsInChildren<Collider>())
        {
            if (collider == null || !collider.enabled || collider.isTrigger)
                continue;
            Bounds bounds = collider.bounds;
            Vector3 corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(Mathf.Sign(back.x), 0f, Mathf.Sign(back.z)));
            depth = Mathf.Max(depth, Vector3.Dot(corner - center, back));
        }
        return Mathf.Clamp(depth, 0.1f, 2.5f);
    }

    void FixedUpdate()
    {
        if (latchedTo == null)
            return;

        PlayerController controller = PlayerController.instance;
        if (controller == null || controller.rb == null)
            return;

        ProtectMe(controller.playerAvatarScript);

        // Stand close behind the enemy, on its back side.
        Vector3 forward = Body(latchedTo).forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        Vector3 center = Center(latchedTo);
        Vector3 holdPosition = center - forward * clingDistance;
        holdPosition.y = center.y - 0.6f;

        // No walking, no gravity, no flying off when the enemy is moved.
        controller.InputDisable(0.2f);
        controller.Kinematic(0.2f);
        controller.rb.MovePosition(holdPosition);
        controller.rb.linearVelocity = Vector3.zero;
    }

    void OnGUI()
    {
        if (target == null || latchedTo != null)
            return;

        if (style == null)
        {
            style = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(18, Screen.height / 30),
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
            };
            style.normal.textColor = new Color(1f, 0.35f, 0.2f);
        }

        Rect rect = new Rect(0, Screen.height * 0.62f, Screen.width, Screen.height * 0.08f);
        Color previous = style.normal.textColor;

        style.normal.textColor = Color.black;
        GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), Plugin.PromptText.Value, style);
        style.normal.textColor = previous;
        GUI.Label(rect, Plugin.PromptText.Value, style);
    }
}
