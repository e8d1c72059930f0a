/*
 * Supplies the backdrop color for a position: a fixed color for Black, or for Checker a light or
 * dark square chosen by ColorAt from the coordinates.
 */
using PSet.Core.Model;

namespace PSet.Core.Imaging;

// CRT 用原画の透明部分に敷く背景。Black は黒一色、Checker は白(255,255,255) と薄灰(204,204,204) を 4×4 画素のマスで交互に並べた市松模様。
public readonly record struct CrtBackground(bool IsChecker, Rgb24 Color)
{
    // 市松模様の繰り返し周期(画素)。1 マスの辺長はこの半分。
    public const int CheckerTileDots = 8;

    public static Rgb24 CheckerLight => new Rgb24(255, 255, 255);
    public static Rgb24 CheckerDark => new Rgb24(204, 204, 204);

    public static CrtBackground Black => new CrtBackground(false, new Rgb24(0, 0, 0));
    public static CrtBackground Checker => new CrtBackground(true, default);

    // (x, y) は画素座標。市松模様のマス目はこの座標系で切る。
    public Rgb24 ColorAt(int x, int y)
    {
        if (!IsChecker)
        {
            return Color;
        }

        int squareSize = CheckerTileDots / 2;
        // With squareSize 4, (5,1) gives 5%8/4=1 plus 1%8/4=0, an odd sum, so the square is dark; (5,5)
        // gives 1+1=2, an even sum, so it is light.
        return (x % CheckerTileDots / squareSize + y % CheckerTileDots / squareSize) % 2 != 0 ? CheckerDark : CheckerLight;
    }
}
