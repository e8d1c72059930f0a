/*
 * Copies view state between ViewState and its DTO field by field in both directions, with the grid
 * color stored as '#RRGGBB' text and the preview mode as its enum name.
 */
using PSet.Core.Imaging;
using PSet.Core.Model;
using PSet.Formats.Dto;

namespace PSet.Formats.Conversion;

/// <summary>
/// 表示状態（DOC-03 §3.8。<see cref="ViewState"/>）のDTO変換。
/// </summary>
public static class ViewStateConverter
{
    /// <summary>
    /// <see cref="ViewState"/> → <see cref="ViewStateDto"/>。<see cref="ProjectConverter.ToManifest"/>
    /// から呼ばれる。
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
            ShowOnionSkinPrevious = state.ShowOnionSkinPrevious,
            ShowOnionSkinNext = state.ShowOnionSkinNext,
            GuideGridX = state.GuideGridX,
            GuideGridY = state.GuideGridY,
            GridColor = state.GridColor.ToString(),
            PreviewMode = state.PreviewMode.ToString(),
            CurrentFrameIndex = state.CurrentFrameIndex
        };
    }

    /// <summary>
    /// <see cref="ViewStateDto"/> の値を <see cref="ViewState"/> へ書き込む。
    /// </summary>
    public static void ApplyTo(ViewState state, ViewStateDto dto)
    {
        // Fields are written in order, so if the grid color or preview mode fails to parse, the
        // fields before it have already been overwritten and the state is left partly updated.
        state.ZoomLevelIndex = dto.ZoomLevelIndex;
        state.ScrollX = dto.ScrollX;
        state.ScrollY = dto.ScrollY;
        state.ShowDotGrid = dto.ShowDotGrid;
        state.ShowGuideGrid = dto.ShowGuideGrid;
        state.ShowOnionSkinPrevious = dto.ShowOnionSkinPrevious;
        state.ShowOnionSkinNext = dto.ShowOnionSkinNext;
        state.GuideGridX = dto.GuideGridX;
        state.GuideGridY = dto.GuideGridY;
        // RgbColorText.Parse throws FormatException and Enum.Parse throws ArgumentException on bad
        // text, and neither is caught here.
        state.GridColor = RgbColorText.Parse(dto.GridColor);
        state.PreviewMode = Enum.Parse<PreviewMode>(dto.PreviewMode);
        // The frame index is stored without a range check; ProjectConverter's
        // ClampCurrentFrameIndex is the shown code that resets an out-of-range value to 0.
        state.CurrentFrameIndex = dto.CurrentFrameIndex;
    }
}
