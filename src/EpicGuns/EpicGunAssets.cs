/*
 * Finds and loads image and WAV files from an assets folder. Initialize must run first to record
 * the folder beside the plugin DLL; ResolvePath tries that folder, then a fixed folder under the
 * BepInEx plugin path. LoadSprite decodes image bytes into a centred sprite, and LoadWave walks
 * RIFF chunks by hand to build an AudioClip from 16-bit PCM. Both return null in batch mode or on
 * failure, so callers go on without the asset.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace EpicGuns;

/// <summary>Loads item sprites and audio from files shipped beside the plugin.</summary>
internal static class EpicGunAssets
{
    /// <summary>
    /// Null until Initialize runs; ResolvePath then falls back to the fixed plugin-path folder.
    /// </summary>
    private static string _assetDirectory;

    internal static void Initialize(string pluginLocation, ManualLogSource logger)
    {
        // GetDirectoryName returns null for a root path, and in that case the BepInEx plugin
        // folder is used instead.
        _assetDirectory = Path.Combine(Path.GetDirectoryName(pluginLocation) ?? Paths.PluginPath, "assets");
        logger.LogInfo($"EpicGuns asset directory: {_assetDirectory}");
    }

    internal static Sprite LoadSprite(string fileName)
    {
        if (Application.isBatchMode) return null;
        // Any exception yields null without logging, unlike LoadWave, which logs its failures.
        try {
            string path = ResolvePath(fileName);
            if (path == null) return null;
            byte[] bytes = File.ReadAllBytes(path);
            // The 2×2 size is a placeholder, because LoadImage resizes the texture to the decoded
            // image. A failed decode destroys the texture, so no empty texture is left behind.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "EpicGuns_" + Path.GetFileNameWithoutExtension(fileName) };
            if (!ImageConversion.LoadImage(texture, bytes, false)) { UnityEngine.Object.Destroy(texture); return null; }
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // The pivot is at the centre, with 100 pixels per world unit.
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        } catch { return null; }
    }

    internal static AudioClip LoadWave(string fileName, string clipName, ManualLogSource logger)
    {
        if (Application.isBatchMode) return null;
        string path = ResolvePath(fileName);
        if (path == null) { logger.LogWarning($"Missing EpicGuns audio asset: {fileName}"); return null; }
        try {
            using var file = File.OpenRead(path);
            using var reader = new BinaryReader(file);
            if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not RIFF");
            // Skips the RIFF size field; chunk bounds come from the file length instead.
            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not WAVE");
            short format = 0, channels = 0, bits = 0; int sampleRate = 0; byte[] data = null;
            // Each chunk needs 8 header bytes, a 4-character id and a 32-bit size, so the loop
            // stops when fewer remain.
            while (file.Position + 8 <= file.Length) {
                // The size is read as unsigned, and a pad byte is added when it is odd. For
                // example, a 17-byte chunk moves the next header 18 bytes on.
                string id = new string(reader.ReadChars(4)); int size = reader.ReadInt32(); long next = file.Position + (uint)size + (size & 1);
                // Reads format, channels and sample rate, skips byte rate and block align, then
                // reads bits per sample. Extra format bytes are skipped by the repositioning
                // below.
                if (id == "fmt ") { format = reader.ReadInt16(); channels = reader.ReadInt16(); sampleRate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt16(); bits = reader.ReadInt16(); }
                else if (id == "data") data = reader.ReadBytes(size);
                // Clamping to the file length makes a truncated final chunk end the loop instead
                // of seeking past the end.
                file.Position = Math.Min(next, file.Length);
            }
            // Only uncompressed PCM (format 1) at 16 bits and at least 8000 Hz is accepted.
            if (format != 1 || channels < 1 || sampleRate < 8000 || bits != 16 || data == null) throw new InvalidDataException("Expected 16-bit PCM WAV");
            int samples = data.Length / 2; var values = new float[samples];
            // Decodes little-endian 16-bit samples into [-1, 1): bytes 0x00 0x80 give -32768,
            // which becomes -1.0. An odd trailing byte is dropped.
            for (int i = 0; i < samples; i++) { short sample = (short)(data[i * 2] | (data[i * 2 + 1] << 8)); values[i] = sample / 32768f; }
            // The clip length is given in frames, total samples divided by channels. The data
            // stays interleaved, as SetData expects.
            var clip = AudioClip.Create(clipName, samples / channels, channels, sampleRate, false);
            clip.SetData(values, 0);
            logger.LogInfo($"Loaded EpicGuns pistol report from {path}");
            return clip;
        } catch (Exception exception) { logger.LogWarning($"Could not load EpicGuns audio: {exception.Message}"); return null; }
    }

    /// <summary>
    /// Returns the first existing candidate path, or null when neither file exists.
    /// </summary>
    private static string ResolvePath(string fileName)
    {
        if (!string.IsNullOrEmpty(_assetDirectory)) { string path = Path.Combine(_assetDirectory, fileName); if (File.Exists(path)) return path; }
        string adjacent = Path.Combine(Paths.PluginPath, "EpicGuns", "assets", fileName);
        return File.Exists(adjacent) ? adjacent : null;
    }
}
