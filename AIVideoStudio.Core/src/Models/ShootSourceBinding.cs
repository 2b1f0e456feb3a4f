/*
 * Immutable binding of a role to a reference id and hash string; every supply and masking flag
 * defaults to false.
 */
namespace AIVideoStudio.Core.Models;

public sealed record ShootSourceBinding(
    string Role,
    string ReferenceId,
    string Sha256,
    bool SuppliesProduct = false,
    bool SuppliesStyle = false,
    bool SuppliesPhotography = false,
    bool SuppliesIdentity = false,
    bool MaskPerson = false,
    bool SuppliesBody = false);
