/*
 * Stand-in for the engine's lights, cameras, particles, renderers and materials. Light,
 * ParticleSystem, Renderer (its bounds and its own material) and Material (keywords and colours)
 * only hold the values set on them (a system also knows whether it is playing); Camera.main is the
 * first live camera tagged "MainCamera", and WorldToViewportPoint projects through its field of
 * view; ColorUtility gives a colour's hex text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Material : Object
    {
        readonly HashSet<string> keywords = new();
        readonly Dictionary<string, Color> colors = new();

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : Color.black;
    }

    public class Renderer : Component
    {
        Material instance;

        public Bounds bounds { get; set; }
        // Each renderer gets its own material the first time it is read.
        public Material material { get => instance ??= new Material(); set => instance = value; }
    }

    public class MeshRenderer : Renderer { }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;

        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)
            .FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        // x and y run from 0 to 1 across the screen; z is the depth in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f) * local.z;
            if (MathF.Abs(halfHeight) < 1e-6f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(0.5f + local.x / (halfHeight * aspect) / 2f, 0.5f + local.y / halfHeight / 2f, local.z);
        }
    }

    public sealed class ParticleSystem : Component
    {
        bool looping;
        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }

        // A handle on the system, so setting loop on a copy writes through.
        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public bool loop { get => system.looping; set => system.looping = value; }
        }

        public MainModule main => new(this);

        public void Play(bool withChildren)
        {
            foreach (var s in Systems(withChildren)) s.isPlaying = s.isEmitting = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // Stopping emission leaves the live particles playing out; clearing ends them too.
            foreach (var s in Systems(withChildren))
            {
                s.isEmitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.isPlaying = false;
            }
        }

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }
}
