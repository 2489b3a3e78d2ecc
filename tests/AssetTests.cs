/*
 * Checks the WAV and PNG loaders. The shipped gunshot clip has the expected shape, and a stereo
 * 16-bit file beside the plugin loads. An 8-bit file, a non-RIFF file and a missing file each
 * return null and write their own log line. A file with a trailing chunk after the data still
 * loads without hanging.
 */
using BepInEx;
using BepInEx.Logging;

namespace EpicGuns.Tests;

public class AssetTests
{
    /// <summary>
    /// Builds a canonical 44-byte header followed by the data. Byte rate is rate × channels × bits
    /// / 8; for example, stereo 16-bit at 22050 Hz gives 88200 with a block align of 4, so 400 data
    /// bytes are 100 frames.
    /// </summary>
    private static byte[] Wave(short format, short channels, int rate, short bits, byte[] data)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8); writer.Write(36 + data.Length); writer.Write("WAVEfmt "u8); writer.Write(16);
        writer.Write(format); writer.Write(channels); writer.Write(rate); writer.Write(rate * channels * bits / 8); writer.Write((short)(channels * bits / 8)); writer.Write(bits);
        writer.Write("data"u8); writer.Write(data.Length); writer.Write(data);
        return stream.ToArray();
    }

    [Fact]
    public void WaveFilesLoadBesideThePluginOrFromThePluginFolderOnlyAs16BitPcm()
    {
        var shipped = EpicGunsPlugin.GunshotClip;
        // 2205 samples at 44100 Hz is a 0.05 s mono clip.
        Assert.Equal((1, 44100, 2205), (shipped.channels, shipped.frequency, shipped.samples));

        var folder = Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "EpicGuns", "assets")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "stereo.wav"), Wave(1, 2, 22050, 16, new byte[400]));
        File.WriteAllBytes(Path.Combine(folder, "8bit.wav"), Wave(1, 1, 22050, 8, new byte[100]));
        File.WriteAllText(Path.Combine(folder, "text.wav"), "not a sound at all");
        // A "LIST" chunk with a size of -8 follows the data. The load runs on a task with a
        // five-second limit, so a hang fails the test instead of stalling the run. 100 bytes of
        // 16-bit mono give 50 samples.
        File.WriteAllBytes(Path.Combine(folder, "trailing.wav"), [.. Wave(1, 1, 22050, 16, new byte[100]), .. "LIST"u8, .. BitConverter.GetBytes(-8)]);
        var logger = new ManualLogSource("EpicGuns");
        AudioClip stereo = null;
        // Capture collects console output, which is where the log lines asserted below appear.
        var log = TestGame.Capture(() =>
        {
            stereo = EpicGunAssets.LoadWave("stereo.wav", "Stereo", logger);
            Assert.Null(EpicGunAssets.LoadWave("8bit.wav", "EightBit", logger));
            Assert.Null(EpicGunAssets.LoadWave("text.wav", "Text", logger));
            Assert.Null(EpicGunAssets.LoadWave("missing.wav", "Missing", logger));
            var trailing = Task.Run(() => EpicGunAssets.LoadWave("trailing.wav", "Trailing", logger));
            Assert.True(trailing.Wait(TimeSpan.FromSeconds(5)) && trailing.Result.samples == 50);
        });
        Assert.Equal(("Stereo", 2, 22050, 100), (stereo.name, stereo.channels, stereo.frequency, stereo.samples));
        Assert.Contains("Could not load EpicGuns audio: Expected 16-bit PCM WAV", log);
        Assert.Contains("Could not load EpicGuns audio: Not RIFF", log);
        Assert.Contains("Missing EpicGuns audio asset: missing.wav", log);

        File.WriteAllText(Path.Combine(folder, "text.png"), "not an image");
        // Text that is not an image and a missing file both yield null rather than a sprite.
        Assert.Null(EpicGunAssets.LoadSprite("text.png"));
        Assert.Null(EpicGunAssets.LoadSprite("missing.png"));
    }
}
