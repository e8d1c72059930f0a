/*
 * Starts a window's asynchronous loading once the window is loaded, and shows a failure in a
 * message box over the window instead of dropping the task's exception.
 */
using System.Threading.Tasks;
using System.Windows;

namespace PSet.App.Views;

internal static class WindowLoading
{
    public static void LoadWhenLoaded(this Window window, Func<Task> load)
    {
        window.Loaded += async (_, _) =>
        {
            try
            {
                await load();
            }
            catch (Exception ex)
            {
                MessageBox.Show(window, ex.Message, window.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
    }
}
