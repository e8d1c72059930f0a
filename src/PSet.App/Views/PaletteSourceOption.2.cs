/*
 * Builds the list of starting palettes to choose from; each option holds a display name, a palette
 * and an optional source. The loader reads every palette in the install and user folders and makes
 * one option per palette, adding the （標準） suffix to built-in ones. The source of each option is a
 * FilePaletteSource with a relative "palettes/" path. The loader does not set IsBlank, so every
 * option it makes has it false.
 */
using System.IO;
using PSet.Core.Model;
using PSet.Core.Presets;
using PSet.Core.Services;

namespace PSet.App.Views;

/// <summary>パレットの読込元を表す選択肢。</summary>
public sealed class PaletteSourceOption
{
    /// <summary>コントロールに表示する名前。</summary>
    public required string DisplayName { get; init; }

    /// <summary>空のパレットを表す選択肢かどうか。</summary>
    public bool IsBlank { get; init; }

    /// <summary>パレットの読込元。</summary>
    public PresetPaletteSource? Source { get; init; }

    /// <summary>初期値として使用するパレットを指す。</summary>
    public required Palette Palette { get; init; }

    /// <summary>表示名を返す。</summary>
    public override string ToString()
    {
        // Controls that show the object itself, with no display path, show this name.
        return DisplayName;
    }
}

internal static class PaletteSourceOptionLoader
{
    /// <summary>保存されているパレットを読み込み、選択肢の一覧を作る。</summary>
    public static async Task<List<PaletteSourceOption>> LoadAsync(IPaletteRepository paletteRepository)
    {
        var options = new List<PaletteSourceOption>();
        // Because of ConfigureAwait(false), the rest of the method may run off the UI thread; it
        // only builds a list and touches no controls.
        var result = await paletteRepository.GetAllAsync([Bootstrap.AppDataPaths.InstallPalettes, Bootstrap.AppDataPaths.UserPalettes])
                                            .ConfigureAwait(false);
        foreach (var saved in result.Palettes)
        {
            var fileName = Path.GetFileName(saved.Path);
            var displayName = Path.GetFileNameWithoutExtension(saved.Path);
            if (saved.IsBuiltIn)
            {
                displayName = $"{displayName}（標準）";
            }
            // The same "palettes/" prefix is used whichever folder the file came from. For
            // example, sky.psetpal gives "palettes/sky.psetpal".
            var source = new FilePaletteSource { Path = $"palettes/{fileName}" };
            options.Add(new PaletteSourceOption { DisplayName = displayName, Source = source, Palette = saved.Palette });
        }
        return options;
    }
}
