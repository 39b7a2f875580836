using Avalonia.Platform.Storage;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Writes a save-picker target without the truncate-then-write failure mode:
/// OpenWriteAsync does not necessarily truncate, so overwriting a longer file
/// with a shorter one could leave the old tail in place. After writing, the
/// stream is cut to the current position.
/// </summary>
internal static class SafeStorageWriter
{
    public static async Task WriteTextAsync(IStorageFile file, string text)
    {
        await using var stream = await file.OpenWriteAsync();
        await WriteTextAsync(stream, text);
    }

    public static async Task WriteBytesAsync(IStorageFile file, byte[] bytes)
    {
        await using var stream = await file.OpenWriteAsync();
        await WriteBytesAsync(stream, bytes);
    }

    internal static async Task WriteTextAsync(Stream stream, string text)
    {
        // leaveOpen keeps the stream usable for truncation after the writer flushes on dispose.
        await using (var writer = new StreamWriter(stream, leaveOpen: true))
            await writer.WriteAsync(text);
        TruncateToPosition(stream);
    }

    internal static async Task WriteBytesAsync(Stream stream, byte[] bytes)
    {
        // Truncation must follow the write; cutting first would be undone by nothing and lose the
        // position alignment.
        await stream.WriteAsync(bytes.AsMemory());
        TruncateToPosition(stream);
    }

    /// <summary>
    /// Runs only when the stream is longer than what was written, e.g. 100 new bytes over a
    /// 300-byte file drops the last 200.
    /// </summary>
    private static void TruncateToPosition(Stream stream)
    {
        // Only seekable, writable targets can be position-aligned; a platform
        // stream that refuses either keeps the previous behaviour rather than
        // aborting the export.
        if (stream.CanSeek && stream.CanWrite && stream.Position < stream.Length)
            stream.SetLength(stream.Position);
    }
}
