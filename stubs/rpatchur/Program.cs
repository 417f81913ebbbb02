/*
 * Stand-in for rpatchur.exe, the client's own patcher, which can't be had here. There is no patch
 * server, so the installed patch counts as the current one. It takes --config (which must exist
 * when given), --report and one flag, and works in its working folder:
 *   --update        reports ready with last_patch_index from .rpatchur-state/version.json;
 *   --launch-check  reports ready, and checked when Ragexe.exe is there;
 *   no flag, --update-only  exits 0 (no window, nothing to download).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

static class Program {
    static int Main(string[] args) {
        string config = null, report = null, flag = null;
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
            else if (args[i] == "--report" && i + 1 < args.Length) report = args[++i];
            else flag = args[i];
        }
        Dictionary<string, object> result = new Dictionary<string, object>();
        if (config != null && !File.Exists(config)) result["error"] = "Missing config " + config;
        else if (flag == "--update") {
            string version = Path.Combine(".rpatchur-state", "version.json");
            if (File.Exists(version)) result["last_patch_index"] = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(version))["last_patch_index"];
            else result["error"] = "No installed patch version.";
        } else if (flag == "--launch-check") result["checked"] = File.Exists("Ragexe.exe");
        else if (flag != null && flag != "--update-only") result["error"] = "Unknown flag " + flag;
        result["ready"] = !result.ContainsKey("error");
        if (report != null) File.WriteAllText(report, new JavaScriptSerializer().Serialize(result));
        return result.ContainsKey("error") ? 1 : 0;
    }
}
