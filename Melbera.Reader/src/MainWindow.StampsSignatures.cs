/*
 * Handles placing, editing, resizing and deleting stamps and electronic signatures on the page,
 * plus the table-copy mode. Signatures are stamps whose definition has IsSignature set, so most
 * handlers first check that flag to decide which path to take. Widths are entered in millimetres
 * and stored in points. A stamp or table selection is first armed in shared window fields
 * (pendingStamp, tableMode, tableStart, tableArea, tablePage), and later canvas clicks or drags
 * read those fields. Table copying requires an armed mode, a finished drag on the current page and
 * a document that allows content copying before the read runs.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Melbera.Reader;

/// <summary>Electronic-signature and reusable-stamp editing and operation.</summary>
public partial class MainWindow {
    private void EditSignature_Click(object sender, RoutedEventArgs e) {
        // Editing is refused while an operation runs, while the page is restricted, when the
        // selection is not a signature, or when pending inline text cannot be committed first.
        if (busy || restriction is not null || Selected is not { Stamp.IsSignature: true } signature ||
            !CommitInlineText())
            return;
        EditPlacedSignature(signature);
    }

    private void DeleteSignature_Click(object sender, RoutedEventArgs e) {
        // Deletion reuses the generic text delete, but only when the selection is a signature.
        if (Selected?.Stamp?.IsSignature == true)
            DeleteText_Click(sender, e);
    }

    private void ResizeSignature_Click(object sender, RoutedEventArgs e) {
        if (busy || Selected is not { Stamp.IsSignature: true } signature)
            return;
        try {
            // The width is parsed with the current culture and must be a finite number from 15 to
            // 200 mm inclusive; anything else goes to the catch block as an error.
            if (!double.TryParse(SignatureWidthInput.Text, NumberStyles.Number,
                    CultureInfo.CurrentCulture, out var width) || !double.IsFinite(width) || width < 15 || width > 200)
                throw new InvalidOperationException("La larghezza della firma deve essere compresa fra 15 e 200 mm.");
            // Millimetres become points at 72 per 25.4 mm, so 50 mm is stored as about 141.7.
            workspace.Update(signature with { StampWidth = width * 72 / 25.4 });
            SyncStyle(); AfterEdit();
        } catch (Exception error) {
            // SyncStyle after the error puts the input back to the width the signature actually
            // has.
            ShowError(error); SyncStyle();
        }
    }

    private void InitializeStampLibrary() {
        try {
            // A library that fails to load leaves the window usable and only reports the failure
            // in the status bar.
            stampLibrary.Load();
            RefreshStampChoice();
        } catch (Exception error) {
            StatusLabel.Text = "Libreria timbri non disponibile: " + error.Message;
        }
    }

    private void RefreshStampChoice(Guid? id = null) {
        StampChoice.ItemsSource = stampLibrary.Items.ToArray();
        // Selects the item with the given id, falls back to the first item when the id is null or
        // not found, and leaves the choice empty when the library is empty.
        StampChoice.SelectedItem = stampLibrary.Items.FirstOrDefault(s => s.Id == id) ?? stampLibrary.Items.FirstOrDefault();
        UpdateControls();
    }

    private void StampChoice_Changed(object sender, SelectionChangedEventArgs e) {
        if (!IsInitialized) return;
        // Only a pending ordinary stamp follows the combo box, so an armed signature is not
        // replaced by a stamp choice.
        if (pendingStamp is { IsSignature: false })
            pendingStamp = StampChoice.SelectedItem as StampDefinition;
        UpdateControls();
    }

    private void ManageStamps_Click(object sender, RoutedEventArgs e) {
        if (busy || !CommitInlineText()) return;
        CancelDrag();
        StampManagerDialog dialog = new(stampLibrary, StampChoice.SelectedItem as StampDefinition) { Owner = this };
        dialog.ShowDialog();
        // After the dialog closes, the list is rebuilt and the dialog's last selection is
        // reselected if it still exists.
        RefreshStampChoice(dialog.Selected?.Id);
    }

    private void PlaceStamp_Click(object sender, RoutedEventArgs e) {
        if (busy || workspace.PageCount == 0 || StampChoice.SelectedItem is not StampDefinition stamp || !CommitInlineText()) return;
        if (restriction is not null) {
            MessageBox.Show(this, restriction, "Pagina in sola lettura"); return;
        }
        // Arming a stamp turns off the eraser, table, text, selection and coded-text modes, so the
        // next page click only places the stamp.
        StopEraser(); StopTable(); pendingStamp = stamp; pendingCodedText = null; selectedId = null; textMode = selectMode = false; ClearTextSelection();
        RememberTool(DocumentTool.Stamp); DrawAdditions(); UpdateControls();
        StatusLabel.Text = "Timbro «" + stamp.Name + "» · Fai clic sulla pagina per inserirlo · Esc per annullare";
    }

    private void PlaceStampAt(Point point) {
        // Runs only while a stamp is armed; clearing pendingStamp afterwards means each click
        // places a single copy.
        if (pendingStamp is not { } stamp) return;
        try {
            // Signatures and stamps each read their own placement-angle input.
            var angleText = (stamp.IsSignature ? SignaturePlacementAngleInput : StampPlacementAngleInput).Text;
            var angle = ObjectRotation.Normalize(ReadObjectAngle(angleText));
            // The click point is divided by Scale to get page coordinates, and negative values are
            // clamped to 0. The stamp's millimetre width is converted to points.
            var placed = workspace.Add(new TextAddition(pageIndex, Math.Max(0, point.X / Scale), Math.Max(0, point.Y / Scale), stamp.DisplayText, 14, stamp.Color, stamp.Font) { Stamp = stamp, StampWidth = stamp.WidthMm * 72 / 25.4, Rotation = angle });
            pendingStamp = null; selectedId = placed.Id; SyncStyle(); AfterEdit(); RevealObjectTools();
            if (stamp.IsSignature) {
                // After a signature is placed, a reminder dialog is shown and focus returns to the
                // canvas so keyboard handling continues there.
                new SignatureReminderDialog { Owner = this }.ShowDialog();
                TextCanvas.Focus();
            }
        } catch (Exception error) { ShowError(error); }
    }

    private void EditPlacedStamp(TextAddition item) {
        if (item.Stamp is { IsSignature: true }) {
            EditPlacedSignature(item);
            return;
        }
        // The dialog is seeded with the placed copy's own width, converted back to millimetres
        // (141.7 pt gives 50 mm), and with its font and color, so it edits this instance rather
        // than the library entry.
        StampDialog dialog = new(item.Stamp! with { WidthMm = item.StampWidth * 25.4 / 72, Font = item.Font, Color = item.Color }) {
            Owner = this, Title = "Modifica questo timbro nel documento"
        };
        if (dialog.ShowDialog() != true || dialog.Result is not { } result) return;
        try {
            // Text is refreshed from the edited definition along with the stamp so that both
            // describe the same content.
            workspace.Update(item with { Stamp = result, Text = result.DisplayText, StampWidth = result.WidthMm * 72 / 25.4, Font = result.Font, Color = result.Color });
            SyncStyle(); AfterEdit();
        } catch (Exception error) { ShowError(error); }
    }

    private void ResizeStamp_Click(object sender, RoutedEventArgs e) {
        if (busy || Selected is not { Stamp: not null } item) return;
        try {
            // Uses the same 15–200 mm rule as signatures, but any selected addition with a stamp
            // qualifies.
            if (!double.TryParse(StampWidthInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var width) || !double.IsFinite(width) || width < 15 || width > 200)
                throw new InvalidOperationException("La larghezza del timbro deve essere compresa fra 15 e 200 mm.");
            workspace.Update(item with { StampWidth = width * 72 / 25.4 });
            SyncStyle(); AfterEdit();
        } catch (Exception error) { ShowError(error); SyncStyle(); }
    }

    private void StampWidth_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Marking the key handled stops Enter from being processed further once the resize has
        // run.
        e.Handled = true;
        ResizeStamp_Click(sender, e);
    }

    private void EditStamp_Click(object sender, RoutedEventArgs e) {
        if (busy || restriction is not null || Selected is not { Stamp.IsSignature: false } stamp || !CommitInlineText()) return;
        EditPlacedStamp(stamp);
    }

    private void DeleteStamp_Click(object sender, RoutedEventArgs e) {
        if (Selected?.Stamp is { IsSignature: false })
            DeleteText_Click(sender, e);
    }

    private void TableMode_Click(object sender, RoutedEventArgs e) {
        if (busy || workspace.PageCount == 0 || !workspace.AllowsContentCopy || !CommitInlineText()) return;
        // The new state is computed before StopTable, because StopTable clears tableMode.
        var enabled = !tableMode;
        CancelDrag(); StopEraser(); StopTable(); tableMode = enabled;
        textMode = selectMode = false; pendingStamp = null; pendingCodedText = null; selectedId = null; ClearTextSelection();
        RememberTool(enabled ? DocumentTool.CopyTable : DocumentTool.Reading); DrawAdditions(); UpdateControls();
        if (enabled) TextCanvas.Focus();
        StatusLabel.Text = enabled ? "Copia tabella · Trascina attorno alla tabella e rilascia il mouse per aprire l’anteprima" : "Modalità lettura";
    }

    private Point TablePoint(Point point) {
        var size = workspace.PageSize(pageIndex);
        // Canvas coordinates are divided by zoom and clamped to the page, so with zoom 2 on a
        // 595×842 page the point (1300, -10) becomes (595, 0).
        return new(Math.Clamp(point.X / zoom, 0, size.Width), Math.Clamp(point.Y / zoom, 0, size.Height));
    }

    private void BeginTableSelection(Point point) {
        tablePage = pageIndex; tableStart = TablePoint(point); tableArea = null; selectedId = null;
        // Capturing the mouse keeps move and release events coming to the canvas even when the
        // drag leaves it.
        TextCanvas.Focus(); TextCanvas.CaptureMouse(); DrawAdditions(); UpdateControls();
    }

    private void UpdateTableSelection(Point point) {
        if (tableStart is not { } start) return;
        tableArea = new Rect(start, TablePoint(point));
        DrawAdditions(); UpdateControls();
    }

    private void FinishTableSelection(Point point) {
        UpdateTableSelection(point); tableStart = null; TextCanvas.ReleaseMouseCapture();
        // A drag smaller than 3 units in either direction counts as a click and clears the
        // selection.
        if (tableArea is { } area && (area.Width < 3 || area.Height < 3)) ClearTableSelection();
        DrawAdditions(); UpdateControls();
        StatusLabel.Text = tableArea is null ? "Trascina attorno alla tabella da copiare" : "Tabella selezionata · Ctrl+C apre l’anteprima · Esc annulla";
    }

    private void ClearTableSelection() { tableStart = null; tableArea = null; tablePage = -1; }
    private void StopTable() { tableMode = false; ClearTableSelection(); }

    private void DrawTableSelection() {
        // Draws only while table mode is active and the selection belongs to the page being shown.
        if (!tableMode || tablePage != pageIndex || tableArea is not { } area) return;
        // Page-unit bounds are multiplied by zoom back to canvas pixels. The box ignores hit
        // testing so it does not intercept the drag.
        System.Windows.Shapes.Rectangle box = new() { Width = area.Width * zoom, Height = area.Height * zoom };
        box.Fill = new SolidColorBrush(Color.FromArgb(45, 37, 99, 235));
        box.Stroke = Brushes.RoyalBlue; box.StrokeThickness = 1.5;
        box.StrokeDashArray = [4, 3]; box.IsHitTestVisible = false;
        System.Windows.Controls.Canvas.SetLeft(box, area.Left * zoom);
        System.Windows.Controls.Canvas.SetTop(box, area.Top * zoom);
        TextCanvas.Children.Add(box);
    }

    private async void CopyTable_Click(object sender, RoutedEventArgs e) {
        await CopyTableAsync();
    }

    private async Task CopyTableAsync() {
        // Nothing happens while a preview is already open, while a drag is still in progress
        // (tableStart is set), or when the selection is on another page.
        if (tablePreviewOpen || busy || !tableMode || tableStart is not null || tablePage != pageIndex || tableArea is not { } area || !workspace.AllowsContentCopy) return;
        // The flag is set before the first await and cleared in finally, so repeated Ctrl+C
        // presses cannot open a second preview.
        tablePreviewOpen = true;
        try {
            TableText? result = null;
            await RunAsync(async () => {
                StatusLabel.Text = "Riconoscimento della tabella…";
                result = await workspace.ReadTableAsync(pageIndex, area);
            });
            // If RunAsync returns without the read assigning a result, the method ends silently.
            if (result is null) return;
            // An empty row set means no text layer was found in the area.
            if (result.Rows.Length == 0) {
                StatusLabel.Text = "Nessun testo nell’area selezionata. Le scansioni richiedono il riconoscimento OCR.";
                return;
            }
            TableCopyDialog preview = new(result) { Owner = this };
            StatusLabel.Text = preview.ShowDialog() == true ? "Tabella copiata · Incolla in Excel con Ctrl+V" : "Copia annullata";
        } finally { tablePreviewOpen = false; }
    }
}
