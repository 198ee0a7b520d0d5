/*
 * Opens the link-security settings dialog. If it is confirmed with settings, the window adopts
 * them, saves the client state and shows the provider and acknowledgment mode in the status bar.
 */
using System.Windows;

namespace Melbera.Reader;

public partial class MainWindow
{
    private void LinkSecurity_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new LinkSecuritySettingsDialog(linkSecurity) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Settings is null)
            return;

        var previous = linkSecurity;
        try
        {
            linkSecurity = dialog.Settings;
            SaveClientState();
            StatusLabel.Text = "Sicurezza collegamenti · " + linkSecurity.ProviderName + " · " + (linkSecurity.RememberAcknowledgment ? "Presa visione ricordata" : "Avviso completo a ogni link");
        }
        catch (Exception exception)
        {
            // The earlier settings come back before the error is shown, so a failed save or status
            // update leaves them unchanged.
            linkSecurity = previous;
            ShowError(exception);
        }
    }
}
