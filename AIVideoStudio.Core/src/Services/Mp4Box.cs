using System.Buffers.Binary;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// One ISO-BMFF box: a four-character type followed by its content.
/// </summary>
internal sealed class Mp4Box
{
    public Mp4Box(string type, byte[] content)
    {
        Type = type;
        Content = content;
    }

    /// Always four ASCII characters.
    public string Type { get; }

    public byte[] Content { get; }

    public void Write(Stream stream)
    {
        Span<byte> header = stackalloc byte[8];
        // The size field is 8 plus the content length; 12 content bytes give 20. Only the 32-bit
        // size form is written.
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)(8 + Content.Length));
        // Each character is narrowed to one byte, so Type must be four ASCII characters.
        header[4] = (byte)Type[0]; header[5] = (byte)Type[1]; header[6] = (byte)Type[2]; header[7] = (byte)Type[3];
        stream.Write(header);
        stream.Write(Content);
    }

    /// Total size including the big-endian Size and FourCC — the value every parent's Size must carry.
    public long SerializedSize => 8 + Content.Length;
}
