namespace PeldeNor.Update;

/// <summary>
/// GH-54: macOS v0.1.4 `0ed8415c` の `forceUpdateInfo` 相当のステート。
/// メニューバーに赤字 "⚠ Xマシン更新必須" を恒常表示するための表示用モデル。
/// </summary>
public sealed record ForceUpdateInfo(
    string Local,
    string Latest,
    string DownloadUrl,
    string ReleaseNotes);
