/*
 * Lets the local player latch behind a living enemy, count down in chat and then die in an
 * explosion. Plugin.Init binds the settings, calls SacrificeNetwork.Register and creates a hidden,
 * persistent object that carries a SacrificeController. Each frame, Update looks for an enemy the
 * player stands behind, and OnGUI shows the prompt for it. Pressing Interact starts the Sacrifice
 * coroutine, which sets latchedTo. While latchedTo is set, Update stops scanning, OnGUI hides the
 * prompt and FixedUpdate pins the player's rigidbody behind the enemy. Release clears latchedTo
 * again.
 */
using System;
using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib;
using UnityEngine;
using UnityEngine.Playables;

namespace Landafen.SacrificeBomb
{
    internal static class Plugin
    {
        public const string Guid = "SacrificeBomb";
        public const string Name = "Sacrifice Bomb";
        public const string Version = "1.0.0";

        /// <summary>
        /// The default for FinalLines is one string. RandomLine splits it on '|', so each segment
        /// becomes one candidate last line.
        /// </summary>
        private const string DefaultLines = "I was alive! Now I am not!|I didn't mean to press that!|For my team! For my brothers!|yoyoyoyoyoyoyoyoyo|Like I was never here!|Badabing, bada-";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> PromptRange;
        internal static ConfigEntry<float> BehindAngle;
        internal static ConfigEntry<string> PromptText;
        internal static ConfigEntry<int> CountdownFrom;
        internal static ConfigEntry<float> SecondsPerCount;
        internal static ConfigEntry<float> FinalLineSeconds;
        internal static ConfigEntry<string> FinalLines;
        internal static ConfigEntry<int> EnemyDamage;
        internal static ConfigEntry<float> ExplosionSize;
        internal static ConfigEntry<bool> HurtTeammates;
        internal static ConfigEntry<float> LatchDistance;

        /// <summary>
        /// Every entry is bound before the runner is created, so SacrificeController can read the
        /// ConfigEntry fields from its first Update. AcceptableValueRange limits the values those
        /// entries can hold.
        /// </summary>
        internal static void Init(ModuleConfig Config, ManualLogSource Logger)
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Sneak up behind an enemy and press your Interact key (E) to latch on and self-destruct. Everyone in the lobby should have this mod.");
            PromptRange = Config.Bind("General", "Prompt Range", 2.5f,
                new ConfigDescription("How close (meters) you must be to the enemy.",
                    new AcceptableValueRange<float>(1f, 6f)));
            // This is the full width of the cone. IsBehind compares against half of it, so 120
            // allows up to 60 degrees on either side of straight behind.
            BehindAngle = Config.Bind("General", "Behind Angle", 120f,
                new ConfigDescription("How wide the 'behind the enemy' zone is, in degrees. 180 = anywhere in the back half.",
                    new AcceptableValueRange<float>(30f, 270f)));
            PromptText = Config.Bind("General", "Prompt Text", "[E] SACRIFICE YOURSELF",
                "Text shown on screen while you are behind an enemy.");
            LatchDistance = Config.Bind("General", "Latch Distance", 0.9f,
                new ConfigDescription("How far behind the enemy's center you cling, in meters.",
                    new AcceptableValueRange<float>(0.3f, 3f)));

            CountdownFrom = Config.Bind("Countdown", "Countdown From", 3,
                new ConfigDescription("The TTS counts down from this number.",
                    new AcceptableValueRange<int>(1, 10)));
            SecondsPerCount = Config.Bind("Countdown", "Seconds Per Count", 1.2f,
                new ConfigDescription("Time between each number.",
                    new AcceptableValueRange<float>(0.5f, 3f)));
            FinalLineSeconds = Config.Bind("Countdown", "Final Line Seconds", 2.5f,
                new ConfigDescription("Time given to the last words before the explosion.",
                    new AcceptableValueRange<float>(0.5f, 6f)));
            FinalLines = Config.Bind("Countdown", "Final Lines", DefaultLines,
                "Last words, picked at random. Separate lines with |.");

