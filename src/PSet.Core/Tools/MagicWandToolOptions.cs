/*
 * Observable settings for the magic wand, matching the fill tool's options except for the content
 * choice. Each setter compares against the current value and raises PropertyChanged with the
 * property's name only on a change. Contiguous selection starts enabled, and the other two
 * settings start at their type defaults.
 */
using System.ComponentModel;
using PSet.Core.Editing;

namespace PSet.Core.Tools;

public sealed class MagicWandToolOptions : IToolOptions, INotifyPropertyChanged
{
    private bool _isContiguous = true;
    private FillNeighborhood _neighborhood;
    private bool _sampleAllLayers;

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
            // Raised after the field is updated, so handlers read the new value.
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
}
