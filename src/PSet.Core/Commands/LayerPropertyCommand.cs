/*
 * Writes a boxed before or after value into one node property, chosen by a kind enum and found by
 * Guid. Execute writes the after value and Undo the before value, and both notify a structure
 * change.
 */
using System;
using PSet.Core.Model;

namespace PSet.Core.Commands;

/// <summary>
/// Changes one display property of a node (<paramref name="layerId"/> finds the node at Execute/Undo time -- see
/// <see cref="LayerMoveCommand"/> for why locations are captured as Guid, not as live node references) from
/// <paramref name="before"/> to <paramref name="after"/> (or back).
/// </summary>
/// <remarks>
/// The clip properties apply only to a <see cref="DotLayer"/>; on other nodes they are ignored.
/// </remarks>
public sealed class LayerPropertyCommand : IEditCommand
{
    public string Label { get; }
    private readonly Guid _layerId;
    private readonly LayerPropertyKind _kind;
    /// <summary>
    /// Stored as object, so the value's type must match the kind: string for Name, double for
    /// Opacity and bool for the rest.
    /// </summary>
    private readonly object? _before;
    private readonly object? _after;

    public LayerPropertyCommand(string label, Guid layerId, LayerPropertyKind kind, object? before, object? after)
    {
        _layerId = layerId;
        _kind = kind;
        _before = before;
        _after = after;
        Label = label;
    }

    public void Execute(EditContext ctx) => Apply(ctx, _after);

    public void Undo(EditContext ctx) => Apply(ctx, _before);

    private void Apply(EditContext ctx, object? value)
    {
        LayerNode node = LayerCommandSupport.ResolveNode(ctx, _layerId);
        switch (_kind)
        {
            case LayerPropertyKind.Name:
                // Each case unboxes with a direct cast, so a value of the wrong type throws
                // InvalidCastException, and a null for a bool or double kind throws
                // NullReferenceException.
                node.Name = (string)value!;
                break;
            case LayerPropertyKind.IsVisible:
                node.IsVisible = (bool)value!;
                break;
            case LayerPropertyKind.IsLocked:
                node.IsLocked = (bool)value!;
                break;
            case LayerPropertyKind.Opacity:
                node.Opacity = (double)value!;
                break;
            case LayerPropertyKind.IsClipped:
                // On a node that is not a DotLayer nothing changes, but the notification below
                // still fires.
                if (node is DotLayer dotLayer)
                {
                    dotLayer.IsClipped = (bool)value!;
                }
                break;
            case LayerPropertyKind.IsClipTransparent:
                if (node is DotLayer clipDotLayer)
                {
                    clipDotLayer.IsClipTransparent = (bool)value!;
                }
                break;
            default:
                // An unknown kind throws before any notification and leaves the node unchanged.
                throw new NotSupportedException($"Unknown LayerPropertyKind: {_kind}");
        }

        ctx.NotifyStructureChanged();
    }
}
