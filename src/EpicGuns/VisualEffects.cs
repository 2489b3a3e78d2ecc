/*
 * Gives flaming pellets a fire look. Configure, called once on the projectile prefab, swaps its
 * tracer component for this one. Start runs on each spawned pellet: it turns off the trail, and
 * when flames are enabled it builds a shared additive material with a soft round texture, restyles
 * the trail, and adds a small child particle system of fading yellow-to-red wisps. Both steps
 * return early in batch mode.
 */
using UnityEngine;

namespace EpicGuns
{
    internal sealed class FlamePelletVisual : MonoBehaviour
    {
        /// <summary>
        /// The material is built once and shared by all pellets, including their trails and
        /// particle renderers.
        /// </summary>
        private static Material _flameMaterial;

        internal static void Configure(GameObject projectile)
        {
            // This class creates UnityEngine.Material and cannot run in a graphics-less dedicated
            // server. Return before touching scene objects or Unity graphics APIs in that case.
            if (Application.isBatchMode) return;
            var bolt = projectile.GetComponent<BulletTracerController>();
            // The tracer is removed immediately, so every copy cloned from this prefab carries
            // only the flame visual.
            if (bolt != null) Object.DestroyImmediate(bolt);
            projectile.AddComponent<FlamePelletVisual>();
        }

        private void Start()
        {
            if (Application.isBatchMode) return;
            var trail = GetComponent<TrailRenderer>();
            // The trail is switched off first, so with flames disabled the pellet shows no trail
            // at all.
            if (trail != null) trail.emitting = false;
            if (!LongGunConfig.Flames.Value) return;
            if (_flameMaterial == null)
            {
                var shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
                // If neither shader exists, the pellet stays without a trail or wisps.
                if (shader == null) return;
                _flameMaterial = new Material(shader);
                var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        // This is the distance from the texture center, scaled so the edge is
                        // about 1. A center pixel gives 0.044 and alpha 0.914. Corners exceed 1
                        // and are fully transparent.
                        float distance = new Vector2((x - 15.5f) / 16f, (y - 15.5f) / 16f).magnitude;
                        float alpha = Mathf.Pow(Mathf.Clamp01(1f - distance), 2f);
                        texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                    }
                }
                texture.Apply();
                _flameMaterial.mainTexture = texture;
            }
            if (trail != null)
            {
                // Swap the projectile's normal bullet texture for an additive flame core.
                trail.sharedMaterial = _flameMaterial; trail.time = LongGunConfig.FlameLifetime.Value;
                trail.startWidth = LongGunConfig.FlameWidth.Value; trail.endWidth = .008f;
                trail.startColor = new Color(1f, .8f, .2f, 1f); trail.endColor = new Color(1f, .1f, 0f, 0f); trail.emitting = true;
            }
            var wispObject = new GameObject("FlameWisps");
            wispObject.transform.SetParent(transform, false);
            var particles = wispObject.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before its modules are set, then started again
            // at the end.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.startLifetime = 0.18f;
            main.startSpeed = 0.7f;
            main.startSize = LongGunConfig.FlameWidth.Value * 1.3f;
            main.maxParticles = 16;
            // World space leaves the wisps behind as the pellet moves, so they form a short fiery
            // wake.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = new Color(1f, .42f, .035f, .8f);
            var emission = particles.emission;
            emission.rateOverTime = 35f;
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.025f;
            var color = particles.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.yellow, 0f), new GradientColorKey(Color.red, 1f) },
                new[] { new GradientAlphaKey(.9f, 0f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = _flameMaterial;
            particles.Play();
        }
    }
}
