/*
 * Builds a throwaway game folder holding one SideLoader pack, runs the example on it as a child
 * dotnet process, and checks the text it prints. The constructor lays out the pack before each
 * test, and Dispose deletes the folder afterwards. Tests that launch twice rely on what the first
 * launch left under BepInEx/cache. Settings reach the program only through a fastload.cfg written
 * before a launch and through the FASTLOAD_OFF variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Launches of the example on a game folder with one SideLoader pack, each launch in its own
// process, as the plug-in keeps static state.
public class PackTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps each test's pack, config and cache apart.
    /// </summary>
    private readonly string m_game = Path.Combine(Path.GetTempPath(), "fastload-" + Guid.NewGuid());

    public PackTests()
    {
        // 8x4 and 4x4 are DXT5 sizes, 2x2 is not; broken.png does not decode.
        Write("Texture2D/a.png", Image(8, 4));
        Write("Texture2D/Local/b.png", Image(4, 4));
        Write("Texture2D/c.png", Image(2, 2));
        Write("Texture2D/broken.png", "not a PNG"u8.ToArray());
        Write("Items/sword.xml", "<SL_Item><ItemID>1</ItemID><Name>Sword</Name></SL_Item>"u8.ToArray());
        Write("Recipes/sword.xml", "<SL_Recipe><UID>r1</UID><ResultItemID>1</ResultItemID></SL_Recipe>"u8.ToArray());
        Write("AssetBundles/models", "UnityFS and its contents"u8.ToArray());
        Write("AssetBundles/models.manifest", "ManifestFileVersion: 0"u8.ToArray());
        Write("AssetBundles/readme.txt", "not a bundle"u8.ToArray());
    }

    /// <summary>
    /// The folder is named SideLoader because that name is what the pack search looks for under the
    /// plug-in folder.
    /// </summary>
    private string Pack { get { return Path.Combine(m_game, "BepInEx", "plugins", "MyMod", "SideLoader"); } }
    private string Cache { get { return Path.Combine(m_game, "BepInEx", "cache"); } }

    [Fact]
    public void TexturesAreServedDecodedThenFromTheCache()
    {
        // The verify test shows that a, b and c are the three prepared; only a and b have DXT5
        // sizes, so there are two cache files.
        Assert.Matches(@"textures 3 prepared \(0 from cache, main thread waited \d+ ms\), 1 by SideLoader", Launch());
        Assert.Equal(2, CacheFiles().Length);
        File.Delete(Path.Combine(Pack, "Texture2D/Local/b.png"));
        // With b deleted, a comes from the cache and c is still prepared uncached, and b's cache
        // file is removed, leaving one.
        Assert.Matches(@"textures 2 prepared \(1 from cache, main thread waited \d+ ms\), 1 by SideLoader", Launch());
        Assert.Single(CacheFiles());
    }

    [Fact]
    public void SerializerTypesAreRecordedThenPreBuilt()
    {
        Assert.Contains("serializers 0 pre-built", Launch());
        string[] types = File.ReadAllLines(Path.Combine(Cache, "FastLoad.xmltypes.txt"));
        // Only the type name before the first comma is compared, sorted so that the order in the
        // file does not matter.
        Assert.Equal(["SideLoader.SL_Item", "SideLoader.SL_Recipe"], types.Select(t => t.Split(',')[0]).Order());
        // The second launch reads the record the first launch wrote and builds both serializers.
        Assert.Contains("serializers 2 pre-built", Launch());
    }

    [Fact]
    public void BundlesOpenAsynchronouslyAndOthersGoToSideLoader()
    {
        string output = Launch();
        // Of models, models.manifest and readme.txt, two are opened; one opens asynchronously, and
        // SideLoader's own summary counts one bundle.
        Assert.Contains("Opening 2 SideLoader asset bundles asynchronously", output);
        Assert.Contains("bundles 1 async", output);
        Assert.Contains(", 1 asset bundles", output);
    }

    [Fact]
    public void VerifyLogsTheFiguresOfEachServedTexture()
    {
        // Only Verify is set; on binding, the stub ConfigFile appends every other entry with its
        // default.
        File.WriteAllText(Path.Combine(Config(), "fastload.cfg"), "[SideLoader]\nVerify = true\n");
        // There are three lines, one for each served texture (a, b and c), and each reports no
        // differing bytes.
        Assert.Equal(3, Regex.Matches(Launch(), @"verify \w\.png: decoded pixels vs LoadImage RGBA32: 0 differing bytes").Count);
    }

    [Fact]
    public void BoostsSwitchedOffDoNotRun()
    {
        // Textures are switched off in the config and slbundle through FASTLOAD_OFF; the
        // serializer record is still written, so neither switch reaches it.
        File.WriteAllText(Path.Combine(Config(), "fastload.cfg"), "[SideLoader]\nTextures = false\n");
        string output = Launch("slbundle");
        Assert.Contains("textures 0 prepared", output);
        Assert.Contains("bundles 0 async", output);
        Assert.DoesNotContain("Decoding", output);
        Assert.DoesNotContain("Opening", output);
        Assert.False(Directory.Exists(Path.Combine(Cache, "FastLoad.textures")));
        Assert.True(File.Exists(Path.Combine(Cache, "FastLoad.xmltypes.txt")));
    }

    public void Dispose() { Directory.Delete(m_game, true); }

    // An RGBA image with no filter on its rows.
    private static byte[] Image(int width, int height)
    {
        // Each row is one filter byte followed by four RGBA bytes per pixel, so width 8 gives 33
        // bytes per row.
        int row = 1 + width * 4;
        // Bit depth 8 and colour type 6 are PNG's 8-bit RGBA; each row's first byte is 0 (filter
        // none), and the other bytes are i*37 cut to a byte.
        return Png.Make(width, height, 8, 6, Enumerable.Range(0, row * height).Select(i => i % row == 0 ? (byte)0 : (byte)(i * 37)).ToArray());
    }

    private void Write(string file, byte[] bytes)
    {
        string path = Path.Combine(Pack, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
    }

    private string Config() { return Directory.CreateDirectory(Path.Combine(m_game, "BepInEx", "config")).FullName; }

    /// <summary>
    /// Throws if the texture cache folder was never created.
    /// </summary>
    private string[] CacheFiles() { return Directory.GetFiles(Path.Combine(Cache, "FastLoad.textures"), "*.dxt5"); }

    private string Launch(string off = "")
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        start.ArgumentList.Add(m_game);
        // The variable is set on every launch, empty by default, so the child never inherits it
        // from the test's own environment.
        start.Environment["FASTLOAD_OFF"] = off;
        using Process process = Process.Start(start);
        // Reading all output before WaitForExit keeps a full pipe from blocking the child.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Every launch must exit with 0 and reach "Level loaded"; the output serves as the failure
        // message.
        Assert.True(process.ExitCode == 0 && output.Contains("Level loaded"), output);
        return output;
    }
}
