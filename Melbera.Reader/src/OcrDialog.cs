/*
 * A WPF window that collects OCR options: a language (index 0 to 2), which pages to scan (current
 * page, all pages, or a typed range), and whether pages that already contain text are also
 * analysed. The layout is built in code, and the range box is shown only while the third scope
 * item is selected. The start button checks the range with PageRanges.Parse before setting
 * DialogResult. Errors are shown in red text and cleared whenever the scope or the range text
 * changes. Callers read the four public properties once the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Melbera.Reader;

public sealed class OcrDialog : Window
{
    private readonly ComboBox language;
    private readonly ComboBox scope;
    private readonly CheckBox includeText;
    private readonly TextBox range;

    public int LanguageIndex => language.SelectedIndex;
    /// <summary>
    /// True only for the second item. Both the current-page scope (0) and the range scope (2) give
    /// false.
    /// </summary>
    public bool AllPages => scope.SelectedIndex == 1;
    public bool IncludeText => includeText.IsChecked == true;
    /// <summary>
    /// Empty unless the range scope is selected, so text left in the box is ignored when another
    /// scope is chosen.
    /// </summary>
    public string PageRange => scope.SelectedIndex == 2 ? range.Text.Trim() : "";

    /// <summary>
    /// currentPage is zero-based and shown plus one. The starting scope comes from allPages first,
    /// then a non-blank initialRange, then the current page: for example, allPages false with "2-4"
    /// selects the range item.
    /// </summary>
    public OcrDialog(int currentPage, int pageCount, int languageIndex, bool allPages, bool includeTextPages, string initialRange = "")
    {
        var workArea = SystemParameters.WorkArea;
        // 500 wide, or the work area width minus 30 if that is smaller.
        Width = Math.Min(500, workArea.Width - 30);

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = "Riconosci il testo del documento", FontSize = 21, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Rendi il testo delle scansioni selezionabile, ricercabile e copiabile. Scegli le opzioni e premi Avvia riconoscimento.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 10, 0, 18) });

        panel.Children.Add(new TextBlock { Text = "Lingua del documento", Margin = new Thickness(0, 0, 0, 6) });
        // Out-of-range indexes are clamped, so 5 becomes 2 and -1 becomes 0.
        language = new ComboBox { Name = "OcrDialogLanguage", ItemsSource = new[] { "Italiano e inglese", "Italiano", "Inglese" }, SelectedIndex = Math.Clamp(languageIndex, 0, 2) };
        System.Windows.Automation.AutomationProperties.SetName(language, "Lingua del documento");
        panel.Children.Add(language);

        panel.Children.Add(new TextBlock { Text = "Pagine da riconoscere", Margin = new Thickness(0, 16, 0, 6) });
        scope = new ComboBox
        {
            Name = "OcrDialogScope",
            ItemsSource = new[] { $"Pagina corrente · {currentPage + 1} di {pageCount}", $"Tutte le pagine · {pageCount}", "Intervallo di pagine…" },
            SelectedIndex = allPages ? 1 : string.IsNullOrWhiteSpace(initialRange) ? 0 : 2
        };
        System.Windows.Automation.AutomationProperties.SetName(scope, "Pagine da riconoscere");
        panel.Children.Add(scope);
        var rangePanel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // For 10 pages this gives "3-8", for 1 page "1", for 5 pages "1-3" and for 2 pages "1-2".
        var example = pageCount >= 8 ? "3-8" : pageCount == 1 ? "1" : $"1-{Math.Min(pageCount, 3)}";
        rangePanel.Children.Add(new TextBlock { Text = $"Pagine da 1 a {pageCount} · Esempio: {example}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        range = new TextBox { Name = "OcrDialogRange", Text = initialRange, MaxLength = 2000 };
        System.Windows.Automation.AutomationProperties.SetName(range, "Intervallo di pagine OCR");
        rangePanel.Children.Add(range);
        panel.Children.Add(rangePanel);
        // Registered and then called once, so the box's starting visibility matches the starting
        // scope.
        scope.SelectionChanged += (_, _) => UpdateRangeVisibility();
        UpdateRangeVisibility();

        includeText = new CheckBox { Name = "OcrDialogIncludeText", Content = "Analizza anche pagine con testo", IsChecked = includeTextPages, Margin = new Thickness(0, 16, 0, 12), ToolTip = "Per documenti misti con testo esistente e parti scannerizzate. Le parole già presenti non vengono duplicate." };
        panel.Children.Add(includeText);
        panel.Children.Add(new TextBlock { Text = "OCR locale: il documento resta sul computer e le immagini originali vengono conservate. Il testo già riconosciuto viene mantenuto anche ripetendo l’OCR. Al termine salva il PDF e controlla eventuali errori.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 14) });
        var error = new TextBlock { Name = "OcrDialogError", Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        panel.Children.Add(error);
        scope.SelectionChanged += (_, _) => error.Text = "";
        range.TextChanged += (_, _) => error.Text = "";

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(new Button { Name = "OcrDialogCancelButton", Content = "Annulla", IsCancel = true, MinWidth = 90 });
        var start = new Button { Name = "OcrDialogStartButton", Content = "Avvia riconoscimento", IsDefault = true, MinWidth = 170, Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)), Foreground = Brushes.White };
        // Only the range scope is validated, and the parsed result is thrown away: Parse serves
        // only as a check. An ArgumentException from the blank check or from Parse keeps the
        // dialog open, shows its message and moves focus to the range box.
        start.Click += (_, _) =>
        {
            try
            {
                if (scope.SelectedIndex == 2)
                {
                    if (string.IsNullOrWhiteSpace(PageRange)) throw new ArgumentException("Indica un intervallo di pagine, per esempio 3-8.");
                    PageRanges.Parse(PageRange, pageCount);
                }
                DialogResult = true;
            }
            catch (ArgumentException ex)
            {
                error.Text = ex.Message;
                range.Focus();
            }
        };
        buttons.Children.Add(start);
        panel.Children.Add(buttons);
        LinkDialogChrome.Apply(this, "Riconoscimento testo (OCR)", panel);
        // The start button gets initial focus once the window has loaded.
        Loaded += (_, _) => start.Focus();
    }

    /// <summary>
    /// Relies on range already sitting inside rangePanel, which is why it is added before the first
    /// call.
    /// </summary>
    private void UpdateRangeVisibility() => ((StackPanel)range.Parent).Visibility = scope.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
}
