/*
 * Observable settings for the fill tool. Each setter raises PropertyChanged with the property's
 * name only when the value changes. Contiguous fill starts enabled; Neighborhood, SampleAllLayers
 * and Content start at their type defaults. FillTool's constructor then assigns all four from its
 * own arguments.
 */
using System.ComponentModel;

namespace PSet.Core.Tools;

public sealed class FillToolOptions : IToolOptions, INotifyPropertyChanged
{
    private bool _isContiguous = true;
    private FillNeighborhood _neighborhood;
    private bool _sampleAllLayers;
    private FillContent _content;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsContiguous
    {
        get => _isContiguous;
        set
        {
            if (_isContiguous == value)
            {
                return;
            }

            _isContiguous = value;
            // Raised after the field is updated, so handlers that read IsContiguous see the new
            // value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsContiguous)));
        }
    }

    public FillNeighborhood Neighborhood
    {
        get => _neighborhood;
        set
        {
            if (_neighborhood == value)
            {
                return;
            }

            _neighborhood = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Neighborhood)));
        }
    }

    public bool SampleAllLayers
    {
        get => _sampleAllLayers;
        set
        {
            if (_sampleAllLayers == value)
            {
                return;
            }

            _sampleAllLayers = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SampleAllLayers)));
        }
    }

    public FillContent Content
    {
        get => _content;
        set
        {
            if (_content == value)
            {
                return;
            }

            _content = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Content)));
        }
    }
}
