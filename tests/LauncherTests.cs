/*
 * Tests drive the launcher window, its count formatting, the patcher runner and the
 * display-settings copy, and each one restores the files or folders it changes. WindowTests builds
 * the non-public PrivatePlay form by reflection and reaches its bridge through the first control's
 * ObjectForScripting. RulesTests run MineNoPatcher.Launch with a template and version file written
 * into the test output folder, and check DisplaySettings.ApplySaved against the current user's
 * registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>The window and its bridge share the shipped page, so they stay in one class and never run at once.</summary>
public class WindowTests {
    static readonly string Page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "patcher-ui", "index.html");
    /// <summary>
    /// Passing true allows a non-public constructor, and an exception thrown inside it comes back
    /// wrapped in TargetInvocationException, which the pin test unwraps.
    /// </summary>
    static Form Create() { return (Form)Activator.CreateInstance(typeof(LauncherBridge).Assembly.GetType("PrivatePlay"), true); }

    [Fact]
    public void WindowOpensOnlyWithThePinnedPage() {
        using (Form form = Create()) Assert.Equal("MineNo RO - Patcher", form.Text);
        byte[] shipped = File.ReadAllBytes(Page);
        try {
            // One extra space changes the SHA-256, so construction must fail, and the finally
            // block writes the shipped bytes back so the other window test still opens.
            File.AppendAllText(Page, " ");
            Exception error = Assert.Throws<TargetInvocationException>(() => Create()).InnerException;
            Assert.Equal("File mismatch: patcher-ui/index.html", error.Message);
        } finally { File.WriteAllBytes(Page, shipped); }
    }

    [Fact]
    public void BridgeDropsCommandsUntilProbed() {
        using (Form form = Create()) {
            form.Show();
            LauncherBridge bridge = (LauncherBridge)((WebBrowser)form.Controls[0]).ObjectForScripting;
            bridge.Invoke("exit");
            // The condition is always false, so this pumps for the full 500 ms and gives a queued
            // exit time to run; the form still being alive then shows the command was dropped.
            Pump(() => false, 500);
            Assert.False(form.IsDisposed);
            bridge.Invoke("bridge_probe");
            bridge.Invoke("exit");
            Pump(() => form.IsDisposed, 10000);
            Assert.True(form.IsDisposed);
        }
    }

    /// <summary>
    /// Processes window messages until done returns true or the time limit passes, so callers must
    /// assert the outcome themselves.
    /// </summary>
    static void Pump(Func<bool> done, int milliseconds) {
        for (Stopwatch clock = Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < milliseconds; ) Application.DoEvents();
    }
}

public class RulesTests {
    [Fact]
    public void FormatCountAcceptsOnlyAKnownStatusAndAnIntInRange() {
        Assert.Equal("Players online: 42", PrivatePlay.FormatCount("{\"server_status\":\"online\",\"online_players\":42}"));
        // A missing server_status still yields a count when online_players is present.
        Assert.Equal("Players online: 0", PrivatePlay.FormatCount("{\"online_players\":0}"));
        Assert.Equal("Server offline", PrivatePlay.FormatCount("{\"server_status\":\"offline\"}"));
        // In order: unknown status, negative, above 1000000, string, fractional and empty input
        // must each raise IOException.
        foreach (string bad in new[] { "{\"server_status\":\"maintenance\",\"online_players\":1}", "{\"online_players\":-1}",
                                       "{\"online_players\":1000001}", "{\"online_players\":\"42\"}", "{\"online_players\":4.5}", "{}" })
            Assert.Throws<IOException>(() => PrivatePlay.FormatCount(bad));
    }

    [Fact]
    public void PatcherUpdateReportsTheInstalledIndex() {
        string root = AppDomain.CurrentDomain.BaseDirectory, state = Path.Combine(root, ".rpatchur-state");
        string config = Path.Combine(root, "test.yml"), report = Path.Combine(root, "test-report.json");
        // Launch copies this file byte for byte into config, which the asserts below compare, and
        // the temp copy must be gone afterwards.
        File.WriteAllText(Path.Combine(root, "rpatchur.template.yml"), "window:\n  title: test\n");
        Directory.CreateDirectory(state);
        try {
            File.WriteAllText(Path.Combine(state, "version.json"), "{\"last_patch_index\":7}");
            Assert.Equal(0, MineNoPatcher.Launch(new[] { "--update" }, config, report));
            Assert.Contains("\"last_patch_index\":7", File.ReadAllText(report));
            Assert.Contains("\"ready\":true", File.ReadAllText(report));
            Assert.Equal("window:\n  title: test\n", File.ReadAllText(config));
            Assert.False(File.Exists(config + ".launcher-tmp"));
            File.Delete(Path.Combine(state, "version.json"));
            // With version.json deleted, the patcher exits 1 and writes its error into the report.
            Assert.Equal(1, MineNoPatcher.Launch(new[] { "--update" }, config, report));
            Assert.Contains("\"error\":\"No installed patch version.\"", File.ReadAllText(report));
        } finally { Directory.Delete(state, true); File.Delete(config); File.Delete(report); }
    }

    [Fact]
    public void DisplaySettingsLandInTheGameKeyOnlyWhenSaved() {
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(root);
        try {
            // The blank middle line is skipped, and each value is stored as a DWORD, so GetValue
            // returns an int equal to 1024.
            File.WriteAllText(Path.Combine(root, "display.ini"), "WIDTH=1024\n\nISFULLSCREENMODE=0\n");
            DisplaySettings.ApplySaved(root);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Gravity Soft\Ragnarok", true)) {
                Assert.Equal(1024, key.GetValue("WIDTH"));
                Assert.Equal(0, key.GetValue("ISFULLSCREENMODE"));
                key.SetValue("WIDTH", 800, RegistryValueKind.DWord);
            }
            // After WIDTH was set to 800, a run with no display.ini must leave that value in
            // place.
            File.Delete(Path.Combine(root, "display.ini"));
            DisplaySettings.ApplySaved(root);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Gravity Soft\Ragnarok"))
                Assert.Equal(800, key.GetValue("WIDTH"));
        } finally { Directory.Delete(root, true); }
    }
}
