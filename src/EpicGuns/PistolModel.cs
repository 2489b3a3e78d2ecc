/*
 * Replaces the crossbow look of a firearm prefab with a 1911 pistol built from boxes and
 * cylinders, then fits that prefab with a guard component. ReplaceCrossbowVisual takes a mesh
 * material from the crossbow, hides every renderer it found and hangs a new model root under the
 * "attach" child. It builds the parts from materials derived from that source through LongGunModel
 * helpers. Last, it hands the model and the hidden renderers to FirearmVisualSafety. Each time an
 * instance is enabled, that component shows either the model or the crossbow renderers, never
 * both.
 */
using BepInEx.Logging;
using UnityEngine;

namespace EpicGuns;

/// <summary>Builds the 1911 from primitives in place of the crossbow's look, barrel along +z.</summary>
internal static class PistolModel
{
    internal static void ReplaceCrossbowVisual(GameObject prefab, ManualLogSource logger)
    {
        // In batch mode nothing is hidden or built, so the prefab keeps the plain crossbow, as the
        // model tests expect on a server.
        if (Application.isBatchMode) return;
        // Inactive children are included. The source is the first MeshRenderer with a shared
        // material, and it becomes the base for the three derived materials.
        Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true); Material? source = null;
        foreach (Renderer renderer in renderers) if (renderer is MeshRenderer && renderer.sharedMaterial != null) { source = renderer.sharedMaterial; break; }
        // Bailing out before any renderer is disabled leaves the crossbow fully visible rather
        // than leaving an invisible weapon.
        if (source == null) { logger.LogWarning("No mesh material for the 1911; keeping the crossbow model."); return; }
        // The renderers are gathered and hidden before the model exists, so the model's own
        // renderers are never in this array and stay on.
        foreach (Renderer renderer in renderers) renderer.enabled = false;
        Transform anchor = prefab.transform;
        // The model hangs under the first transform named "attach"; if there is none, it falls
        // back to the prefab root.
        foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true)) if (child.name == "attach") { anchor = child; break; }
        // With worldPositionStays false, the offset and every part position below are local to the
        // anchor.
        GameObject root = new("EpicGuns_1911_Model"); root.transform.SetParent(anchor, false); root.transform.localPosition = new Vector3(0f, .05f, .02f);

        Material steel = LongGunModel.Mat(source, "BluedSteel", new Color(.09f, .11f, .13f), .8f);
        Material dark = LongGunModel.Mat(source, "DarkMetal", new Color(.025f, .03f, .035f), .5f);
        Material wood = LongGunModel.Mat(source, "Walnut", new Color(.27f, .105f, .035f), .05f);
        Transform t = root.transform;
        LongGunModel.Box(t, "Frame", 0f, .012f, .02f, .028f, .026f, .15f, steel);
        LongGunModel.Box(t, "Slide", 0f, .040f, .03f, .030f, .030f, .20f, steel);
        LongGunModel.Cylinder(t, "Barrel", 0f, .040f, .135f, .018f, .014f, dark);
        LongGunModel.Cylinder(t, "Bore", 0f, .040f, .143f, .011f, .001f, dark);
        // The loop runs for side -1 and 1 only, giving two mirrored grip panels at x = -.016 and
        // +.016, named "GripPanel-1" and "GripPanel1".
        for (int side = -1; side <= 1; side += 2) LongGunModel.Box(t, "GripPanel" + side, side * .016f, -.035f, -.045f, .005f, .085f, .038f, wood, -18f);
        LongGunModel.Box(t, "Trigger", 0f, -.010f, .015f, .006f, .020f, .006f, dark, -10f);
        LongGunModel.Box(t, "TriggerGuard", 0f, -.024f, .030f, .006f, .005f, .050f, steel);
        LongGunModel.Box(t, "Hammer", 0f, .050f, -.074f, .008f, .016f, .010f, dark, -25f);
        LongGunModel.Box(t, "FrontSight", 0f, .058f, .120f, .005f, .008f, .008f, dark);
        LongGunModel.Box(t, "RearSight", 0f, .058f, -.060f, .020f, .009f, .008f, dark);
        LongGunModel.Box(t, "MagazineBase", 0f, -.080f, -.060f, .030f, .008f, .045f, dark, -18f);
        // This receives the same array that was hidden above, so the guard toggles only the
        // crossbow's renderers and never the model's.
        prefab.AddComponent<FirearmVisualSafety>().Configure(root, renderers, logger);
    }
}

/// <summary>Keeps a firearm's crossbow renderers off while its model is there, and turns them back on if the model is gone.</summary>
internal sealed class FirearmVisualSafety : MonoBehaviour
{
    /// <summary>
    /// Static, so every instance logs through whichever logger was passed to Configure last.
    /// </summary>
    private static ManualLogSource? _logger;
    /// <summary>
    /// Serialized, so an instantiated copy of the prefab carries its own reference, remapped by
    /// Unity to the copy's model.
    /// </summary>
    [SerializeField] private GameObject? _model;
    [SerializeField] private Renderer[]? _renderers;

    internal void Configure(GameObject model, Renderer[] renderers, ManualLogSource logger) { _model = model; _renderers = renderers; _logger = logger; }

    /// <summary>
    /// Runs on every enable, including for copies, so a copy whose model was destroyed falls back
    /// to the crossbow the next time it is activated.
    /// </summary>
    private void OnEnable()
    {
        // Unity's overloaded equality makes a destroyed model compare equal to null here.
        bool hasModel = _model != null;
        // Null or destroyed entries are skipped. The crossbow is on exactly when there is no
        // model.
        foreach (Renderer renderer in _renderers!) if (renderer != null) renderer.enabled = !hasModel;
        if (!hasModel) _logger?.LogWarning($"EpicGuns model missing on {name}; showing the crossbow model instead.");
    }
}
