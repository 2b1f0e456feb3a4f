/*
 * Reduces free-form line-set codes to A, B or C, and maps them to indices and display labels. For
 * shoot style, C is folded into B.
 */
using System;

namespace AIVideoStudio.Core.Services
{
    public static class PhotoLineSets
    {
        public const string A = "A";
        public const string B = "B";
        public const string C = "C";
        public const int RealisticIndex = 0;
        public const int StylizedIndex = 1;
        public const int SeedreamIndex = 2;

        public static string Normalize(string value)
        {
            // Matching ignores case and surrounding spaces, so " c " gives C; null, empty or
            // unrecognised values fall back to A.
            return (value ?? string.Empty).Trim().ToUpperInvariant() switch
            { B => B, C => C, _ => A };
        }

        /// <summary>C is folded into B; the shoot style is A or B only.</summary>
        public static string NormalizeShootStyle(string value)
        {
            string normalized = Normalize(value);
            return normalized == C ? B : normalized;
        }

        /// <summary>
        /// Both B and C give StylizedIndex, so IndexOf never returns SeedreamIndex, though
        /// FromIndex turns it back into C; any other index maps to A.
        /// </summary>
        public static int IndexOf(string value) => NormalizeShootStyle(value) == B
            ? StylizedIndex : RealisticIndex;

        public static string FromIndex(int index) => index switch
        { StylizedIndex => B, SeedreamIndex => C, _ => A };

        /// <summary>
        /// B and C get the stylized-leaning label, everything else the realistic-leaning one.
        /// </summary>
        public static string LabelOf(string value) => NormalizeShootStyle(value) == B
            ? "偏风格化" : "偏写实";
    }
}
