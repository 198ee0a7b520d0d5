using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Melbera.Reader;

/// <summary>
/// Shows where a PDF link leads, the local analysis and the online check, and opens nothing
/// itself: ApprovedAddress is set only on Apri. Until the privacy notice is acknowledged no
/// check is sent.
/// </summary>
public sealed class SafeLinkDialog : Window
{
    private readonly LinkAddress analysis;
    private readonly Func<LinkAddress, CancellationToken, Task<LinkCheck>>? checker;
    private readonly LinkSecuritySettings settings;
    private readonly CancellationTokenSource cancellation = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 16) };
    private readonly Button open = new() { Content = "Apri", IsDefault = true, MinWidth = 100, IsEnabled = false, Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)), Foreground = Brushes.White };

    public Uri? ApprovedAddress { get; private set; }
    public bool NoticeAccepted { get; private set; }

    public SafeLinkDialog(string target, string label, Func<LinkAddress, CancellationToken, Task<LinkCheck>>? checker, LinkSecuritySettings settings)
    {
        this.settings = settings;
        this.checker = checker;
        analysis = LinkSafety.Analyze(target);
        Width = Math.Min(580, SystemParameters.WorkArea.Width - 30);
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Aprire questo collegamento?", FontSize = 21, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        if (!string.IsNullOrWhiteSpace(label) && label.Trim() != target.Trim())
            panel.Children.Add(new TextBlock { Text = "Testo del collegamento: " + label.Trim(), TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(new TextBlock { Text = "Destinazione", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        // Read-only box, so the whole address can be read and copied but not changed.
        var address = new TextBox { Text = analysis.Uri?.AbsoluteUri ?? target, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetName(address, "Indirizzo del collegamento");
        panel.Children.Add(address);
        if (analysis.Domain is { } domain) panel.Children.Add(new TextBlock { Text = "Dominio: " + domain, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        foreach (var warning in analysis.Warnings)
            panel.Children.Add(new TextBlock { Text = "⚠ " + warning, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkOrange, Margin = new Thickness(0, 6, 0, 0) });
        panel.Children.Add(status);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(new Button { Content = "Annulla", IsCancel = true, MinWidth = 90 });
        open.Click += (_, _) => { ApprovedAddress = analysis.Uri; DialogResult = true; };
        actions.Children.Add(open);
        if (!analysis.Allowed)
        {
            // A blocked address is never checked online and cannot be opened.
            status.Text = "Collegamento bloccato: " + analysis.BlockReason;
            status.Foreground = Brushes.Firebrick;
        }
        else if (settings.HasAcknowledgedNotice) Loaded += async (_, _) => await CheckAsync();
        else
        {
            var notice = new Border { Background = new SolidColorBrush(Color.FromRgb(246, 248, 252)), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), Padding = new Thickness(12), Margin = new Thickness(0, 14, 0, 0) };
            var noticePanel = new StackPanel();
            noticePanel.Children.Add(new TextBlock { Text = "Verifica dei collegamenti · " + settings.ProviderName, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
            noticePanel.Children.Add(new TextBlock { Text = settings.PrivacyNotice, TextWrapping = TextWrapping.Wrap });
            var accept = new Button { Content = "Ho letto l’avviso · Verifica", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            accept.Click += async (_, _) => { NoticeAccepted = true; notice.Visibility = Visibility.Collapsed; await CheckAsync(); };
            noticePanel.Children.Add(accept);
            notice.Child = noticePanel;
            panel.Children.Insert(panel.Children.IndexOf(status), notice);
            status.Text = "Leggi l’avviso per verificare il collegamento.";
            Loaded += (_, _) => accept.Focus();
        }
        panel.Children.Add(actions);
        LinkDialogChrome.Apply(this, "Collegamento esterno", panel);
        // Closing the dialog stops a check still in flight.
        Closed += (_, _) => cancellation.Cancel();
    }

    private async Task CheckAsync()
    {
        status.Text = $"Verifica in corso con {settings.ProviderName}…";
        status.Foreground = Brushes.SlateGray;
        LinkCheck result;
        try { result = await (checker ?? new LinkChecker(settings).CheckAsync)(analysis, cancellation.Token); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
        catch (Exception ex) { result = new LinkCheck(LinkVerdict.Unavailable, "Verifica non completata: " + ex.Message); }
        if (cancellation.IsCancellationRequested) return;
        // An unavailable check still lets the user decide; only a blocked domain keeps Apri off.
        status.Text = result.Verdict switch
        {
            LinkVerdict.NotBlocked => "✓ " + result.Message,
            LinkVerdict.Blocked => "Collegamento bloccato: " + result.Message,
            _ => "⚠ " + result.Message + " Apri solo se conosci e ti fidi della destinazione."
        };
        status.Foreground = result.Verdict switch { LinkVerdict.NotBlocked => Brushes.ForestGreen, LinkVerdict.Blocked => Brushes.Firebrick, _ => Brushes.DarkOrange };
        open.IsEnabled = result.Verdict is LinkVerdict.NotBlocked or LinkVerdict.Unavailable;
        if (open.IsEnabled) open.Focus();
    }
}
