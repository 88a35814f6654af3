/*
 * Turns whatever is on the clipboard into one immutable attachment record, checking text first,
 * then a file list, then an image. Plain text becomes a pending web clip when it is a single http
 * or https URL; otherwise it is kept as text, cut to a head and a tail once it is too long. The
 * first dropped file is read as UTF-8 text or as PDF page text, kept under 5 MB, and then
 * truncated the same way. Images are re-encoded to PNG and kept as a base64 data URL. Computed
 * properties derive the summary, preview, log name and prompt text from Kind.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using UglyToad.PdfPig;

namespace PeldeNor.QuickEcho;

/// <summary>
/// Attachment produced from the user's clipboard at the start of a Quick Echo session.
/// </summary>
public sealed record QuickEchoClipboardAttachment(
    QuickEchoClipboardAttachmentKind Kind,
    string? Text,
    string? Base64DataUrl,
    int ByteCount,
    Uri? Url,
    string? Host
)
{
    /// <summary>
    /// Returned instead of null whenever nothing usable is found, so callers test Kind or IsEmpty
    /// rather than checking for null.
    /// </summary>
    public static QuickEchoClipboardAttachment None { get; } =
        new(QuickEchoClipboardAttachmentKind.None, null, null, 0, null, null);

    // ---- Factories ----

    /// <summary>Read current Win32 clipboard into an attachment. Never throws.</summary>
    public static QuickEchoClipboardAttachment ReadCurrent()
    {
        // One try covers all three branches, so PNG encoding errors from FromBitmapSource are also
        // caught here.
        try
        {
            // Text takes priority: a clipboard holding both text and an image yields a text
            // attachment.
            if (Clipboard.ContainsText())
            {
                var text = Clipboard.GetText();
                return FromPlainText(text);
            }
            // A file list that gives None (unsupported extension, over 5 MB, unreadable) falls
            // through to the image check instead of returning.
            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                var fileAttachment = FromFileDropList(files);
                if (fileAttachment.Kind != QuickEchoClipboardAttachmentKind.None)
                    return fileAttachment;
            }
            if (Clipboard.ContainsImage())
            {
                var source = Clipboard.GetImage();
                if (source is not null)
                    return FromBitmapSource(source);
            }
        }
        catch (Exception ex)
        {
            // Clipboard access can throw if another process temporarily holds it; treat as empty.
            Debug.WriteLine($"[QuickEchoClipboardAttachment] ReadCurrent failed: {ex.Message}");
            return None;
        }
        return None;
    }

    /// <summary>Build an attachment from plain text, applying web-clip / truncation rules.</summary>
    public static QuickEchoClipboardAttachment FromPlainText(string text)
    {
        // Whitespace-only text is not empty here; it fails URL detection after trimming and is
        // kept as Text, which HasUsableContent then reports as unusable.
        if (string.IsNullOrEmpty(text)) return None;
        return WebClipFromPlainText(text) ?? TextWithTruncation(text);
    }

    /// <summary>Read a file off disk. Returns None on unknown extension, missing file, or read error.</summary>
    public static QuickEchoClipboardAttachment FromFile(string path)
    {
        var content = ReadFileContent(path);
        if (content is null) return None;
        // The file-name prefix is added before truncation, so it counts toward the byte limit and
        // always survives in the head.
        var prefix = "[文件：" + Path.GetFileName(path) + "]\n\n";
        return TextWithTruncation(prefix + content);
    }

    private static QuickEchoClipboardAttachment FromFileDropList(StringCollection files)
    {
        if (files.Count == 0) return None;
        // Only the first dropped path is used; any further files are ignored.
        var path = files[0];
        if (string.IsNullOrWhiteSpace(path)) return None;
        return FromFile(path);
    }

    private static QuickEchoClipboardAttachment FromBitmapSource(BitmapSource source)
    {
        // Every image is re-encoded as PNG whatever its source format, which is why the data URL
        // always says image/png.
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        var bytes = ms.ToArray();
        // The 4 MiB limit applies to the raw PNG bytes, not to the base64 string, which is about a
        // third larger; an oversized image yields None, with no other fallback.
        const int maxBytes = 4 * 1024 * 1024;
        if (bytes.Length > maxBytes) return None;

        var b64 = Convert.ToBase64String(bytes);
        return new QuickEchoClipboardAttachment(
            Kind: QuickEchoClipboardAttachmentKind.Image,
            Text: null,
            Base64DataUrl: $"data:image/png;base64,{b64}",
            ByteCount: bytes.Length,
            Url: null,
            Host: null);
    }

    // ---- Web clip detection ----

    private static QuickEchoClipboardAttachment? WebClipFromPlainText(string text)
    {
        var trimmed = text.Trim();
        // URLs are limited to 2047 characters.
        if (trimmed.Length == 0 || trimmed.Length >= 2048) return null;
        // After trimming, any inner space, newline or tab means prose or several tokens, so the
        // input is handled as text.
        if (trimmed.IndexOfAny([' ', '\n', '\t']) >= 0) return null;
        // Absolute URIs with other schemes, such as file or mailto, parse here but are rejected by
        // the scheme check.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var url)) return null;
        if (!string.Equals(url.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            return null;
        if (string.IsNullOrWhiteSpace(url.Host)) return null;
        // Text holds the normalised AbsoluteUri, and ByteCount is 0 because no page content has
        // been fetched yet.
        return new QuickEchoClipboardAttachment(
            Kind: QuickEchoClipboardAttachmentKind.WebClipPending,
            Text: url.AbsoluteUri,
            Base64DataUrl: null,
            ByteCount: 0,
            Url: url,
            Host: url.Host);
    }

    // ---- Truncation ----

    private static QuickEchoClipboardAttachment TextWithTruncation(string text)
    {
        // The limit is compared against UTF-8 bytes while head and tail are cut in UTF-16 chars.
        // Text that fits in head + tail chars is kept whole even when its bytes exceed the limit.
        const int maxChars = 20_000;
        const int headChars = 15_000;
        const int tailChars = 5_000;
        var byteCount = Encoding.UTF8.GetByteCount(text);
        // Example: 12,000 CJK characters make about 36,000 UTF-8 bytes but only 12,000 chars, so
        // they are kept whole; 30,000 ASCII chars exceed both limits and are cut.
        if (byteCount <= maxChars || text.Length <= headChars + tailChars)
        {
            return new QuickEchoClipboardAttachment(
                Kind: QuickEchoClipboardAttachmentKind.Text,
                Text: text,
                Base64DataUrl: null,
                ByteCount: byteCount,
                Url: null,
                Host: null);
        }

        // Here text.Length exceeds head + tail chars, so head and tail do not overlap.
        var head = TakePrefixByChars(text, headChars);
        var tail = TakeSuffixByChars(text, tailChars);
        // The marker reports byteCount minus 20,000, e.g. 10,000 for a 30,000-byte ASCII text,
        // computed from the byte total rather than from what the head and tail dropped.
        var middle = "\n\n...（中间省略 " + (byteCount - maxChars) + " 字节）...\n\n";
        // ByteCount keeps the original full byte count even though Text is shortened.
        return new QuickEchoClipboardAttachment(
            Kind: QuickEchoClipboardAttachmentKind.Text,
            Text: head + middle + tail,
            Base64DataUrl: null,
            ByteCount: byteCount,
            Url: null,
            Host: null);
    }

    // ---- File reading ----

    private static string? ReadFileContent(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The 5 MiB limit on the file's size on disk is checked before the extension, so large
            // files are never opened.
            if (!info.Exists || info.Length > 5 * 1024 * 1024) return null;
            // "Report.PDF" becomes "pdf"; a file with no extension gives an empty string and is
            // rejected below.
            var ext = info.Extension.TrimStart('.').ToLowerInvariant();
            // PDF is checked before the text allowlist and uses page-text extraction instead of a
            // raw read.
            if (ext == "pdf") return ReadPdfContent(path);
            if (!IsTextLikeExtension(ext)) return null;
            return File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // Returning null makes FromFile yield None, which lets ReadCurrent go on to the image
            // check.
            Debug.WriteLine($"[QuickEchoClipboardAttachment] ReadFileContent failed for {path}: {ex.Message}");
            return null;
        }
    }

    private static string? ReadPdfContent(string path)
    {
        try
        {
            using var doc = PdfDocument.Open(path);
            var sb = new StringBuilder();
            // Pages are appended in document order, and whitespace-only pages are skipped so they
            // add no blank lines.
            foreach (var page in doc.GetPages())
            {
                var pageText = page.Text;
                if (!string.IsNullOrWhiteSpace(pageText))
                    sb.AppendLine(pageText);
            }
            var joined = sb.ToString().Trim();
            // A PDF whose pages give only whitespace counts as unreadable, like a parse failure.
            return joined.Length == 0 ? null : joined;
        }
        catch (Exception ex)
        {
            // PdfPig can throw on encrypted / broken PDFs; treat as "unreadable" rather than crashing.
            Debug.WriteLine($"[ReadPdfContent] {path}: {ex.Message}");
            return null;
        }
    }

    private static bool IsTextLikeExtension(string ext) =>
        ext switch
        {
            "txt" or "md" or "markdown" or "json" or "yaml" or "yml" or "csv" or "log" or "xml" => true,
            _ => false,
        };

    // ---- Char-based prefix/suffix (UTF-16 code units) ----

    private static string TakePrefixByChars(string text, int count) =>
        text.Length <= count ? text : text[..count];

    /// <summary>
    /// Counts are UTF-16 code units, so a character outside the BMP uses two of the 5,000 tail
    /// units.
    /// </summary>
    private static string TakeSuffixByChars(string text, int count) =>
        text.Length <= count ? text : text[^count..];

    // ---- Convenience flags ----

    public bool IsEmpty => Kind == QuickEchoClipboardAttachmentKind.None;

    /// <summary>True if this attachment is worth sending to the LLM.</summary>
    public bool HasUsableContent => Kind switch
    {
        QuickEchoClipboardAttachmentKind.None => false,
        QuickEchoClipboardAttachmentKind.Text => !string.IsNullOrWhiteSpace(Text),
        QuickEchoClipboardAttachmentKind.Image => !string.IsNullOrWhiteSpace(Base64DataUrl),
        QuickEchoClipboardAttachmentKind.WebClipPending => Url is not null,
        _ => false,
    };

    /// <summary>
    /// Text length counts UTF-16 chars of the possibly truncated text; image size is rounded down
    /// to whole KB with a floor of 1, so 500 bytes and 1,500 bytes both show 1 KB.
    /// </summary>
    public string Summary => Kind switch
    {
        QuickEchoClipboardAttachmentKind.None => "剪贴板为空",
        QuickEchoClipboardAttachmentKind.Text => "文本 · " + (Text?.Length ?? 0) + " 字",
        QuickEchoClipboardAttachmentKind.Image => "图片 · " + Math.Max(1, ByteCount / 1024) + " KB",
        QuickEchoClipboardAttachmentKind.WebClipPending => "网页 · " + Host,
        _ => "剪贴板为空",
    };

    public string? HoverPreview => Kind switch
    {
        QuickEchoClipboardAttachmentKind.Text => Preview(Text),
        QuickEchoClipboardAttachmentKind.WebClipPending => Url?.AbsoluteUri,
        _ => null,
    };

    /// <summary>
    /// Any Kind outside the four known values logs as "none".
    /// </summary>
    public string KindLogName => Kind switch
    {
        QuickEchoClipboardAttachmentKind.None => "none",
        QuickEchoClipboardAttachmentKind.Text => "text",
        QuickEchoClipboardAttachmentKind.Image => "image",
        QuickEchoClipboardAttachmentKind.WebClipPending => "web_clip_pending",
        _ => "none",
    };

    /// <summary>
    /// Images give no prompt text; their content exists only in Base64DataUrl.
    /// </summary>
    public string? PromptText => Kind switch
    {
        QuickEchoClipboardAttachmentKind.Text => Text,
        QuickEchoClipboardAttachmentKind.WebClipPending => Url?.AbsoluteUri,
        _ => null,
    };

    private static string? Preview(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // A 250-char text previews as its first 200 chars plus "...", 203 chars in all.
        return text.Length <= 200 ? text : text[..200] + "...";
    }
}
