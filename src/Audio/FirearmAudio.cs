/*
 * Registers local firearm sound effects as networked prefabs, and plays the right clip when one of
 * them is spawned. Initialize binds the pump settings and loads the two pump clips. RegisterPump
 * then turns them into effect lists through Create. Spawning an effect runs FirearmSound.Start,
 * which picks a clip and volume from Kind and plays a 3D AudioSource. TimedDestruction removes the
 * object after two seconds. Initialize must run before any pump sound spawns, because Start reads
 * PumpEnabled and PumpVolume with null-forgiving access.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace EpicGuns;

internal enum FirearmSoundKind { Pistol, Shotgun, Rifle, PumpOpen, PumpClose }

internal static class FirearmAudio
{
    internal static AudioClip? PumpOpenClip, PumpCloseClip;
    internal static EffectList? PumpOpenEffect, PumpCloseEffect;
    internal static ConfigEntry<float>? PumpVolume;
    internal static ConfigEntry<bool>? PumpEnabled;

    internal static void Initialize(EpicGunsPlugin plugin, ManualLogSource logger)
    {
        PumpVolume = plugin.Config.Bind("Audio", "PumpVolume", 0.7f, new ConfigDescription("Local volume of the Pump Action's two-part reload sound.", new AcceptableValueRange<float>(0f, 1f)));
        PumpEnabled = plugin.Config.Bind("Audio", "PumpSoundEnabled", true, "Local pump cycling sounds at reload start and completion.");
        PumpOpenClip = EpicGunAssets.LoadWave("pump_open.wav", "EpicGuns_PumpOpen", logger);
        PumpCloseClip = EpicGunAssets.LoadWave("pump_close.wav", "EpicGuns_PumpClose", logger);
    }

    internal static void RegisterPump() { PumpOpenEffect = Create("EpicGuns_Pump_OpenSound", FirearmSoundKind.PumpOpen); PumpCloseEffect = Create("EpicGuns_Pump_CloseSound", FirearmSoundKind.PumpClose); }
    /// <summary>
    /// Builds an invisible, non-solid carrier prefab whose only job is to play a sound for the
    /// given kind, and wraps it in a one-entry effect list.
    /// </summary>
    internal static EffectList Create(string name, FirearmSoundKind kind)
    {
        GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(name);
        Object.DestroyImmediate(prefab.GetComponent<Collider>());
        Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
        Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
        // Marked non-persistent so spawned sound objects are not kept in the saved world.
        prefab.GetComponent<ZNetView>().m_persistent = false;
        prefab.AddComponent<FirearmSound>().Kind = kind;
        // Triggered on Awake, the object destroys itself after two seconds, and any clip still
        // playing on it stops then.
        TimedDestruction timed = prefab.AddComponent<TimedDestruction>();
        timed.m_timeout = 2f;
        timed.m_triggerOnAwake = true;
        PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        return new EffectList { m_effectPrefabs = [new EffectList.EffectData { m_prefab = prefab, m_enabled = true }] };
    }
}

internal sealed class FirearmSound : MonoBehaviour
{
    public FirearmSoundKind Kind;
    private void Start()
    {
        // Headless batch-mode processes, such as dedicated servers, play nothing.
        if (Application.isBatchMode) return;
        AudioClip? clip; float volume;
        switch (Kind)
        {
            case FirearmSoundKind.Pistol: clip = EpicGunsPlugin.GunshotClip; volume = EpicGunsConfig.ShotVolume!.Value; break;
            case FirearmSoundKind.Shotgun: clip = LongGuns.ShotgunClip; volume = LongGunConfig.Shotgun.Volume!.Value; break;
            case FirearmSoundKind.Rifle: clip = LongGuns.RifleClip; volume = LongGunConfig.Rifle.Volume!.Value; break;
            // Both PumpOpen and PumpClose land here, and disabling pump sounds silences both.
            default:
                if (!FirearmAudio.PumpEnabled!.Value) return;
                clip = Kind == FirearmSoundKind.PumpOpen ? FirearmAudio.PumpOpenClip : FirearmAudio.PumpCloseClip; volume = FirearmAudio.PumpVolume!.Value; break;
        }
        // A clip is null when its load failed, and the sound is then skipped.
        if (clip == null) return;
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.clip = clip; source.volume = volume; source.pitch = Random.Range(0.98f, 1.02f);
        // This test relies on enum order: the pump kinds come after the three gun kinds, so pump
        // sounds fade out by 25 m and gunshots by 100 m.
        source.spatialBlend = 1f; source.minDistance = 5f; source.maxDistance = Kind >= FirearmSoundKind.PumpOpen ? 25f : 100f;
        source.rolloffMode = AudioRolloffMode.Logarithmic; source.dopplerLevel = 0f; source.Play();
    }
}
