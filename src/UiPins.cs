using System.Collections.Generic;

/// <summary>
/// The page runs with the bridge's authority, so each of its files, by path relative to the exe
/// folder, is pinned to its SHA-256 and checked before the window opens.
/// </summary>
static class UiPins {
    internal static readonly Dictionary<string, string> Files = new Dictionary<string, string> {
        { "patcher-ui/index.html", "f21ed1b71b9341e0935485c0bf19d2690a1f1f4ea0c38d3a5f1ea391875e9143" },
    };
}
