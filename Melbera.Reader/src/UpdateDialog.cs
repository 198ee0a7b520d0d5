using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Melbera.Reader;

/// <summary>
/// Shows the offered release, or that none is available, and the automatic-check choice. Download
/// holds the verified installer once it has been downloaded; the caller then closes the program
/// and starts it.
/// </summary>
public sealed class UpdateDialog : Window
{
    private readonly CheckBox automatic;
    /// <summary>
    /// One source serves every download attempt in this dialog and is cancelled only by the Closed
    /// handler, so a failed attempt can be retried with the same token.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();

    /// <summary>
    /// The caller reads this after closing; an indeterminate box counts as unchecked.
    /// </summary>
    public bool AutomaticChecks => automatic.IsChecked == true;
    public string? Download { get; private set; }

    public UpdateDialog(WindowsReaderRelease? release, bool automaticChecks, UpdateClient client)
    {
        Width = Math.Min(540, SystemParameters.WorkArea.Width - 30);
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = release is null ? "MELBERA Reader è aggiornato" : $"Disponibile la versione {release.Version}", FontSize = 21, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock
        {
            Text = release is null ? "Non ci sono nuove versioni da installare." : release.Notes,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 8)
        });
        // Bytes are divided by 1,048,576, so 52,428,800 bytes shows as "50 MB".
        if (release is not null)
            panel.Children.Add(new TextBlock { Text = $"Download di {release.Bytes / 1048576.0:0.#} MB, verificato prima dell’installazione. Al termine MELBERA Reader si chiude e avvia l’installazione.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 12) });
        automatic = new CheckBox { Content = "Controlla automaticamente gli aggiornamenti", IsChecked = automaticChecks, Margin = new Thickness(0, 4, 0, 12) };
        panel.Children.Add(automatic);
        var progress = new ProgressBar { Height = 8, Maximum = 100, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6) };
        panel.Children.Add(progress);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(status);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Closing the dialog, also with this button or Esc, cancels a download in progress.
        actions.Children.Add(new Button { Content = "Chiudi", IsCancel = true, MinWidth = 90 });
        if (release is not null)
        {
            var install = new Button { Content = "Scarica e installa", IsDefault = true, MinWidth = 150, Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)), Foreground = Brushes.White };
            install.Click += async (_, _) =>
            {
                // Disabling the button prevents a second, parallel download. It is re-enabled only
                // after a failure that closing did not cause.
                install.IsEnabled = false; progress.Value = 0; progress.Visibility = Visibility.Visible;
                status.Foreground = Brushes.SlateGray; status.Text = "Download in corso…";
                try
                {
                    var path = await client.DownloadAsync(release, new Progress<double>(value => progress.Value = value), cancellation.Token);
                    // The dialog may have closed during the await; returning avoids setting
                    // DialogResult on a closed window.
                    if (cancellation.IsCancellationRequested) return;
                    Download = path;
                    DialogResult = true;
                }
                catch (Exception ex)
                {
                    // A failure after closing is swallowed, since the window it would report in is
                    // gone.
                    if (cancellation.IsCancellationRequested) return;
                    status.Foreground = Brushes.Firebrick;
                    // A cancellation that did not come from this dialog's token is reported as an
                    // interrupted or timed-out download.
                    status.Text = ex is OperationCanceledException ? "Download interrotto o scaduto. Riprova." : "Download non riuscito: " + ex.Message;
                    progress.Visibility = Visibility.Collapsed; install.IsEnabled = true;
                }
            };
            actions.Children.Add(install);
        }
        panel.Children.Add(actions);
        LinkDialogChrome.Apply(this, "Aggiornamenti", panel);
        Closed += (_, _) => cancellation.Cancel();
    }
}
