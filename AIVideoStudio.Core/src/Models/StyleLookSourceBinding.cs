/*
 * Ties a referenced input, keyed by ID and SHA-256 text, to a role.
 */
namespace AIVideoStudio.Core.Models;

/// <summary>
/// Every flag defaults to false, so a binding supplies nothing unless set.
/// </summary>
public sealed record StyleLookSourceBinding(
    string Role,
    string ReferenceId,
    string Sha256,
    bool SuppliesProduct = false,
    bool SuppliesStyle = false,
    bool SuppliesPhotography = false,
    bool SuppliesIdentity = false,
    bool MaskPerson = false,
    bool SuppliesBody = false);
