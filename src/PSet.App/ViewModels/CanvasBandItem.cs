/*
 * Band items come in two forms: a content band holding a writable bitmap, and a reference band
 * carrying an image with its opacity and render transform.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PSet.App.ViewModels;

public abstract class CanvasBandItem
{
}

public sealed class ContentBandItem : CanvasBandItem
{
    public required WriteableBitmap Bitmap { get; init; }
}

public sealed class ReferenceBandItem : CanvasBandItem
{
    public required BitmapSource ImageSource { get; init; }
    public required double Opacity { get; init; }
    public required Transform RenderTransform { get; init; }
}
