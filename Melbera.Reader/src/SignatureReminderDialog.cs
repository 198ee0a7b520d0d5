/*
 * Builds a small window that reminds the user, in Italian, to use the menu's save-and-finalize
 * command before sharing the PDF and notes what finalizing cannot prevent. It has a single
 * acknowledgement button that closes the window, and it hands its title and content panel to
 * LinkDialogChrome.Apply.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Melbera.Reader;

public sealed class SignatureReminderDialog : Window
{
    public SignatureReminderDialog()
    {
        // Width is 500 unless the work area is narrower; a 420-pixel work area gives 390.
        Width = Math.Min(500, SystemParameters.WorkArea.Width - 30);
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Ricorda di finalizzare il documento", FontSize = 21, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock
        {
            Text = "Prima di condividere il PDF, usa «Salva e finalizza…» dal menu per incorporare la firma nella pagina e impedirne la selezione come oggetto separato. Questo riduce il rischio di riutilizzi non autorizzati.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 12)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "La finalizzazione non può impedire screenshot o ritagli della pagina. Puoi continuare a posizionare e modificare la firma prima di finalizzare.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 20)
        });
        // With both IsDefault and IsCancel set, Enter and Escape each activate this button, so
        // either key closes the window.
        var accept = new Button { Name = "SignatureReminderAcceptButton", Content = "Ho capito", IsDefault = true, IsCancel = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, MinWidth = 110, Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)), Foreground = Brushes.White };
        accept.Click += (_, _) => Close();
        panel.Children.Add(accept);
        LinkDialogChrome.Apply(this, "Firma inserita", panel);
        // Focus is requested after loading so keyboard input lands on the button once the window
        // is shown.
        Loaded += (_, _) => accept.Focus();
    }
}
