/*
 * Two placements for an imported image on the canvas: top-left corner or centre.
 */
namespace PSet.App.Views;

/// <summary>取り込んだ画像をキャンバスのどこに置くか。</summary>
public enum DotImportPlacement
{
    TopLeft,
    Center,
}
