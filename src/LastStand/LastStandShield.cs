using UnityEngine;

namespace Landafen.LastStand
{
    // The shield: a see-through blue sphere around the revived player, so everyone can
    // see it. For the player being revived it is drawn around the camera, which is
    // roughly where their own body appears to be.
    public class LastStandShield : MonoBehaviour
    {
        private static readonly Color ShieldColor = new Color(0.35f, 0.85f, 1f);

        private PlayerAvatar player;
        private bool local;
        private float duration;
        private float timeLeft;
        private Material material;

        /// <summary>
        /// Each player has at most one shield. A repeated call restarts the existing one with the
        /// new time instead of adding a second.
        /// </summary>
        public static void Attach(PlayerAvatar player, float seconds)
        {
            foreach (LastStandShield existing in FindObjectsByType<LastStandShield>(FindObjectsSortMode.None))
            {
                if (existing.player == player)
                {
                    existing.Restart(seconds);
                    return;
                }
            }

            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "Last Stand Shield";
            // The collider is removed so the sphere never blocks or pushes anything.
            Object.Destroy(go.GetComponent<Collider>());

            LastStandShield shield = go.AddComponent<LastStandShield>();
            shield.player = player;
            shield.local = Fields.IsMine(player);
            shield.material = MakeMaterial(go.GetComponent<Renderer>());
            shield.Restart(seconds);
            // Run once right away so the shield is placed and coloured before it is first drawn.
            shield.LateUpdate();
        }

        private void Restart(float seconds)
        {
            // The 0.1-second minimum keeps the duration above zero, because the fade divides by
            // it. A request of 0 seconds gives a 0.1-second shield.
            duration = Mathf.Max(0.1f, seconds);
            timeLeft = duration;
        }

        // Uses the first of these see-through shaders that exists, falling back to the
        // primitive's own material, and turns shadows off.
        private static Material MakeMaterial(Renderer renderer)
        {
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default")
                ?? Shader.Find("Unlit/Transparent");

            // Either way the material is owned by this shield and destroyed in OnDestroy.
            Material material = shader != null ? new Material(shader) : renderer.material;
            renderer.material = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return material;
        }

        private void LateUpdate()
        {
            timeLeft -= Time.deltaTime;
            if (player == null || timeLeft <= 0f || Fields.DeadSet(player))
            {
                Destroy(gameObject);
                return;
            }

            Camera camera = Camera.main;

            if (local && camera != null)
            {
                transform.position = camera.transform.position;
                transform.localScale = Vector3.one * 1.4f;
            }
            else
            {
                Transform body = player.playerAvatarVisuals != null
                    ? player.playerAvatarVisuals.transform
                    : player.transform;
                transform.position = body.position + Vector3.up * 0.9f;
                transform.localScale = Vector3.one * 2.2f;
            }

            // The fade falls linearly from 1 to 0. For example, halfway through a 5-second shield
            // it is 0.5.
            float fade = timeLeft / duration;
            // The pulse swings between 0.7 and 1.0.
            float pulse = 0.85f + 0.15f * Mathf.Sin(Time.time * 8f);

            // Flickers while it is about to run out, like every power-up ends.
            float flicker = timeLeft < 1f
                ? (Mathf.Sin(Time.time * 40f) > 0f ? 1f : 0.4f)
                : 1f;

            float alpha = Plugin.ShieldOpacity.Value * fade * pulse * flicker;

            // For the player being revived the bubble is wrapped around their own camera,
            // so it is drawn at half strength there.
            if (local)
            {
                alpha *= 0.5f;
            }

            Color color = ShieldColor;
            color.a = alpha;
            material.color = color;
        }

        private void OnDestroy()
        {
            if (material != null)
            {
                Destroy(material);
            }
        }
    }
}
