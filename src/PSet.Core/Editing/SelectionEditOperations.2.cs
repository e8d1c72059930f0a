using PSet.Core.Commands;
using PSet.Core.Geometry;
using PSet.Core.Model;
using PSet.Core.Selection;

namespace PSet.Core.Editing;

/// <summary>DOC-06 7.4/7.5: selection-aware pixel editing primitives. Standard editing rule:
/// only positions where ISelectionMask.Contains == true are affected; outside selection
/// untouched, read back as PassThroughIndex (transparent).</summary>
public static class SelectionEditOperations
{
    // Synchronous cel read: copies RECT of cels.GetOrCreate(frameIndex) into a fresh standalone
    // buffer (never a live alias). When `mask` is non-null every position the mask does not contain
    // reads as PassThroughIndex; the 3-arg overload forwards with no mask.
    public static byte[] ReadPixels(DotLayer layer, int frameIndex, RectI rect)
        => ReadPixels(layer, frameIndex, rect, null, 0xFF);

    /// <summary>
    /// rect is not clamped; every position in it must lie inside the cel.
    /// </summary>
    public static byte[] ReadPixels(DotLayer layer, int frameIndex, RectI rect, ISelectionMask? mask, byte passThroughIndex = 255)
    {
        PixelBuffer buffer = layer.Cels.GetOrCreate(frameIndex);
        byte[] out_ = new byte[rect.Width * rect.Height];
        for( int y = 0; y < rect.Height; y++ )
        {
            for( int x = 0; x < rect.Width; x++ )
            {
                int selX = rect.Left + x;
                int selY = rect.Top + y;
                // Unselected positions read as pass-through, so the copied block is transparent
                // outside the mask.
                out_[y * rect.Width + x] = (mask is null || mask.Contains(selX, selY)) ? buffer[selX, selY] : passThroughIndex;
            }
        }
        return out_;
    }

    /// <summary>DOC-06 7.5 — the "transparent clear" core for cut/delete: clears every position
    /// within RECT to PassThroughIndex and registers the undo entry through StrokeShadowBuffer
    /// (null when nothing changed).</summary>
    public static PixelTileDiffCommand? ClearRegion(DotLayer layer, int frameIndex, RectI rect, string label, byte passThroughIndex = 255)
        => ClearRegion(layer, frameIndex, rect, null, label, passThroughIndex);

    /// <summary>Mask-aware variant (mask == null == the ClearRegion above): only positions where
    /// mask.Contains(...) == true within RECT are cleared; positions outside the mask are not touched.</summary>
    public static PixelTileDiffCommand? ClearRegion(DotLayer layer, int frameIndex, RectI rect, ISelectionMask? mask, string label, byte passThroughIndex = 255)
    {
        // Every cleared pixel is written through the shadow, so the undo entry covers exactly the
        // touched tiles.
        var shadow = new StrokeShadowBuffer(layer, frameIndex);
        for( int y = 0; y < rect.Height; y++ )
        {
            for( int x = 0; x < rect.Width; x++ )
            {
                int selX = rect.Left + x;
                int selY = rect.Top + y;
                // Writing pass-through over a pixel that already holds it still touches its tile,
                // but EndStroke drops unchanged tiles, so clearing an empty region returns null.
                if( mask is null || mask.Contains(selX, selY) ) shadow.Write(selX, selY, passThroughIndex);
            }
        }
        return shadow.EndStroke(label, layer.Id);
    }
}
