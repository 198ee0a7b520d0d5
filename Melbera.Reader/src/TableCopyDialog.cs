/*
 * Shows a TableText in an editable grid so the user can correct cells and delete rows before
 * copying the table for a spreadsheet. The table is loaded into a private DataTable that the
 * DataGrid shows through its default view. LoadPreview refills that same DataTable, so the grid
 * binding never changes. If the table has no grid lines but has source words, a spacing list
 * re-infers the columns and reloads the table. Copying reads Result, which commits pending edits
 * and builds a new TableText from the DataTable, then puts it on the clipboard and closes the
 * dialog.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Melbera.Reader;

public sealed class TableCopyDialog : Window
{
    /// <summary>
    /// Created once and refilled in place by LoadPreview, so the grid's ItemsSource stays valid
    /// after every rebuild.
    /// </summary>
    private readonly DataTable table = new();
    private readonly DataGrid preview;

    public TableCopyDialog(TableText content)
    {
        Width = 800;
        // Runs before preview is assigned, which works because LoadPreview touches only table.
        LoadPreview(content);
        var body = new StackPanel { Margin = new Thickness(22) };
        TextBlock summary = new() { Text = $"{content.Rows.Length} righe · {content.ColumnCount} colonne",
            FontSize = 21, FontWeight = FontWeights.SemiBold };
        body.Children.Add(summary);
        body.Children.Add(new TextBlock {
            Text = "Controlla la tabella; puoi correggere le celle con un doppio clic. Poi copia e incolla in Excel con Ctrl+V.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12)});
        // Height is the work area minus 310, kept between 120 and 360: a work area 1040 high gives
        // 360, and one 400 high gives 120. ClipboardCopyMode None turns off the grid's own copy,
        // so copying goes through the button.
        preview = new DataGrid {
            ItemsSource = table.DefaultView,
            AutoGenerateColumns = true, CanUserAddRows = false, CanUserDeleteRows = true,
            Height = Math.Min(360, Math.Max(120, SystemParameters.WorkArea.Height - 310)),
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            RowBackground = Brushes.White,
            AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(243, 247, 252)),
            ColumnWidth = new DataGridLength(1, DataGridLengthUnitType.Star),
            MinColumnWidth = 95, ClipboardCopyMode = DataGridClipboardCopyMode.None
        };
        AutomationProperties.SetName(preview, "Anteprima tabella da copiare");
        body.Children.Add(preview);
        // Offered only for tables rebuilt from word spacing, since re-inferring the columns needs
        // the source words.
        if (!content.HasGrid && content.SourceWords.Count > 0)
        {
            // Index 1 is preselected, and the handler is attached later, so this first selection
            // does not trigger a rebuild.
            ComboBox spacing = new() {
                ItemsSource = new[] { "Stretta", "Normale", "Ampia", "Molto ampia", "Massima" },
                SelectedIndex = 1, Margin = new Thickness(0, 6, 0, 0)};
            body.Children.Add(new TextBlock {
                Text = "Separazione colonne · Cambiandola, l’anteprima viene ricostruita",
                Margin = new Thickness(0, 10, 0, 0)});
            AutomationProperties.SetName(spacing, "Separazione colonne senza bordi");
            body.Children.Add(spacing);
            spacing.SelectionChanged += (_, _) =>
            {
                // Pending edits are cancelled rather than committed, because the table they belong
                // to is about to be cleared and refilled.
                preview.CancelEdit(DataGridEditingUnit.Cell);
                preview.CancelEdit(DataGridEditingUnit.Row);
                // The selected index picks the gap: Normale gives 16 and Massima gives 48.
                TableText rebuilt = TableText.Infer(content.SourceWords, new double[] { 8, 16, 24, 32, 48 }[spacing.SelectedIndex]);
                LoadPreview(rebuilt);
                // The lambda captures summary, so the counts follow the rebuilt table rather than
                // the original content.
                summary.Text = $"{rebuilt.Rows.Length} righe · {rebuilt.ColumnCount} colonne";
            };
        }
        body.Children.Add(new TextBlock {
            Text = content.HasGrid ? "Le celle unite vengono copiate nella prima cella; le altre rimangono vuote."
                : "Colonne ricostruite dagli spazi del PDF: verifica l’allineamento prima della copia.",
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 12, 0, 14)});
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        actions.Children.Add(new Button { Content = "Annulla", IsCancel = true, MinWidth = 90 });
        var copy = new Button { Content = "Copia per Excel", MinWidth = 135,
            Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)), Foreground = Brushes.White };
        copy.Click += (_, _) =>
        {
            try
            {
                TableText result = Result;
                // If the user has deleted every row there is nothing to copy, and the dialog stays
                // open.
                if (result.Rows.Length == 0) return;
                // The second argument asks the clipboard to keep the data after this application
                // exits.
                Clipboard.SetDataObject(TableClipboard.ToClipboardData(result), true);
                DialogResult = true;
            }
            catch (Exception error)
            {
                // DialogResult is set only after a successful copy, so on any failure the dialog
                // stays open and shows the message.
                MessageBox.Show(this, "Copia non riuscita: " + error.Message, AppInfo.Title,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        actions.Children.Add(copy);
        body.Children.Add(actions);
        LinkDialogChrome.Apply(this, "Copia tabella", body);
    }

    public TableText Result
    {
        get
        {
            // The cell edit is committed first so its value reaches the row before the row edit
            // writes it into the DataRow. Without this, the last value typed would be lost.
            preview.CommitEdit(DataGridEditingUnit.Cell, true);
            preview.CommitEdit(DataGridEditingUnit.Row, true);
            // Missing cells arrive as DBNull or null, and both become empty strings.
            return new TableText(table.Rows.Cast<DataRow>()
                .Select(row => row.ItemArray.Select(value => value?.ToString() ?? "").ToArray()).ToArray(), true);
        }
    }

    private void LoadPreview(TableText data)
    {
        table.Rows.Clear();
        table.Columns.Clear();
        // Columns are named by position, so after each load the headers read Colonna 1, Colonna 2
        // and so on.
        for (int column = 0; column < data.ColumnCount; column++) table.Columns.Add("Colonna " + (column + 1));
        // A row shorter than ColumnCount leaves its last cells empty.
        foreach (string[] row in data.Rows) table.Rows.Add(row.Cast<object>().ToArray());
    }
}
