/*
 * Builds a modal WPF dialog that edits a LinkSecuritySettings value. The constructor lays out the
 * controls and wires events so UpdateProvider and UpdateConsent refresh the notice and consent
 * text on every change. The caller's settings stay untouched until Save succeeds. Save derives a
 * new record from the initial one, drops the stored acknowledgment when behaviour or remembering
 * changed, exposes it through Settings and closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using FontFamily = System.Windows.Media.FontFamily;

namespace Melbera.Reader;

/// <summary>
/// Modal configuration for safe PDF-link verification.
/// </summary>
public sealed class LinkSecuritySettingsDialog : Window
{
    readonly ComboBox provider;
    readonly TextBox endpoint;
    readonly StackPanel custom;
    readonly CheckBox remember;
    readonly TextBlock description;
    readonly TextBlock error;
    readonly TextBlock consent;
    /// <summary>
    /// Snapshot passed in; the consent text and the acknowledgment reset in Save both come from
    /// comparing the current controls against it.
    /// </summary>
    readonly LinkSecuritySettings initial;
    /// <summary>
    /// Set by the re-acknowledge button and never cleared while the dialog is open, so once
    /// pressed, Save always drops the stored acknowledgment.
    /// </summary>
    bool reset;

    /// <summary>
    /// Assigned only by a successful Save; it keeps its default value when the dialog is cancelled.
    /// </summary>
    public LinkSecuritySettings Settings { get; private set; }

    public LinkSecuritySettingsDialog(LinkSecuritySettings current)
    {
        initial = current; Width = 610;
        var panel = new StackPanel { Margin = new Thickness(24) };
        LinkDialogChrome.Apply(this, "Sicurezza collegamenti", panel);
        panel.Children.Add(new TextBlock { Text = "Come verificare i link dei PDF", FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 16) });
        panel.Children.Add(new TextBlock { Text = "Servizio di verifica", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        provider = new() { Margin = new Thickness(0, 0, 0, 12) };
        foreach (var item in new (LinkCheckProvider value, string text)[]
        {
            (LinkCheckProvider.Cloudflare, "Cloudflare · filtro malware/phishing"),
            (LinkCheckProvider.Quad9, "Quad9 · filtro domini malevoli"),
            (LinkCheckProvider.Custom, "Servizio aziendale · DNS over HTTPS"),
            (LinkCheckProvider.LocalOnly, "Nessun servizio esterno · solo controlli locali")
        })
            provider.Items.Add(new ComboBoxItem { Content = item.text, Tag = item.value });
        // The combo index is the provider's numeric value, so the item order above must follow the
        // enum's values; an undefined provider leaves nothing selected, and Save then asks for a
        // service.
        provider.SelectedIndex = Enum.IsDefined(current.Provider) ? (int)current.Provider : -1;
        AutomationProperties.SetName(provider, "Servizio di verifica dei collegamenti"); panel.Children.Add(provider);
        custom = new();
        custom.Children.Add(new TextBlock { Text = "Indirizzo HTTPS del servizio aziendale", Margin = new Thickness(0, 0, 0, 6) });
        // Prefilled whatever provider is selected, so a previously typed address survives
        // switching back to the custom service.
        endpoint = new() { Text = current.CustomEndpoint, MaxLength = 2048, Margin = new Thickness(0, 0, 0, 8) };
        AutomationProperties.SetName(endpoint, "Indirizzo del servizio DNS over HTTPS aziendale");
        custom.Children.Add(endpoint);
        custom.Children.Add(new TextBlock
        {
            Text = "DNS over HTTPS standard (RFC 8484), con certificato HTTPS valido. Scegli un servizio con filtro antimalware: un normale DNS risolve i nomi ma non verifica la reputazione. Non modifica i DNS di Windows.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brushes.SlateGray
        });
        panel.Children.Add(custom);
        description = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 20), Foreground = Brushes.SlateGray };
        panel.Children.Add(description);
        remember = new()
        {
            IsChecked = current.RememberAcknowledgment,
            Content = new TextBlock { Text = "Ricorda la presa visione (consigliato)", TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(0, 0, 0, 8)
        };
        panel.Children.Add(remember);
        panel.Children.Add(new TextBlock
        {
            Text = "Dopo il primo avviso completo, ogni link mostra destinazione, esito e Apri / Annulla. Cambiando servizio viene richiesta una nuova presa visione. Disattiva per leggere e confermare l’avviso completo ogni volta.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, FontSize = 12
        });
        consent = new() { Margin = new Thickness(0, 12, 0, 5), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(consent);
        var clear = new Button { Content = "Richiedi di nuovo la presa visione", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) };
        clear.Click += (_, _) => { reset = true; UpdateConsent(); };
        panel.Children.Add(clear);
        error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(error);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(new Button { Content = "Annulla", IsCancel = true, MinWidth = 90 });
        var save = new Button { Content = "Salva", IsDefault = true, MinWidth = 100 };
        save.Click += (_, _) => Save();
        actions.Children.Add(save); panel.Children.Add(actions);
        save.Background = save.BorderBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235));
        save.Foreground = Brushes.White;
        // Handlers are attached only after every control exists, and the calls below set the
        // initial panel, notice and consent text because setting SelectedIndex earlier fired no
        // handler.
        provider.SelectionChanged += (_, _) => { UpdateProvider(); UpdateConsent(); };
        endpoint.TextChanged += (_, _) => UpdateConsent();
        remember.Checked += (_, _) => UpdateConsent(); remember.Unchecked += (_, _) => UpdateConsent();
        UpdateProvider(); UpdateConsent();
    }

    void UpdateProvider()
    {
        // With no selection the tag test fails and -1 is used, which hides the custom panel.
        var selected = (provider.SelectedItem as ComboBoxItem)?.Tag is LinkCheckProvider v ? v : (LinkCheckProvider)(-1);
        custom.Visibility = selected == LinkCheckProvider.Custom ? Visibility.Visible : Visibility.Collapsed;
        // A throwaway settings instance carrying only the selected provider is built just to read
        // that provider's privacy notice.
        description.Text = new LinkSecuritySettings { Provider = selected }.PrivacyNotice;
    }

    void UpdateConsent()
    {
        var providerSelected = (provider.SelectedItem as ComboBoxItem)?.Tag is LinkCheckProvider selected && initial.Provider == selected;
        // For the custom service the endpoint must also match after trimming, compared ordinally:
        // extra surrounding spaces keep the match, while any change of letter case breaks it.
        var sameEndpoint = providerSelected && (initial.Provider != LinkCheckProvider.Custom || string.Equals(initial.CustomEndpoint?.Trim(), endpoint.Text.Trim(), StringComparison.Ordinal));
        // Remembering off means the full notice every time; otherwise the acknowledgment is
        // reported as kept only if one exists, reset was not pressed and provider and endpoint are
        // unchanged, and any other case announces a new full notice.
        consent.Text = remember.IsChecked != true ? "Avviso completo richiesto a ogni collegamento."
            : initial.HasAcknowledgedNotice && !reset && sameEndpoint ? "Presa visione già memorizzata per il servizio attuale."
            : "La presa visione completa sarà richiesta al prossimo collegamento.";
    }

    void Save()
    {
        try
        {
            // Throwing here lands in the catch below, so a missing selection is shown in the error
            // line instead of closing the dialog.
            var selected = (provider.SelectedItem as ComboBoxItem)?.Tag is LinkCheckProvider v ? v
                : throw new ArgumentException("Scegli un servizio di verifica.");
            var next = initial with
            {
                Provider = selected,
                CustomEndpoint = selected == LinkCheckProvider.Custom ? LinkSecuritySettings.ValidateEndpoint(endpoint.Text) : endpoint.Text.Trim(),
                RememberAcknowledgment = remember.IsChecked == true
            };
            // Forget consent when toggling remembering, changing provider, or
            // changing a custom endpoint. Security never silently trusts a
            // previous acknowledgment for different network behavior.
            if (reset || initial.Provider != next.Provider || initial.RememberAcknowledgment != next.RememberAcknowledgment || selected == LinkCheckProvider.Custom && initial.Endpoint != next.Endpoint)
                next = next with { AcceptedNoticeKey = "" };
            Settings = next;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        }
        catch (ArgumentException exception) { error.Text = exception.Message; }
    }
}
