/*
 * Builds the English instruction text for a native video edit with no template, turning a job's
 * submitted reference images and their role lines into numbered @Image references against @Video1.
 * Build reads both lists from ReviewedVideoExecution and picks at most one portrait reference to
 * drive face and hair replacement. It labels every other image through ShortRole, then appends
 * fixed replacement, removal, preservation and isolation rules. Image numbers are list positions
 * plus one, so the image list and the role list are read as parallel, and the result is one
 * space-joined paragraph.
 */
using AIVideoStudio.Core.Models;

namespace AIVideoStudio.Core.Services;

/// <summary>
/// Replacement prompt for generic native video edit (no template). Uses STRICT
/// @Image{n} / @Video{n} references, replacement wording and identity lock.
/// The @Image numbering MUST match the submitted reference image ORDER, which
/// in turn must match ReviewedVideoExecution.ExecutionRoles line for line.
/// </summary>
public static class GenericVideoPrompt
{
    public static string Build(JobRecord job)
    {
        var images = ReviewedVideoExecution.SubmittedImages(job);
        var roles = ReviewedVideoExecution.ExecutionRoles(job);
        // With no images there is nothing for any @Image number to point at, so the build stops
        // with a coded studio error instead of emitting a prompt.
        if (images.Count == 0)
        {
            throw new VideoStudioException(
                "没有可用的客户图片，无法生成视频。",
                "GenericPromptNoImages");
        }

        // @Image number position of a portrait-like reference image (1-based), 0 = none
        var portraitIndex = 0;
        // Scans the role lines, not the images, and keeps only the first match; e.g. roles
        // ["customer_outfit", "selected portrait", "whole head"] give portraitIndex 2.
        for (var i = 0; i < roles.Count; i++)
        {
            var role = roles[i] ?? "";
            if (role.Contains("selected_identity", StringComparison.OrdinalIgnoreCase)
                || role.Contains("selected portrait", StringComparison.OrdinalIgnoreCase)
                || role.Contains("whole head", StringComparison.OrdinalIgnoreCase))
            {
                portraitIndex = i + 1;
                break;
            }
        }

        var parts = new List<string>
        {
            "Edit @Video1.",
        };
        // When a portrait is found, only that image may replace the face and hair; otherwise the
        // prompt tells the model to keep the video person's own face.
        if (portraitIndex > 0)
        {
            parts.Add(
                $"IDENTITY — @Image{portraitIndex} is the only face and hairstyle authority; replace @Video1's face and hairstyle with it, never keep or blend the reference face. @Image{portraitIndex} supplies no clothing, body, pose, scene or background.");
        }
        else
        {
            parts.Add(
                "IDENTITY — keep @Video1's person's face and hairstyle unchanged.");
        }

        // Collects a label for every image except the portrait, so the portrait is never also
        // listed as a clothing or product source.
        var clothing = new List<string>();
        for (var i = 0; i < images.Count; i++)
        {
            if (i + 1 == portraitIndex)
            {
                continue;
            }
            // ElementAtOrDefault covers a role list shorter than the image list; a missing role
            // becomes "" and ShortRole labels it "customer source item".
            var role = roles.ElementAtOrDefault(i) ?? "";
            clothing.Add($"@Image{i + 1} = {ShortRole(role)}");
        }
        // If the only image is the portrait, the list is empty and both customer-source sentences
        // are left out; e.g. outfit then portrait yields "CUSTOMER SOURCES — @Image1 = customer
        // outfit/item source."
        if (clothing.Count > 0)
        {
            parts.Add($"CUSTOMER SOURCES — {string.Join("; ", clothing)}.");
            parts.Add(
                "Use each customer image only for the role it is assigned. Outfit images supply visible garments, shoes and worn accessories; product images supply the named product. Multiple views of the same item are one item, never several. A flat-lay/board is not a worn look: take its items only, never its layout, background, folds or labels.");
        }
        parts.Add(
            "REPLACEMENT — replace only the items and body positions clearly shown by a customer source; if an item's position, identity or role is unclear, preserve @Video1's original item. Do not invent, add or copy a replacement for an unsupplied position. A supplied complete look is worn from the first frame to the last; a supplied add-on is worn/carried from the first frame. Exactly one bag, one headwear item and at most one outer layer.");
        parts.Add(
            "OLD GARMENT — at every replaced position remove the reference item completely, including attached components: shoulder epaulettes, shoulder tabs, zippers, snaps, buttons, quilting, pockets, cuffs, trims and hardware. Preserve every reference item at a position that is not replaced.");
        parts.Add(
            "Keep @Video1's body, pose, actions, camera, cuts, timing, lighting, scene and background. Head presence follows @Video1: never invent or crop a head. Never revert to the reference outfit at the final frame.");
        parts.Add(
            "SOURCE ISOLATION — never paste, insert, collage, inset or reproduce a customer photo, crop or board in any frame or panel; do not copy its pose, background or layout.");
        parts.Add(
            "If a position is uncertain, prefer preserving the reference over guessing. No text, caption, subtitle or watermark.");
        // Sections are joined with single spaces into one paragraph, in the order added above.
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Maps a free-form role line to a short label by substring tests checked in order, so the
    /// first matching group wins; e.g. "customer_outfit product" becomes "customer outfit/item
    /// source", not the product label.
    /// </summary>
    private static string ShortRole(string role)
    {
        if (role.Contains("selected_identity", StringComparison.OrdinalIgnoreCase)
            || role.Contains("selected portrait", StringComparison.OrdinalIgnoreCase))
        {
            return "identity portrait: face, hair and whole head only";
        }
        if (role.Contains("customer_outfit", StringComparison.OrdinalIgnoreCase)
            || role.Contains("customer look", StringComparison.OrdinalIgnoreCase)
            || role.Contains("customer_look", StringComparison.OrdinalIgnoreCase))
        {
            return "customer outfit/item source";
        }
        // The bare "product" test catches any role containing that word that was not already
        // claimed by an identity or outfit test.
        if (role.Contains("exact_product", StringComparison.OrdinalIgnoreCase)
            || role.Contains("customer add", StringComparison.OrdinalIgnoreCase)
            || role.Contains("product", StringComparison.OrdinalIgnoreCase))
        {
            return "customer product/add-on source";
        }
        if (role.Contains("subject", StringComparison.OrdinalIgnoreCase))
        {
            return "additional supplied subject";
        }
        if (role.Contains("background", StringComparison.OrdinalIgnoreCase))
        {
            return "background plate only";
        }
        if (role.Contains("first frame", StringComparison.OrdinalIgnoreCase))
        {
            return "approved opening first frame";
        }
        // Anything unmatched, including an empty role, gets this generic label.
        return "customer source item";
    }
}
