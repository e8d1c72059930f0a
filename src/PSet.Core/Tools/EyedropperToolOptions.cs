/*
 * Observable holder for the eyedropper's sample source. The setter raises PropertyChanged only
 * when the value actually changes, so assigning the same source again stays silent.
 */
using System.ComponentModel;

namespace PSet.Core.Tools;

public sealed class EyedropperToolOptions : IToolOptions, INotifyPropertyChanged
{
    private EyedropperSource _source;

    public event PropertyChangedEventHandler? PropertyChanged;

    public EyedropperSource Source
    {
        get => _source;
        set
        {
            if (_source == value)
            {
                return;
            }

            _source = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Source)));
        }
    }
}
