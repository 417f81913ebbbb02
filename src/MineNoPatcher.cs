using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Runs the bundled rpatchur.exe beside the launcher and returns its exit code. Callers have
/// already checked the patcher and its template against their pins and hold both open for reading.
/// </summary>
static class MineNoPatcher {
    static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A config path gets a fresh copy of the template, written to a temp name that ClearReports
    /// deletes and then moved into place, so the patcher never reads a half-written config.
    /// </summary>
    internal static int Launch(string[] args, string config, string report) {
        List<string> all = new List<string>();
        if (config != null) {
            string temp = config + ".launcher-tmp";
            File.WriteAllBytes(temp, File.ReadAllBytes(Path.Combine(Root, "rpatchur.template.yml")));
            File.Delete(config); File.Move(temp, config);
            all.Add("--config"); all.Add(config);
        }
        if (report != null) { all.Add("--report"); all.Add(report); }
        all.AddRange(args);
        string quoted = all.Count == 0 ? "" : "\"" + string.Join("\" \"", all) + "\"";
        using (Process patcher = Process.Start(new ProcessStartInfo(Path.Combine(Root, "rpatchur.exe"), quoted) { WorkingDirectory = Root, UseShellExecute = false })) {
            patcher.WaitForExit();
            return patcher.ExitCode;
        }
    }
}