            EnemyDamage = Config.Bind("Explosion", "Enemy Damage", 400,
                new ConfigDescription("Damage dealt to the enemy you're latched on (and enemies caught in the blast).",
                    new AcceptableValueRange<int>(10, 5000)));
            ExplosionSize = Config.Bind("Explosion", "Explosion Size", 1.5f,
                new ConfigDescription("Size of the blast. A normal grenade is 1.2.",
                    new AcceptableValueRange<float>(0.5f, 4f)));
            HurtTeammates = Config.Bind("Explosion", "Hurt Teammates", false,
                "Whether the blast also hurts other players standing nearby. You always die either way.");

            SacrificeNetwork.Register();

            // A persistent runner keeps the sequence running independently of the player object.
            GameObject runner = new GameObject($"{Guid} Runner");
            // The runner survives scene loads, so the same controller keeps its state from level
            // to level.
            UnityEngine.Object.DontDestroyOnLoad(runner);
            runner.hideFlags = HideFlags.HideAndDontSave;
            runner.AddComponent<SacrificeController>();

            Log.LogInfo($"{Name} {Version} loaded.");
        }

        /// <summary>
        /// Each segment is trimmed and empty ones are dropped, so "a|| b " yields a and b. It
        /// returns null when nothing remains, and Sacrifice then sends no last words. The integer
        /// Random.Range excludes its upper bound, so every index can be picked.
        /// </summary>
        internal static string RandomLine()
        {
            string[] lines = FinalLines.Value
                .Split('|')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .ToArray();
            return lines.Length > 0 ? lines[UnityEngine.Random.Range(0, lines.Length)] : null;
        }
    }

    /// <summary>
    /// Watches for the local player standing behind an enemy and runs the whole sacrifice sequence.
    /// </summary>
    public class SacrificeController : MonoBehaviour
    {
        /// <summary>
        /// These accessors read the game's private fields by name. They are resolved once, when the
        /// class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Enemy, EnemyHealth> HealthOf =
            AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");
        private static readonly AccessTools.FieldRef<Enemy, EnemyRigidbody> BodyOf =
            AccessTools.FieldRefAccess<Enemy, EnemyRigidbody>("Rigidbody");
        private static readonly AccessTools.FieldRef<EnemyHealth, bool> IsDead =
            AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabled =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSet =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");

        /// <summary>
        /// The enemy the prompt is shown for. It is recomputed every Update and read by OnGUI.
        /// </summary>
        private Enemy target;
        /// <summary>
        /// Non-null while a sacrifice is running. It blocks scanning and the prompt, and
        /// FixedUpdate uses it to place the player.
        /// </summary>
        private Enemy latchedTo;
        /// <summary>
        /// Counts down to the next full search, so EnemyGetNearest runs at most once every 0.1
        /// seconds.
        /// </summary>
        private float scanTimer;
        private GUIStyle style;
        /// <summary>
        /// The result of the last full search. Between searches, only IsBehind is rechecked on it.
        /// </summary>
        private Enemy lastCandidate;

        /// <summary>
        /// Returns null when there is no controller or avatar, or when the avatar is disabled or
        /// marked dead. Callers treat all of these cases as having no player.
        /// </summary>
        private static PlayerAvatar LocalPlayer()
        {
            PlayerController pc = PlayerController.instance;
            PlayerAvatar avatar = pc != null ? pc.playerAvatarScript : null;
            if (avatar == null || IsDisabled(avatar) || DeadSet(avatar)) return null;
            return avatar;
        }

        private void Update()
        {
            // Clearing target first means any early return hides the prompt for that frame.
            target = null;
            if (!Plugin.Enabled.Value || latchedTo != null) return;

            PlayerAvatar me = LocalPlayer();
            if (me == null || !SemiFunc.RunIsLevel()) return;

            scanTimer -= Time.deltaTime;
            Enemy candidate = null;
            if (scanTimer <= 0f)
            {
                scanTimer = 0.1f;
                candidate = FindEnemyBehind(me);
                lastCandidate = candidate;
            }
            else
            {
                // Between searches, the cached enemy is kept only while IsBehind still holds. A
                // different enemy is not noticed until the next full search, up to 0.1 s later.
                candidate = lastCandidate != null && IsBehind(me, lastCandidate) ? lastCandidate : null;
            }

            target = candidate;
            // StartCoroutine runs Sacrifice up to its first yield at once, so latchedTo is already
            // set and the next Update returns early. This prevents a second sacrifice from
            // starting.
            if (target != null && SemiFunc.InputDown(InputKey.Interact))
                StartCoroutine(Sacrifice(me, target));
        }

        /// <summary>
        /// Only the single enemy returned by EnemyGetNearest is tested. If it fails IsBehind, no
        /// other enemy in range is tried.
        /// </summary>
        private static Enemy FindEnemyBehind(PlayerAvatar me)
        {
            Enemy best = SemiFunc.EnemyGetNearest(me.transform.position, Plugin.PromptRange.Value, true);
            return best != null && IsBehind(me, best) ? best : null;
        }

        /// <summary>
        /// An enemy without an EnemyHealth counts as alive. A destroyed or inactive enemy does not.
        /// </summary>
        private static bool IsAlive(Enemy enemy)
        {
            if (enemy == null || !enemy.isActiveAndEnabled) return false;
            EnemyHealth health = HealthOf(enemy);
            return health == null || !IsDead(health);
        }

        /// <summary>
        /// Facing is taken from the enemy rigidbody's transform when there is one. Otherwise it
        /// falls back to CenterTransform, then to the enemy's own transform.
        /// </summary>
        private static Transform Body(Enemy enemy)
        {
            EnemyRigidbody rb = BodyOf(enemy);
            if (rb != null) return rb.transform;
            return enemy.CenterTransform != null ? enemy.CenterTransform : enemy.transform;
        }

        private static Vector3 Center(Enemy enemy)
        {
            return enemy.CenterTransform != null ? enemy.CenterTransform.position : Body(enemy).position;
        }

        /// <summary>
        /// Distance and angle are both measured on the horizontal plane, and the range check allows
        /// 0.5 m beyond PromptRange. Example with BehindAngle 120: standing straight behind gives 0
        /// degrees between -forward and toMe, which passes. Standing at the enemy's side gives 90
        /// degrees, which is over 60 and fails.
        /// </summary>
        private static bool IsBehind(PlayerAvatar me, Enemy enemy)
        {
            if (!IsAlive(enemy)) return false;

            Vector3 toMe = me.transform.position - Center(enemy);
            toMe.y = 0f;
            if (toMe.magnitude > Plugin.PromptRange.Value + 0.5f) return false;

            Vector3 forward = Body(enemy).forward;
            forward.y = 0f;
            // A facing that is nearly vertical, or a player at the enemy's center, leaves no
            // usable direction, so both count as not behind.
            if (forward.sqrMagnitude < 0.0001f || toMe.sqrMagnitude < 0.0001f) return false;

            return Vector3.Angle(-forward.normalized, toMe.normalized) <= Plugin.BehindAngle.Value / 2f;
        }

        /// <summary>
        /// Example with CountdownFrom 3 and 1.2 s per count: "Self destruct in 3" is sent at once,
        /// "2" at 1.2 s and "1" at 2.4 s. At 3.6 s the loop ends at n = 0 without a message and the
        /// last words are sent. The blast follows FinalLineSeconds later. With CountdownFrom 1,
        /// only the 1.2 s wait runs before the last words.
        /// </summary>
        private IEnumerator Sacrifice(PlayerAvatar me, Enemy enemy)
        {
            latchedTo = enemy;
            target = null;

            int from = Plugin.CountdownFrom.Value;
            float perCount = Plugin.SecondsPerCount.Value;

            // Sent as chat messages so everyone hears the countdown.
            me.ChatMessageSend($"Self destruct in {from}", null);

            float wait = perCount;
            for (int n = from - 1; n >= 0; n--)
            {
                while (wait > 0f)
                {
                    // Checked every frame. If the player dies or is disabled, or the enemy dies or
                    // is deactivated, the latch is released and nothing explodes.
                    if (!StillValid(me, enemy)) { Release(); yield break; }
                    wait -= Time.deltaTime;
                    yield return null;
                }

                if (n > 0) me.ChatMessageSend(n.ToString(), null);
                wait = perCount;
            }

            string lastWords = Plugin.RandomLine();
            if (lastWords != null) me.ChatMessageSend(lastWords, null);

            float lastWordsLeft = Plugin.FinalLineSeconds.Value;
            while (lastWordsLeft > 0f)
            {
                if (!StillValid(me, enemy)) { Release(); yield break; }
                lastWordsLeft -= Time.deltaTime;
                yield return null;
            }

            // The blast position is taken from the enemy's center at that moment, before the frame
            // yield that comes ahead of the player's death.
            Vector3 position = Center(enemy);
            SacrificeNetwork.SendExplosion(me, enemy, position);

            // Give the explosion a frame before the player dies.
            yield return null;
            // The player is only hurt if the captured avatar and its health still exist after that
            // frame.
            if (me != null && me.playerHealth != null)
            {
                me.playerHealth.InvincibleSet(0f);
                me.playerHealth.Hurt(9999, false, -1, false);
            }
            // Release also runs on this path, so the controller goes back to scanning whether or
            // not the player died.
            Release();
        }

        /// <summary>
        /// Repeats LocalPlayer's checks on the avatar captured when the sacrifice started, and adds
        /// a check that the enemy is alive.
        /// </summary>
        private bool StillValid(PlayerAvatar me, Enemy enemy)
        {
            if (me == null || IsDisabled(me) || DeadSet(me)) return false;
            if (!IsAlive(enemy)) return false;

            return true;
        }

        private void Release()
        {
            latchedTo = null;
        }

        /// <summary>
        /// Every physics step while latched, the rigidbody is moved to a point LatchDistance behind
        /// the enemy and 0.6 m below its center, and its velocity is zeroed. Example: with the
        /// center at (0, 1.5, 0), facing +z, and a distance of 0.9, the goal is (0, 0.9, -0.9).
        /// InputDisable and Kinematic are reissued for 0.2 s on every step and stop being reissued
        /// once latchedTo is cleared.
        /// </summary>
        private void FixedUpdate()
        {
            if (latchedTo == null) return;

            PlayerController pc = PlayerController.instance;
            if (pc == null || pc.rb == null) return;

            Vector3 forward = Body(latchedTo).forward;
            forward.y = 0f;
            // If the facing is vertical, world forward is used instead, so the goal is never
            // computed from a zero vector.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;

            Vector3 goal = Center(latchedTo) - forward * Plugin.LatchDistance.Value;
            goal.y = Center(latchedTo).y - 0.6f;

            pc.InputDisable(0.2f);
            pc.Kinematic(0.2f);
            pc.rb.MovePosition(goal);
            pc.rb.linearVelocity = Vector3.zero;
        }

        private void OnGUI()
        {
            if (target == null || latchedTo != null) return;
            // The style is built inside OnGUI because GUI.skin can only be used there. The font
            // scales with the screen: a height of 1080 gives 36, and it never goes below 18.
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

            // The band spans the full width, from 62% to 70% of the screen height.
            Rect rect = new Rect(0f, Screen.height * 0.62f, Screen.width, Screen.height * 0.08f);
            Color old = style.normal.textColor;
            // A black copy of the text is drawn first, offset by 2 px, as a shadow. The colour is
            // then restored, so the cached style keeps its orange.
            style.normal.textColor = Color.black;
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), Plugin.PromptText.Value, style);
            style.normal.textColor = old;
            GUI.Label(rect, Plugin.PromptText.Value, style);
        }
    }
}
