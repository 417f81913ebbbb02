using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: InternalsVisibleTo("PrivatePlay.Tests")]

/// <summary>
/// The page's window.external: the WebBrowser accepts only a public COM-visible object, so this
/// thin class hands each script string on unchanged to PrivatePlay.Dispatch.
/// </summary>
[ComVisible(true)]
public sealed class LauncherBridge {
    readonly Action<string> dispatch;
    public LauncherBridge(Action<string> dispatch) { this.dispatch = dispatch; }
    public void Invoke(string command) { dispatch(command); }
}
