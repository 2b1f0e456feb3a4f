/*
 * Holds the ordered reference images of a shoot, each with a role, path, SHA-256 hex digest and
 * authority, and supports lookup by role and replacing the background image.
 */
using System.Security.Cryptography;

namespace AIVideoStudio.Core.Services.StyleShootV2;

public sealed record StyleShootV2ReferenceSlot(int Index, StyleShootV2ReferenceRole Role, string Path, string Sha256, string Authority)
{
    public string ImageTag => $"@Image{Index}";
}

public sealed record StyleShootV2ReferencePlan(IReadOnlyList<StyleShootV2ReferenceSlot> Slots, string Version = "style-v2.0")
{
    public StyleShootV2ReferenceSlot? Slot(StyleShootV2ReferenceRole role) => Slots.FirstOrDefault(slot => slot.Role == role);
    public StyleShootV2ReferenceSlot Require(StyleShootV2ReferenceRole role) => Slot(role) ?? throw new InvalidOperationException($"ReferencePlan 缺少 {role} slot。");
    public StyleShootV2ReferencePlan WithBackground(string path)
    {
        string full = Path.GetFullPath(path);
        // Every Background slot gets the new full path and a hash of the file's whole contents;
        // other slots and the version stay unchanged.
        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(full)));
        return this with { Slots = Slots.Select(slot => slot.Role == StyleShootV2ReferenceRole.Background
            ? slot with { Path = full, Sha256 = hash } : slot).ToArray() };
    }
}
