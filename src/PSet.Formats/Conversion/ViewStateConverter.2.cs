/*
 * Copies view state fields into a DTO for saving, and writes a loaded DTO back into an existing
 * ViewState. The grid color travels as "#RRGGBB" text and the preview mode as its enum name.
 */
using PSet.Core.Model;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>ビュー状態の DOC-03 3.7 で定めた基本ビュー状態 DTO との相互変換を行う。</summary>
public static class ViewStateConverter
{
    /// <summary>
    /// 保存時の <see cref="ViewState"/> から <see cref="ViewStateDto"/> を生成する（DOC-03 3.7）。
    /// </summary>
    public static ViewStateDto ToDto(ViewState state)
    {
        return new ViewStateDto
        {
            ZoomLevelIndex = state.ZoomLevelIndex,
            ScrollX = state.ScrollX,
            ScrollY = state.ScrollY,
            ShowDotGrid = state.ShowDotGrid,
            ShowGuideGrid = state.ShowGuideGrid,
            GuideGridX = state.GuideGridX,
            GuideGridY = state.GuideGridY,
            GridColor = state.GridColor.ToString(),
            PreviewMode = state.PreviewMode.ToString(),
            CurrentFrameIndex = state.CurrentFrameIndex,
        };
    }

    /// <summary>
    /// 復元した <see cref="ViewStateDto"/> の値を既存の <see cref="ViewState"/> へ反映する
    /// （DOC-03 3.7）。
    /// </summary>
    public static void ApplyTo(ViewState state, ViewStateDto dto)
    {
        // ApplyTo updates the given object in place, in this order. If the grid color or preview
        // mode fails to parse, the fields already assigned stay changed.
        state.ZoomLevelIndex = dto.ZoomLevelIndex;
        state.ScrollX = dto.ScrollX;
        state.ScrollY = dto.ScrollY;
        state.ShowDotGrid = dto.ShowDotGrid;
        state.ShowGuideGrid = dto.ShowGuideGrid;
        state.GuideGridX = dto.GuideGridX;
        state.GuideGridY = dto.GuideGridY;
        state.GridColor = RgbColorText.Parse(dto.GridColor);
        state.PreviewMode = Enum.Parse<PreviewMode>(dto.PreviewMode);
        // No range check happens here. ProjectConverter.ClampCurrentFrameIndex is the method that
        // corrects an out-of-range frame index.
        state.CurrentFrameIndex = dto.CurrentFrameIndex;
    }
}
