using System;
using System.Collections.Generic;

namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// Split a capture's customer copy total across its pieces (Portrait strips
/// of 4x6: 1 copy = 1 piece; Landscape 4x8 halves: 2 copies = 2 pieces =
/// one copy of each half, 3 copies = 2 + 1). Copies are the source of
/// truth; the returned sheet counts always sum to copies, and the piece
/// count is clamped to the number of copies (4 copies in 2 halves = 2 + 2;
/// 3 in 2 halves = 2 + 1).
/// </summary>
internal static class PrintPieces
{
    internal static IReadOnlyList<int> SplitCopies(int copies, int pieces)
    {
        // Copies must be at least 1, because Math.Clamp throws when its max is below its min;
        // fewer copies than pieces shrinks the piece count.
        var piecesCount = Math.Clamp(pieces, 1, copies);
        var baseCopies = copies / piecesCount;
        var extra = copies % piecesCount;
        var counts = new int[piecesCount];
        // The first copies % piecesCount pieces take one extra sheet: 5 copies in 2 pieces gives 3
        // + 2.
        for (var piece = 0; piece < piecesCount; piece++)
        {
            counts[piece] = piece < extra ? baseCopies + 1 : baseCopies;
        }

        return counts;
    }
}
