/*
 * Represents a selection as a mask that reports, for each dot, whether it is selected. The mask is
 * either a plain rectangle or a boolean bitmap cut down to the smallest box around its selected
 * dots. BitmapSelection scans the input once to find the extent and the count, then copies only
 * that window. Its Contains checks the box first, so a query outside the box returns false instead
 * of indexing out of range. SelectionOutlineBuilder tests each selected dot's neighbours,
 * including ones just outside the bounds, and emits a unit segment wherever a selected dot meets
 * an unselected one.
 */
using System;
using System.Collections.Generic;
using PSet.Core.Geometry;

namespace PSet.Core.Selection;

/// <summary>矩形の選択マスク。</summary>
public sealed class RectSelection : ISelectionMask
{
    /// <summary>矩形の選択マスクを初期化する。</summary>
    /// <param name="rect">選択矩形。</param>
    public RectSelection(RectI rect)
    {
        Rect = rect;
    }

    /// <summary>選択矩形を取得する。</summary>
    public RectI Rect { get; }

    /// <inheritdoc/>
    public RectI Bounds => Rect;

    /// <inheritdoc/>
    public bool IsEmpty => Rect.IsEmpty;

    /// <inheritdoc/>
    public bool Contains(int dx, int dy)
    {
        return Rect.Contains(dx, dy);
    }
}

/// <summary>ビットマップの選択マスク（バウンディングボックスへ切り詰めて保持）。</summary>
public sealed class BitmapSelection : ISelectionMask
{
    /// <summary>
    /// Row-major, Bounds.Width entries per row, covering only Bounds; zero-length when no dot is
    /// selected.
    /// </summary>
    private readonly bool[] _mask;

    /// <summary>領域と、その左上から行主順で並んだマスクからビットマップ選択を生成する。</summary>
    /// <param name="region">マスクが対応する領域。</param>
    /// <param name="mask">領域の寸法分の行主順マスク。</param>
    public BitmapSelection(RectI region, bool[] mask)
    {
        // The first selected dot replaces all four sentinels; they survive only when count ends at
        // 0, and that case returns before they are used.
        int minX = int.MaxValue;
        int minY = int.MaxValue;
        int maxX = int.MinValue;
        int maxY = int.MinValue;
        var count = 0;

        // The input is read as y * region.Width + x, so it must hold at least region.Width *
        // region.Height entries.
        for (var y = 0; y < region.Height; y++)
        {
            var rowOffset = y * region.Width;
            for (var x = 0; x < region.Width; x++)
            {
                if (!mask[rowOffset + x]) continue;

                count++;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        DotCount = count;
        // With no selected dots, keep empty bounds and an empty array instead of building a box
        // from the sentinels.
        if (count == 0)
        {
            Bounds = RectI.Empty;
            _mask = Array.Empty<bool>();
            return;
        }

        // minX and minY are local to the mask, so region.Left and region.Top are added back.
        // Example: region at (10,20) with dots set at local x 2..4 on row 1 gives bounds
        // (12,21,3,1).
        var bounds = new RectI(region.Left + minX, region.Top + minY, maxX - minX + 1, maxY - minY + 1);
        Bounds = bounds;
        _mask = new bool[bounds.Width * bounds.Height];

        for (var row = 0; row < bounds.Height; row++)
        {
            // Copy the trimmed window: destination row `row` comes from source row minY+row,
            // offset by minX columns.
            var srcRowOffset = (minY + row) * region.Width;
            var dstRowOffset = row * bounds.Width;
            for (var col = 0; col < bounds.Width; col++)
            {
                _mask[dstRowOffset + col] = mask[srcRowOffset + minX + col];
            }
        }
    }

    /// <inheritdoc/>
    public RectI Bounds { get; }

    /// <summary>選択されているドット数を取得する。</summary>
    public int DotCount { get; }

    /// <inheritdoc/>
    public bool IsEmpty => DotCount == 0;

    /// <inheritdoc/>
    public bool Contains(int dx, int dy)
    {
        // Nothing outside the trimmed box is selected, and this check also keeps the index below
        // inside _mask.
        if (dx < Bounds.Left || dx >= Bounds.Right || dy < Bounds.Top || dy >= Bounds.Bottom)
        {
            return false;
        }

        // Convert canvas coordinates to the trimmed mask. With bounds (12,21,3,1), dot (13,21)
        // reads index 0*3+1 = 1.
        return _mask[(dy - Bounds.Top) * Bounds.Width + (dx - Bounds.Left)];
    }
}

/// <summary>選択マスクの境界エッジを算出するビルダー（SEL-07）。</summary>
public static class SelectionOutlineBuilder
{
    /// <summary>マスクの境界点線を算出する。</summary>
    /// <param name="mask">対象マスク。</param>
    /// <returns>境界線分（点対の列）。空のマスクなら空のリストを返す。</returns>
    public static IReadOnlyList<(PointI Start, PointI End)> Build(ISelectionMask mask)
    {
        if (mask.IsEmpty)
        {
            return Array.Empty<(PointI, PointI)>();
        }

        var box = mask.Bounds;
        // The capacity is only an initial guess of one edge per box dot; the list grows if more
        // are found.
        var edges = new List<(PointI Start, PointI End)>(box.Width * box.Height);

        for (var y = box.Top; y < box.Bottom; y++)
        {
            for (var x = box.Left; x < box.Right; x++)
            {
                // Only selected dots produce edges, and a side is emitted only when the neighbour
                // across it is unselected, so a side shared by two selected dots never appears.
                if (!mask.Contains(x, y)) continue;

                // Segments run between dot corners: the top side is (x,y)-(x+1,y), the bottom uses
                // y+1, the left x, the right x+1. A lone dot at (3,4) gives the four sides of the
                // square (3,4)-(4,5).
                if (!mask.Contains(x, y - 1)) edges.Add((new PointI(x, y), new PointI(x + 1, y)));
                if (!mask.Contains(x, y + 1)) edges.Add((new PointI(x, y + 1), new PointI(x + 1, y + 1)));
                if (!mask.Contains(x - 1, y)) edges.Add((new PointI(x, y), new PointI(x, y + 1)));
                if (!mask.Contains(x + 1, y)) edges.Add((new PointI(x + 1, y), new PointI(x + 1, y + 1)));
            }
        }

        // Segments are not joined into paths; they come in row-scan order, top to bottom and left
        // to right.
        return edges;
    }
}
