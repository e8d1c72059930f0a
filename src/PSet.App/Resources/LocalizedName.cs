/*
 * Chooses which of two stored names to show for a layer or frame, based on the UI language.
 */
using System.Globalization;

namespace PSet.App.Resources;

/// <summary>
/// UIに見せるレイヤー名・フレーム名を、現在のUI言語で解決する。
/// 保存される名前そのものは変更せず、表示用の値を返すだけ。
/// </summary>
public static class LocalizedName
{
    private const string JapaneseTag = "ja";

    /// <summary>
    /// 日本語UIの場合、または英語名 <paramref name="nameEn"/> が無い場合は <paramref name="name"/> を返す。
    /// それ以外のUIでは英語名を返す。
    /// </summary>
    public static string Resolve(string name, string? nameEn)
    {
        // Only the two-letter language is compared, so any "ja" culture uses name. Example: under
        // "en-US", nameEn "Background" is returned, but a whitespace nameEn gives name.
        if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == JapaneseTag
            || string.IsNullOrWhiteSpace(nameEn))
        {
            return name;
        }

        return nameEn!;
    }
}
