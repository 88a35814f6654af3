using System.IO;

namespace PeldeNor.Util;

internal static class AtomicFile
{
    public static void WriteAllText(string path, string content)
    {
        // 同卷临时文件 → 原子替换；断电 / KILL 时要么旧档要么新档，不会半截。
        // macOS 的 .atomic 选项等价于这里的 File.Move(temp, dst, overwrite: true)。
        var tmp = path + ".tmp";
        // The temporary file sits next to the target, so the move stays on the same volume and
        // replaces the target in a single step.
        File.WriteAllText(tmp, content);
        File.Move(tmp, path, overwrite: true);
    }
}
