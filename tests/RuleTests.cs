/*
 * Tests Updater's static rules: version tag parsing, package extraction and the file swap. Package
 * builds ZIP archives in memory, and AssetOf describes one as a size plus a sha256 digest. Extract
 * receives both. Refusal wraps that path and returns the message of the expected
 * InvalidDataException, optionally after tampering with the asset. The Apply tests use root and
 * stage folders inside the per-instance temp folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class RuleTests : IDisposable {
    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() { Directory.Delete(temp, true); }

    [Fact]
    public void VersionCodeJoinsThreeParts() {
        // Each part takes three decimal digits: v1.2.3 gives 1*1000000 + 2*1000 + 3 = 1002003, and
        // 999 is the largest value a part can hold.
        Assert.Equal(1002003, Updater.VersionCode("v1.2.3"));
        Assert.Equal(999999999, Updater.VersionCode("v999.999.999"));
    }

    /// <summary>
    /// Leading zeros, a part above 999, surrounding text and a suffix are all rejected.
    /// </summary>
    [Theory]
    [InlineData("v1.02.3")]
    [InlineData("v1.1000.3")]
    [InlineData("release v1.2.3")]
    [InlineData("v1.2.3-beta")]
    public void VersionCodeRefusesOtherSpellings(string tag) {
        Assert.Throws<InvalidDataException>(() => Updater.VersionCode(tag));
    }

    /// <summary>
    /// Disposing the archive writes out the ZIP directory; leaveOpen true keeps the MemoryStream
    /// usable afterwards, positioned at its end.
    /// </summary>
    internal static MemoryStream Package(IEnumerable<string> names, Func<string, byte[]> content) {
        MemoryStream data = new MemoryStream();
        using (ZipArchive zip = new ZipArchive(data, ZipArchiveMode.Create, true))
            foreach (string name in names) {
                byte[] bytes = content(name);
                using (Stream s = zip.CreateEntry(name).Open()) s.Write(bytes, 0, bytes.Length);
            }
        return data;
    }

    /// <summary>
    /// Rewinds before hashing and leaves the stream at its end; the digest is sha256: followed by
    /// lowercase hex.
    /// </summary>
    static Updater.Asset AssetOf(Stream data) {
        data.Position = 0;
        using (SHA256 sha = SHA256.Create())
            return new Updater.Asset { size = (int)data.Length, digest = "sha256:" + string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2"))) };
    }

    // A file holds its own name, a folder entry nothing.
    static byte[] Own(string name) { return name.EndsWith("/") ? new byte[0] : Encoding.UTF8.GetBytes(name); }

    /// <summary>
    /// change edits the asset after it was computed from the real bytes, so the package and its
    /// asset disagree.
    /// </summary>
    string Refusal(IEnumerable<string> names, Func<string, byte[]> content, Action<Updater.Asset> change = null) {
        using (MemoryStream data = Package(names, content)) {
            Updater.Asset asset = AssetOf(data);
            change?.Invoke(asset);
            // Each attempt extracts into a fresh folder so that earlier attempts leave nothing in
            // its way.
            return Assert.Throws<InvalidDataException>(() => Updater.Extract(data, asset, Directory.CreateDirectory(Path.Combine(temp, Guid.NewGuid().ToString("N"))).FullName)).Message;
        }
    }

    [Fact]
    public void ExtractLandsEveryListedFile() {
        // A trailing-slash folder entry sits beside the listed files and must not cause a refusal.
        using (MemoryStream data = Package(Updater.Files().Concat(new[] { "disc_extracted/" }), Own))
            Updater.Extract(data, AssetOf(data), temp);
        foreach (string f in Updater.Files())
            Assert.Equal(Own(f), File.ReadAllBytes(Path.Combine(temp, f)));
    }

    [Fact]
    public void ExtractRefusesAPackageThatDiffersFromItsAsset() {
        // A size one byte larger and a replaced digest both give the same verification message.
        Assert.Equal("Download verification failed.", Refusal(Updater.Files(), Own, a => a.size++));
        Assert.Equal("Download verification failed.", Refusal(Updater.Files(), Own, a => a.digest = "sha256:" + new string('0', 64)));
    }

    [Fact]
    public void ExtractRefusesContentsOutsideTheList() {
        string[] files = Updater.Files();
        // An unlisted name, a listed name that appears twice, and a listed file with empty content
        // all count as unexpected contents; a missing listed file is reported separately as
        // incomplete.
        Assert.Equal("Unexpected ZIP contents.", Refusal(files.Concat(new[] { "extra.dll" }), Own));
        Assert.Equal("Unexpected ZIP contents.", Refusal(files.Concat(files.Take(1)), Own));
        Assert.Equal("Unexpected ZIP contents.", Refusal(files, n => n == files[0] ? new byte[0] : Own(n)));
        Assert.Equal("Incomplete package.", Refusal(files.Skip(1), Own));
    }

    [Fact]
    public void ApplyReplacesFilesAndKeepsBackups() {
        string root = Directory.CreateDirectory(Path.Combine(temp, "root")).FullName, stage = Directory.CreateDirectory(Path.Combine(temp, "stage")).FullName;
        foreach (string f in Updater.Files()) {
            File.WriteAllText(Path.Combine(root, f), "old");
            File.WriteAllText(Path.Combine(stage, f), "new");
        }
        // Afterwards each root file must hold the staged copy, and the earlier root copy must sit
        // in stage as name.bak.
        Updater.Apply(root, stage);
        foreach (string f in Updater.Files()) {
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, f)));
            Assert.Equal("old", File.ReadAllText(Path.Combine(stage, f + ".bak")));
        }
    }

    [Fact]
    public void ApplyRollsBackEveryFileWhenAStepFails() {
        string root = Directory.CreateDirectory(Path.Combine(temp, "root")).FullName, stage = Directory.CreateDirectory(Path.Combine(temp, "stage")).FullName;
        string[] files = Updater.Files();
        foreach (string f in files)
            File.WriteAllText(Path.Combine(root, f), "old");
        // The last file is missing from the stage, so its move fails after the others were swapped.
        foreach (string f in files.Take(files.Length - 1))
            File.WriteAllText(Path.Combine(stage, f), "new");
        // Every root file must read old again after the failure, including those already swapped.
        Assert.Throws<FileNotFoundException>(() => Updater.Apply(root, stage));
        foreach (string f in files)
            Assert.Equal("old", File.ReadAllText(Path.Combine(root, f)));
    }
}
