namespace ObvaTro.Core;

/// <summary>
/// Methods that exist on .NET 7 and later. This build targets .NET 6 so it still runs on
/// Windows 7/8/8.1 (whose last runtime is .NET 6), so the few places that want them ship here.
/// </summary>
public static class Net6Compat
{
    /// <summary>Fills the whole buffer, or throws System.IO.EndOfStreamException.</summary>
    public static void ReadExactly(this Stream stream, Span<byte> buffer)
    {
        while (buffer.Length > 0)
        {
            var read = stream.Read(buffer);
            // Read returns 0 at the end of the stream. Without this the loop would never end.
            if (read <= 0) throw new EndOfStreamException();
            // Partial reads are normal, so the loop keeps going on the unfilled rest.
            buffer = buffer[read..];
        }
    }

    public static void ReadExactly(this Stream stream, byte[] buffer, int offset, int count)
        => stream.ReadExactly(buffer.AsSpan(offset, count));
}
