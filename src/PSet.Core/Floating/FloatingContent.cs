/*
 * Immutable holder for floating dots awaiting commit, tied to a target layer and to the selection
 * as it was before. Its canvas bounds come from Transform, a mutable Transform2D, so tools can
 * move or scale the content without a new FloatingContent. E.g. Width 10 with ScaleX -1.5 and
 * OffsetX 2.5 gives a rect at X 3 of width 15.
 */
using PSet.Core.Geometry;
using PSet.Core.Selection;

namespace PSet.Core.Floating;

/// <summary>確定前の浮動ドット。Pixels/Mask/Work は Width×Height の行主順。</summary>
public sealed class FloatingContent
{
    public FloatingContent(byte[] pixels, int width, int height, Transform2D transform, Guid targetLayerId,
        RectI? originRect, bool tracksSelection, bool[]? mask, ISelectionMask? selectionBefore, byte[]? work)
    {
        Pixels = pixels;
        Width = width;
        Height = height;
        Transform = transform;
        TargetLayerId = targetLayerId;
        OriginRect = originRect;
        TracksSelection = tracksSelection;
        Mask = mask;
        SelectionBefore = selectionBefore;
        Work = work;
    }

    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Stored as passed, not cloned; changes made through it move the bounds this object reports.
    /// </summary>
    public Transform2D Transform { get; }
    public Guid TargetLayerId { get; }

    /// <summary>レイヤーから切り出した元の矩形。外部から貼り付けた内容では null。</summary>
    public RectI? OriginRect { get; }
    public bool TracksSelection { get; }

    /// <summary>選択外のセルを false にしたマスク。全セル選択なら null。</summary>
    public bool[]? Mask { get; }
    public ISelectionMask? SelectionBefore { get; }
    public byte[]? Work { get; }

    /// <summary>変形後にキャンバス上で占める矩形（鏡映は向きだけで、大きさは倍率の絶対値）。</summary>
    public RectI GetDestinationBounds() => new(
        (int)Math.Round(Transform.OffsetX, MidpointRounding.AwayFromZero),
        (int)Math.Round(Transform.OffsetY, MidpointRounding.AwayFromZero),
        Math.Max(1, (int)Math.Round(Width * Math.Abs(Transform.ScaleX), MidpointRounding.AwayFromZero)),
        Math.Max(1, (int)Math.Round(Height * Math.Abs(Transform.ScaleY), MidpointRounding.AwayFromZero)));
}
