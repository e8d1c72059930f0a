/*
 * Maps each saved palette returned by the repository to a PaletteSourceOption. Its source is a
 * file path under palettes/ built from the file name alone.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using PSet.App.Bootstrap;
using PSet.App.Resources;
using PSet.Core.Presets;
using PSet.Core.Services;

namespace PSet.App.Views;

internal static class PaletteSourceOptionLoader
{
    // 組込パレットとユーザー作成パレットの双方を対象に、プリセットへの保存に使える選択肢を列挙する。
    public static async Task<List<PaletteSourceOption>> LoadAsync(IPaletteRepository paletteRepository)
    {
        var options = new List<PaletteSourceOption>();
        var result = await paletteRepository.GetAllAsync(new[]
        {
            AppDataPaths.InstallPalettes,
            AppDataPaths.UserPalettes,
        }).ConfigureAwait(false);
        // The loop after this await touches no UI, so it need not resume on the caller's context.
        foreach (var saved in result.Palettes)
        {
            var fileName = Path.GetFileName(saved.Path);
            var displayName = Path.GetFileNameWithoutExtension(saved.Path);
            if (saved.IsBuiltIn)
            {
                // For example, a built-in Mono.psetpal is shown as Mono followed by the localized
                // built-in suffix.
                displayName += Strings.Pal_BuiltInSuffix;
            }

            options.Add(new PaletteSourceOption
            {
                DisplayName = displayName,
                Source = new FilePaletteSource { Path = "palettes/" + fileName },
                Palette = saved.Palette,
            });
        }

        return options;
    }
}
