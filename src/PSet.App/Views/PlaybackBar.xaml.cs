/*
 * Sends each of the three buttons to the matching call on the PlaybackBarViewModel held in
 * DataContext; with any other DataContext the clicks do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using PSet.App.ViewModels;

namespace PSet.App.Views;

public partial class PlaybackBar : UserControl
{
    public PlaybackBar()
    {
        InitializeComponent();
    }

    private PlaybackBarViewModel? ViewModel => DataContext as PlaybackBarViewModel;

    private void PlayForward_OnClick(object sender, RoutedEventArgs e) => ViewModel?.PlayForward();

    private void Stop_OnClick(object sender, RoutedEventArgs e) => ViewModel?.Stop();

    private void PlayReverse_OnClick(object sender, RoutedEventArgs e) => ViewModel?.PlayReverse();
}
