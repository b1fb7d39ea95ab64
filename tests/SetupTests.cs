/*
 * Integration tests that launch SetupHelper.exe as a child process under mono for each call, then
 * judge it only by its exit code and the text it leaves in the result file. Each test instance
 * gets its own temp folder holding a fresh copy of the stub library, and xUnit deletes it through
 * Dispose. Run fills in every path option so it points inside that folder, while RunRaw lets a
 * test set HOME or leave out the defaults. The expected file lists and SHA-256 hashes come from
 * src/manifest.json, and AssertBaseline compares the game folder against its Baseline list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

// Runs the built SetupHelper.exe under mono as its installer does: name/value arguments, a result
// file and the exit code, on a temp copy of the stand-in game folder with a fresh state folder.
public sealed class SetupTests : IDisposable {
    /// <summary>
    /// The base directory ends in the target-framework folder, so its parent is the build
    /// configuration folder. The same configuration name is then used to find the helper's own
    /// build output under src.
    /// </summary>
    private static readonly DirectoryInfo Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent;
    /// <summary>
    /// Climbs from the configuration folder through bin and the test project folder to the
    /// repository root.
    /// </summary>
    private static readonly string Repo = Configuration.Parent.Parent.Parent.FullName;
    private static readonly string Exe = Path.Combine(Repo, "src", "bin", Configuration.Name, "net48", "SetupHelper.exe");
    /// <summary>
    /// The manifest is parsed once for the class. If the file is missing or malformed, every test
    /// fails at type initialization.
    /// </summary>
    private static readonly JsonElement Manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(Repo, "src", "manifest.json"))).RootElement;
    /// <summary>
    /// xUnit creates one instance per test, so each test gets a separate temp folder.
    /// </summary>
    private readonly string temp = Directory.CreateTempSubdirectory("setup-").FullName;
    private string Launcher => Path.Combine(temp, "library", "steamapps", "common", "SMLaunch");
    private string Game => Path.Combine(Launcher, "sm1");
    private string StateFile => Path.Combine(temp, "state", "installed.json");
    private string ResultFile => Path.Combine(temp, "result.txt");
    private static readonly string Payload = Path.Combine(Repo, "stubs", "payload.zip");

    public SetupTests() { Copy(Path.Combine(Repo, "stubs", "library"), Path.Combine(temp, "library")); }
    public void Dispose() { Directory.Delete(temp, true); }

    private static void Copy(string source, string destination) {
        // Only files are copied, so empty source directories are not recreated. File.Copy does not
        // overwrite, so a target that already exists throws.
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) { var target = Path.Combine(destination, Path.GetRelativePath(source, file)); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file, target); }
    }
    /// <summary>
    /// Convert.ToHexString gives uppercase hex, so the manifest's hashes must use uppercase to pass
    /// Assert.Equal.
    /// </summary>
    private static string Hash(string path) { return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))); }
    private static IEnumerable<(string Path, string Sha256)> Files(string list) { return Manifest.GetProperty(list).EnumerateArray().Select(f => (f.GetProperty("Path").GetString(), f.GetProperty("Sha256").GetString())); }
    private string InGame(string relative) { return Path.Combine(Game, relative); }
    private (int Code, string Result) RunRaw(string home, params string[] args) {
        // The old result is deleted first so a file left by an earlier run is never read. A null
        // result therefore means this run wrote none.
        File.Delete(ResultFile);
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true }; start.ArgumentList.Add(Exe);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Setting HOME redirects mono's file-based registry to a folder the test controls.
        if (home != null) start.Environment["HOME"] = home;
        // Both redirected streams are read to the end and discarded before waiting, so the child
        // does not stall on a full pipe.
        using (var process = Process.Start(start)) { process.StandardOutput.ReadToEnd(); process.StandardError.ReadToEnd(); process.WaitForExit(); return (process.ExitCode, File.Exists(ResultFile) ? File.ReadAllText(ResultFile) : null); }
    }
    // Options given after the mode override the defaults, since Main keeps the last value of a name.
    private (int Code, string Result) Run(string mode, params string[] more) {
        // Every default path lies inside temp, so runs never touch real Steam or user folders.
        return RunRaw(null, new[] { "--mode", mode, "--root", Launcher, "--state", Path.Combine(temp, "state"), "--payload", Payload, "--result", ResultFile }.Concat(more).ToArray());
    }
    private void AssertBaseline() {
        // Comparing sorted relative paths catches both extra and missing files, not only changed
        // ones.
        Assert.Equal(Files("Baseline").Select(f => f.Path).OrderBy(p => p), Directory.GetFiles(Game, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(Game, f)).OrderBy(p => p));
        foreach (var file in Files("Baseline")) Assert.Equal(file.Sha256, Hash(InGame(file.Path)));
        // The baseline has no subdirectories, so any payload folder left behind fails this check.
        Assert.Empty(Directory.GetDirectories(Game));
    }

    [Fact]
    public void DetectFindsTheGameThroughALibraryFolder() {
        var home = Path.Combine(temp, "home"); var steam = Path.Combine(temp, "steam");
        // With no Steam registry entry, detect still succeeds and returns an empty result.
        Assert.Equal((0, ""), RunRaw(home, "--mode", "detect", "--result", ResultFile));
        Copy(Path.Combine(Repo, "stubs", "steam"), steam);
        // The library path written as /STUBS in the stub vdf is rewritten to temp, so the entry
        // points at the copied library.
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf"); File.WriteAllText(vdf, File.ReadAllText(vdf).Replace("/STUBS", temp));
        // Mono stores registry keys as folders under ~/.mono/registry. This path stands for
        // HKCU\Software\Valve\Steam, and values.xml holds its SteamPath value.
        var key = Directory.CreateDirectory(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "valve", "steam")).FullName;
        File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"SteamPath\" type=\"string\">" + steam + "</value></values>");
        Assert.Equal((0, Game), RunRaw(home, "--mode", "detect", "--result", ResultFile));
    }

    [Fact]
    public void CheckAcceptsACleanFolderWithCrashDumpsAndRuntimeLogs() {
        Assert.Equal((0, "OK"), Run("check"));
        // Crash dumps and logs that the game writes at runtime must not count as foreign files.
        File.WriteAllText(InGame("Shenmue.dmp"), "dump"); File.WriteAllText(InGame("ShenmueVR.log"), "log");
        Assert.Equal((0, "OK"), Run("check"));
    }

    [Fact]
    public void CheckNamesAnExtraChangedOrMissingFile() {
        File.WriteAllText(InGame("extra.txt"), "");
        // A refusal exits with 2 and writes a reason, a CRLF, then the relative path of the file
        // at fault.
        Assert.Equal((2, "DirtyFile\r\nextra.txt"), Run("check"));
        File.Delete(InGame("extra.txt")); File.AppendAllText(InGame("game.dat"), "edited");
        Assert.Equal((2, "ChangedFile\r\ngame.dat"), Run("check"));
        File.Delete(InGame("game.dat"));
        Assert.Equal((2, "MissingFile\r\ngame.dat"), Run("check"));
    }

    [Fact]
    public void CheckRefusesWhileTheGameRuns() {
        // /bin/sleep is copied under the game's name so the running process is seen as the game.
        var game = Path.Combine(temp, "Shenmue"); File.Copy("/bin/sleep", game);
        using (var process = Process.Start(game, "30")) {
            // The finally block kills the 30-second sleep even when the assertion fails.
            try { Assert.Equal((2, "GameRunning\r\n"), Run("check")); } finally { process.Kill(); process.WaitForExit(); }
        }
    }

    [Fact]
    public void FolderRules() {
        // The temp folder has no game folder under it, so it is rejected as a root.
        Assert.Equal((2, "InvalidFolder\r\n"), Run("check", "--root", temp));
        // A state folder inside the game folder is refused with a generic failure.
        Assert.Equal((2, "Failed\r\n"), Run("check", "--state", InGame("state")));
        // The game folder itself is also accepted as the root.
        Assert.Equal((0, "OK"), Run("install", "--root", Game));
        Copy(Launcher, Path.Combine(temp, "other"));
        // The state file remembers where the mod is installed. A copied launcher is then refused,
        // and the result names the recorded game path.
        Assert.Equal((2, "InstalledElsewhere\r\n" + Game), Run("check", "--root", Path.Combine(temp, "other")));
    }

    [Fact]
    public void InstallPlacesThePayloadAndPatchesTheExecutable() {
        Assert.Equal((0, "OK"), Run("install"));
        foreach (var file in Files("Payload")) Assert.Equal(file.Sha256, Hash(InGame(file.Path)));
        Assert.Equal(Manifest.GetProperty("TargetExeHash").GetString(), Hash(InGame("Shenmue.exe")));
        Assert.True(File.Exists(StateFile));
    }

    [Theory]
    [InlineData("extra.txt", "Unexpected payload entry.")]
    [InlineData("modloader.dll", "Payload checksum failed: modloader.dll")]
    public void InstallRefusesAPayloadThatIsNotTheManifests(string entry, string message) {
        var payload = Path.Combine(temp, "bad.zip"); File.Copy(Payload, payload);
        // A replaced entry keeps its size, so only its bytes differ from the manifest.
        using (var zip = ZipFile.Open(payload, ZipArchiveMode.Update)) { var old = zip.GetEntry(entry); var size = old?.Length ?? 1; old?.Delete(); using (var stream = zip.CreateEntry(entry).Open()) stream.Write(new byte[size]); }
        Assert.Equal((2, message), Run("install", "--payload", payload));
        // A rejected payload must leave the folder untouched and write no state.
        AssertBaseline(); Assert.False(File.Exists(StateFile));
    }

    [Fact]
    public void DeferredInstallIsRecordedOnlyAtCommit() {
        Assert.Equal((0, "OK"), Run("install", "--defer", "1"));
        Assert.False(File.Exists(StateFile));
        Assert.Equal((0, "OK"), Run("commit"));
        Assert.True(File.Exists(StateFile));
    }

    [Fact]
    public void DeferredInstallRollsBackToTheBaseline() {
        Assert.Equal((0, "OK"), Run("install", "--defer", "1"));
        Assert.Equal((0, "OK"), Run("rollback"));
        AssertBaseline(); Assert.False(File.Exists(StateFile));
    }

    [Fact]
    public void CheckUninstallAcceptsAnInstalledFolder() {
        Assert.Equal((0, "OK"), Run("install"));
        Assert.Equal((0, "OK"), Run("check-uninstall"));
    }

    [Fact]
    public void UninstallRestoresTheBaseline() {
        Assert.Equal((0, "OK"), Run("install"));
        Assert.Equal((0, "OK"), Run("uninstall"));
        AssertBaseline(); Assert.True(JsonNode.Parse(File.ReadAllText(StateFile))["Uninstalled"].GetValue<bool>());
    }

    [Fact]
    public void UninstallKeepsAnEditedIniButNotAnEditedBinary() {
        Assert.Equal((0, "OK"), Run("install"));
        // The DLL's bytes are saved so it can be restored before uninstalling.
        File.AppendAllText(InGame("mod.ini"), "Edited=1\n"); var dll = File.ReadAllBytes(InGame("modloader.dll")); File.AppendAllText(InGame("modloader.dll"), "edited");
        // An edited managed binary blocks uninstall, while the edited ini is not reported.
        Assert.Equal((2, "ManagedChanged\r\nmodloader.dll"), Run("check-uninstall"));
        File.WriteAllBytes(InGame("modloader.dll"), dll);
        Assert.Equal((0, "OK"), Run("uninstall"));
        Assert.EndsWith("Edited=1\n", File.ReadAllText(InGame("mod.ini")));
        // Uninstall keeps the edited ini, so it is removed before comparing with the baseline.
        File.Delete(InGame("mod.ini")); AssertBaseline();
    }

    [Fact]
    public void ReinstallKeepsTheFirstOriginalsAndRecordsAddedFiles() {
        Assert.Equal((0, "OK"), Run("install"));
        // As if the first install came from a version without bridge/bridge.dll.
        var state = JsonNode.Parse(File.ReadAllText(StateFile));
        // Removing bridge/bridge.dll from both lists and deleting it from disk makes the second
        // install treat it as new. Uninstall must then remove it too.
        foreach (var list in new[] { "Managed", "Originals" }) { var files = state[list].AsArray(); files.Remove(files.Single(f => (string)f["Path"] == "bridge/bridge.dll")); }
        File.WriteAllText(StateFile, state.ToJsonString()); Directory.Delete(InGame("bridge"), true);
        Assert.Equal((0, "OK"), Run("install"));
        Assert.Equal((0, "OK"), Run("uninstall"));
        AssertBaseline();
    }

    [Fact]
    public void InstallRemovesRetiredBridgeFilesOfAPriorInstall() {
        Assert.Equal((0, "OK"), Run("install"));
        var retired = "VDQuestBridge/msvcp140.dll"; Directory.CreateDirectory(InGame("VDQuestBridge")); File.WriteAllText(InGame(retired), "old bridge");
        var state = JsonNode.Parse(File.ReadAllText(StateFile));
        // A Size of 10 matches the byte length of "old bridge".
        state["Managed"].AsArray().Add(new JsonObject { ["Path"] = retired, ["Sha256"] = Hash(InGame(retired)), ["Size"] = 10 });
        state["Originals"].AsArray().Add(new JsonObject { ["Path"] = retired });
        File.WriteAllText(StateFile, state.ToJsonString());
        Assert.Equal((0, "OK"), Run("install"));
        // Install deletes managed files the payload no longer has, along with their emptied
        // folder, and drops them from the state.
        Assert.False(Directory.Exists(InGame("VDQuestBridge"))); Assert.DoesNotContain(retired, File.ReadAllText(StateFile));
    }

    [Fact]
    public void ArgumentsComeInNameValuePairs() {
        // A trailing name with no value fails before any result is written, even though --result
        // was given.
        Assert.Equal((2, null), RunRaw(null, "--mode", "check", "--result", ResultFile, "--root"));
        // An unknown mode fails with exit code 2 and writes its message to the result file.
        Assert.Equal((2, "Unknown setup mode."), Run("repair"));
    }
}
