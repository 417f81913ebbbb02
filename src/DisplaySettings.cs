using System.IO;
using Microsoft.Win32;

/// <summary>
/// The display setup tool runs as the ordinary user and saves its choices in the client folder,
/// while the elevated game reads them from its registry key, so they are copied over right before
/// each start.
/// </summary>
static class DisplaySettings {
    /// <summary>
    /// Each NAME=value line of display.ini becomes a DWORD value; a missing file means nothing was
    /// saved yet and the key is left as it is.
    /// </summary>
    internal static void ApplySaved(string root) {
        string path = Path.Combine(root, "display.ini");
        if (!File.Exists(path)) return;
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Gravity Soft\Ragnarok"))
            foreach (string line in File.ReadAllLines(path)) {
                if (line.Trim().Length == 0) continue;
                string[] pair = line.Split(new[] { '=' }, 2);
                key.SetValue(pair[0].Trim(), int.Parse(pair[1]), RegistryValueKind.DWord);
            }
    }
}
