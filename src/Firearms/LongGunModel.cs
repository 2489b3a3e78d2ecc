/*
 * On clients, hides a long gun prefab's existing renderers and builds a new model from
 * collider-free primitives. Replace borrows a material from the first mesh renderer and tints
 * copies of it. It attaches a root under the "attach" child, or under the prefab itself. Next come
 * the shared receiver, stock and barrel parts, then either the rifle branch or the shotgun branch.
 * Finally the root and the hidden renderers go to FirearmVisualSafety. Box and Cylinder turn sizes
 * into transforms for Part.
 */
using BepInEx.Logging;
using UnityEngine;

namespace EpicGuns;

internal static class LongGunModel
{
    internal static void Replace(GameObject prefab, bool rifle, ManualLogSource logger)
    {
        if (Application.isBatchMode) return;
        Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true); Material? source = null;
        foreach (Renderer renderer in renderers) if (renderer is MeshRenderer && renderer.sharedMaterial != null) { source = renderer.sharedMaterial; break; }
        // Returning before any renderer is disabled keeps the original model visible.
        if (source == null) { logger.LogWarning("No mesh material for long gun; keeping fallback model."); return; }
        // The list includes inactive children, so every original renderer is hidden, not only the
        // active ones.
        foreach (Renderer renderer in renderers) renderer.enabled = false;
        Transform anchor = prefab.transform;
        // GetComponentsInChildren also returns the prefab's own transform, and the first transform
        // named "attach" wins.
        foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true)) if (child.name == "attach") { anchor = child; break; }
        GameObject root = new("EpicGuns_LongGun_Model"); root.transform.SetParent(anchor, false); root.transform.localPosition = new Vector3(0f, .08f, .03f);

        Material steel = Mat(source, "BluedSteel", new Color(.09f, .11f, .13f), .8f);
        Material dark = Mat(source, "DarkMetal", new Color(.025f, .03f, .035f), .5f);
        Material wood = Mat(source, "Walnut", new Color(.27f, .105f, .035f), .05f);
        Material brass = Mat(source, "BronzeFittings", new Color(.55f, .31f, .095f), .8f);
        Transform t = root.transform;
        // Box arguments are the centre x, y, z, then width, height and depth, then a material and
        // an optional tilt in degrees about X.
        Box(t, "Receiver", 0f, .035f, .07f, .064f, .085f, .24f, steel);
        Box(t, "TopCover", 0f, .084f, .065f, .058f, .020f, .23f, dark);
        Box(t, "EjectionPort", .033f, .051f, .10f, .003f, .035f, .075f, dark);
        Box(t, "Bolt", .035f, .050f, .08f, .003f, .022f, .036f, steel);
        if (rifle) Box(t, "ChargingHandle", 0f, .070f, -.064f, .076f, .012f, .019f, dark);
        else Box(t, "ChargingHandle", .050f, .045f, .065f, .035f, .013f, .016f, steel);
        Box(t, "Grip", 0f, -.055f, -.025f, .045f, .13f, .055f, rifle ? dark : wood, -17f);
        Box(t, "StockNeck", 0f, rifle ? .038f : .003f, -.10f, .043f, .059f, .13f, rifle ? dark : wood, rifle ? 0 : -8);
        Box(t, "Stock", 0f, rifle ? .008f : -.025f, -.23f, .059f, .11f, .22f, rifle ? dark : wood, rifle ? 0 : -8);
        Box(t, "ButtPad", 0f, rifle ? .008f : -.04f, -.342f, .064f, .12f, .016f, dark, rifle ? 0 : -8);
        Box(t, "Trigger", 0f, -.035f, .035f, .008f, .034f, .010f, brass, -15f);
        Box(t, "GuardFront", 0f, -.040f, .079f, .009f, .050f, .009f, steel, 12f);
        Box(t, "GuardBase", 0f, -.067f, .040f, .009f, .009f, .077f, steel);
        // The barrel is 0.40 long and centred at z 0.37, so it runs from 0.17 to 0.57, just behind
        // the crown at 0.575.
        Cylinder(t, "Barrel", 0f, .052f, .37f, .033f, .40f, steel);
        Cylinder(t, "MuzzleCrown", 0f, .052f, .575f, .038f, .015f, steel);
        Cylinder(t, "Bore", 0f, .052f, .584f, .025f, .001f, dark);
        if (!rifle)
        {
            Box(t, "FrontSight", 0f, .080f, .545f, .012f, .027f, .020f, brass);
            Box(t, "RearSight", 0f, .102f, -.012f, .032f, .020f, .014f, dark);
        }
        if (rifle)
        {
            Cylinder(t, "Handguard", 0f, .045f, .286f, .074f, .215f, dark);
            // Twelve thin rings spaced 0.017 apart run from z 0.190 to 0.377 along the handguard.
            for (int i = 0; i < 12; ++i) Cylinder(t, "HandguardRib" + i, 0f, .045f, .190f + i * .017f, .078f, .003f, steel);
            Box(t, "CarryHandleRear", 0f, .112f, -.015f, .029f, .054f, .022f, steel);
            Box(t, "CarryHandleFront", 0f, .110f, .118f, .026f, .050f, .022f, steel, -18f);
            Box(t, "CarryHandleBridge", 0f, .143f, .050f, .032f, .015f, .155f, steel);
            Box(t, "RearAperture", 0f, .155f, -.014f, .025f, .012f, .013f, dark);
            Box(t, "FrontTowerRear", 0f, .099f, .435f, .013f, .104f, .012f, steel, 20f);
            Box(t, "FrontTowerFront", 0f, .099f, .471f, .013f, .104f, .012f, steel, -20f);
            Box(t, "FrontPost", 0f, .153f, .453f, .009f, .024f, .014f, dark);
            Cylinder(t, "FlashHider", 0f, .052f, .585f, .037f, .038f, dark);
            for (int i = 0; i < 4; ++i) Box(t, "FlashHiderSlot" + i, .019f, .052f, .574f + i * .007f, .001f, .009f, .003f, steel);
            Box(t, "MagazineWell", 0f, -.035f, .120f, .055f, .048f, .091f, dark, 2f);
            for (int i = 0; i < 4; ++i)
            {
                // The segments step down and curve forward. Segment 0 sits at y -0.075, z 0.121
                // with no tilt. Segment 3 sits at y -0.186, z 0.1345 with a -9° tilt.
                float y = -.075f - i * .037f, z = .121f + i * i * .0015f;
                Box(t, "MagazineSegment" + i, 0f, y, z, .037f, .045f, .070f, steel, -i * 3f);
                // Side takes only -1 and 1, so the ribs sit at x ±0.020. Part names carry the
                // sign, as in "MagazineRib-10".
                for (int side = -1; side <= 1; side += 2) Box(t, "MagazineRib" + side + i, side * .020f, y, z, .003f, .037f, .009f, dark, -i * 3f);
            }
        }
        else
        {
            Cylinder(t, "MagazineTube", 0f, .003f, .32f, .034f, .30f, dark);
            Cylinder(t, "MagazineCap", 0f, .003f, .478f, .037f, .018f, brass);
            Cylinder(t, "Pump", 0f, .003f, .285f, .073f, .165f, wood);
            // Nine dark rings spaced 0.017 apart run from z 0.215 to 0.351 over the wooden pump.
            for (int i = 0; i < 9; ++i) Cylinder(t, "PumpRib" + i, 0f, .003f, .215f + i * .017f, .077f, .005f, dark);
            for (int side = -1; side <= 1; side += 2) Box(t, "PumpRail" + side, side * .025f, .010f, .175f, .008f, .012f, .18f, steel);
        }
        // Six brass pins, three on each side at x ±0.034, sit at z 0, 0.065 and 0.13.
        for (int side = -1; side <= 1; side += 2)
            for (int i = 0; i < 3; ++i) Part(t, "ReceiverPin", PrimitiveType.Sphere, new Vector3(side * .034f, .023f, i * .065f), new Vector3(.007f, .009f, .009f), Vector3.zero, brass);
        // An empty, unrendered transform placed below the barrel at z 0.25.
        GameObject gripSupport = new("EpicGuns_SupportGrip"); gripSupport.transform.SetParent(t, false); gripSupport.transform.localPosition = new Vector3(0f, -.036f, .25f);
        prefab.AddComponent<FirearmVisualSafety>().Configure(root, renderers, logger);
    }

    /// <summary>
    /// Copies the source material so the original is never modified. A white main texture makes the
    /// tint show unchanged. The colour is written to _Color and _BaseColor whenever the shader has
    /// them, and metallic and a fixed glossiness of 0.42 are set when present.
    /// </summary>
    internal static Material Mat(Material source, string name, Color color, float metal)
    {
        Material material = new(source) { name = "EpicGuns_" + name };
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
        foreach (string property in new[] { "_Color", "_BaseColor" }) if (material.HasProperty(property)) material.SetColor(property, color);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metal); if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .42f);
        return material;
    }
    internal static void Box(Transform t, string n, float x, float y, float z, float w, float h, float d, Material m, float angle = 0)
    { Part(t, n, PrimitiveType.Cube, new Vector3(x, y, z), new Vector3(w, h, d), new Vector3(angle, 0, 0), m); }
    /// <summary>
    /// Unity's cylinder primitive is two units tall along Y, so halving the Y scale gives the real
    /// length. A 90° turn about X lays it along Z.
    /// </summary>
    internal static void Cylinder(Transform t, string n, float x, float y, float z, float diameter, float length, Material m)
    { Part(t, n, PrimitiveType.Cylinder, new Vector3(x, y, z), new Vector3(diameter, length / 2f, diameter), new Vector3(90, 0, 0), m); }
    internal static GameObject Part(Transform parent, string name, PrimitiveType type, Vector3 position, Vector3 scale, Vector3 rotation, Material material)
    {
        GameObject result = GameObject.CreatePrimitive(type); result.name = name; result.transform.SetParent(parent, false);
        result.transform.localPosition = position; result.transform.localScale = scale; result.transform.localRotation = Quaternion.Euler(rotation);
        // The collider is removed so model parts never take part in physics, and the layer is
        // copied from the parent.
        result.layer = parent.gameObject.layer; Object.DestroyImmediate(result.GetComponent<Collider>()); result.GetComponent<Renderer>().sharedMaterial = material; return result;
    }
}
