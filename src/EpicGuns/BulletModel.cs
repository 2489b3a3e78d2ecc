/*
 * Turns a cloned ammo projectile into a small capsule bullet with a glowing trail.
 * ReplaceBoltVisual takes one material from a MeshRenderer and one from any other renderer, hides
 * every original renderer, then builds a capsule child and a TrailRenderer from copies of those
 * materials. BulletTracerController, added last, applies the tracer lifetime, width and on/off
 * values from EpicGunsConfig again on Awake and on each OnEnable. Material properties are set only
 * when the shader declares them, so either the _Color or the _BaseColor naming takes effect.
 */
using UnityEngine;

namespace EpicGuns;

internal static class BulletModel
{
    internal static void ReplaceBoltVisual(GameObject projectile)
    {
        // In batch mode, where nothing is drawn, the projectile is left exactly as cloned.
        if (Application.isBatchMode) return;
        var renderers = projectile.GetComponentsInChildren<Renderer>(true);
        Material brass = null;
        Material iron = null;
        // Renderer order from GetComponentsInChildren decides the sources: the first MeshRenderer
        // with a material becomes the bullet base, and the first non-mesh renderer with one
        // becomes the tracer base.
        foreach (var renderer in renderers) {
            if (brass == null && renderer is MeshRenderer && renderer.sharedMaterial != null) brass = renderer.sharedMaterial;
            if (iron == null && !(renderer is MeshRenderer) && renderer.sharedMaterial != null) iron = renderer.sharedMaterial;
        }
        // Every original renderer is hidden, including those on inactive children. If no
        // MeshRenderer material was found, the method returns here and leaves an invisible
        // projectile with no trail.
        foreach (var renderer in renderers) renderer.enabled = false;
        if (brass == null) return;

        // Copying an existing material keeps its shader, so the guarded setters below change only
        // the properties that this shader has.
        var bullet = new Material(brass) { name = "EpicGuns_Brass" };
        SetColor(bullet, "_Color", new Color(0.64f, 0.31f, 0.055f, 1f));
        SetColor(bullet, "_BaseColor", new Color(0.64f, 0.31f, 0.055f, 1f));
        SetFloat(bullet, "_Metallic", 0.72f);
        SetFloat(bullet, "_Glossiness", 0.5f);

        var visual = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        visual.name = "EpicGuns_45ACP_BulletVisual";
        visual.transform.SetParent(projectile.transform, false);
        visual.transform.localPosition = Vector3.zero;
        // The capsule primitive is 2 units tall along local Y, so a 90° X rotation lays it along
        // the projectile's forward Z. The scale gives about 0.009 m of width and 0.048 m of
        // length.
        visual.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        visual.transform.localScale = new Vector3(0.009f, 0.024f, 0.009f);
        visual.layer = projectile.layer;
        var collider = visual.GetComponent<Collider>();
        // The primitive comes with its own collider. Removing it at once keeps the visual from
        // adding a second collision shape to the projectile prefab.
        if (collider != null) Object.DestroyImmediate(collider);
        visual.GetComponent<Renderer>().sharedMaterial = bullet;

        // If no non-mesh material was found, the tracer is copied from the bullet's source
        // material instead.
        var tracer = new Material(iron != null ? iron : brass) { name = "EpicGuns_Tracer" };
        var orange = new Color(1f, 0.32f, 0.035f, 1f);
        SetColor(tracer, "_Color", orange);
        SetColor(tracer, "_BaseColor", orange);
        // Scaling the emission by 3.4 pushes the red channel to 3.4, above 1. The _EMISSION
        // keyword must be on for shaders that gate emission behind it.
        SetColor(tracer, "_EmissionColor", orange * 3.4f);
        tracer.EnableKeyword("_EMISSION");
        SetFloat(tracer, "_Metallic", 0f);
        SetFloat(tracer, "_Glossiness", 0.85f);

        // The trail tapers from the configured width down to 0.001 m and fades to zero alpha, so
        // its tail vanishes.
        var trail = projectile.AddComponent<TrailRenderer>();
        trail.sharedMaterial = tracer;
        trail.time = EpicGunsConfig.TracerLifetime.Value;
        trail.startWidth = EpicGunsConfig.TracerWidth.Value;
        trail.endWidth = 0.001f;
        trail.minVertexDistance = 0.04f;
        trail.startColor = orange;
        trail.endColor = new Color(1f, 0.08f, 0f, 0f);
        trail.numCornerVertices = 2;
        trail.numCapVertices = 2;
        // These three values are the ones BulletTracerController applies again to each projectile
        // instance.
        trail.emitting = EpicGunsConfig.TracersEnabled.Value;
        projectile.AddComponent<BulletTracerController>();
    }

    /// <summary>
    /// A property the shader lacks is skipped silently, not created.
    /// </summary>
    private static void SetColor(Material material, string property, Color value) { if (material.HasProperty(property)) material.SetColor(property, value); }
    private static void SetFloat(Material material, string property, float value) { if (material.HasProperty(property)) material.SetFloat(property, value); }
}

/// <summary>
/// Applies tracer config changes to a projectile when it is created and whenever it is enabled
/// again.
/// </summary>
internal sealed class BulletTracerController : MonoBehaviour
{
    private TrailRenderer _trail;
    private void Awake() { _trail = GetComponent<TrailRenderer>(); ApplySettings(); }
    private void OnEnable()
    {
        if (_trail == null) _trail = GetComponent<TrailRenderer>();
        // Clearing old trail points stops a re-enabled projectile from drawing a streak from where
        // it last was.
        if (_trail != null) _trail.Clear();
        ApplySettings();
    }
    /// <summary>
    /// Reads the config at call time, so a changed setting reaches a projectile only on its next
    /// Awake or OnEnable. End width and colours are not applied again.
    /// </summary>
    private void ApplySettings()
    {
        if (_trail == null) return;
        _trail.time = EpicGunsConfig.TracerLifetime.Value;
        _trail.startWidth = EpicGunsConfig.TracerWidth.Value;
        _trail.emitting = EpicGunsConfig.TracersEnabled.Value;
    }
}
