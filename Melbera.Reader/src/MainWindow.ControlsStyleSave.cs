/*
 * Renders text additions and stamps as draggable boxes on the page canvas, recomputes the enabled
 * state and captions of every tool from the document, mode and busy flags, and moves style values
 * between the inputs and the selected item or inline draft. SyncStyle fills the inputs with the
 * syncing flag set, so the change handlers that call ApplyStyle ignore those programmatic updates.
 * ApplyStyle reads the inputs through ReadStyle and writes the result either to the inline draft
 * or through workspace.Update followed by AfterEdit. SaveAsync commits inline text and applies
 * pending style input before writing. ConfirmChangesAsync builds on SaveAsync to guard against
 * losing unsaved work.
 */
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Melbera.Reader;

public partial class MainWindow : Window
{
    /// <summary>
    /// Wraps the item's visual in a Border placed in canvas pixels, which are item coordinates
    /// multiplied by Scale, with the item's Id stored in Tag. Hit testing is off while hand,
    /// eraser, table or select mode is active, so clicks in those modes reach the canvas instead of
    /// the box.
    /// </summary>
    private Border CreateAdditionBox(TextAddition item)
    {
        FrameworkElement visual;
        var stampDefinition = item.Stamp;
        if (stampDefinition is null)
        {
            // Plain text uses a fixed line height of 1.25 times the font size, both scaled. For
            // example, size 12 at Scale 2 gives a 24 px font on 30 px lines.
            visual = new TextBlock
            {
                Text = item.Text,
                FontFamily = new FontFamily(item.Font),
                FontSize = item.Size * Scale,
                Foreground = (Brush)new BrushConverter().ConvertFromString(item.Color)!,
                LineHeight = item.Size * 1.25 * Scale,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                IsHitTestVisible = false
            };
        }
        else
        {
            // The stamp bitmap is drawn from the stamp's width, font and colour. It is then forced
            // to the unscaled measured size times Scale, and Stretch.Fill makes it fill exactly
            // that box.
            var stampImage = new Image { Source = StampArtwork.Image(stampDefinition, item.StampWidth,
                item.Font, item.Color), IsHitTestVisible = false };
            var visualSize = TextAdditionRendering.RawMeasure(item);
            stampImage.Width = visualSize.Width * Scale;
            stampImage.Height = visualSize.Height * Scale;
            stampImage.Stretch = Stretch.Fill;
            visual = stampImage;
        }
        // A LayoutTransform rotation, unlike a render transform, is included in layout, so the
        // Border resizes to enclose the rotated visual.
        visual.LayoutTransform = new RotateTransform(item.Rotation);
        var box = new Border
        {
            Child = visual,
            IsHitTestVisible = !HandMode && !eraserMode && !tableMode && !selectMode,
            Background = Brushes.Transparent,
            BorderBrush = selectedId == item.Id ? Brushes.RoyalBlue : Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(2),
            Cursor = Cursors.SizeAll,
            Tag = item.Id,
            ToolTip = item.Stamp?.IsSignature == true ? "Firma · Trascina per spostare · Doppio clic per modificare"
                : item.Stamp is null ? "Trascina per spostare · Doppio clic per modificare"
                : "Timbro · Trascina per spostare · Doppio clic per modificare"
        };
        AutomationProperties.SetName(box, "Casella: " + item.Text);
        // Shifting by 3 px offsets the 1 px border plus 2 px padding, so the content starts
        // exactly at the item's scaled position.
        Canvas.SetLeft(box, item.X * Scale - 3);
        Canvas.SetTop(box, item.Y * Scale - 3);
        // Dragging or preview starts only when no other operation is running.
        box.MouseLeftButtonDown += async (_, e) =>
        {
            if (!busy)
            {
                await StartPreviewBoxAsync(item, e);
            }
        };
        return box;
    }
    /// <summary>
    /// Sets the enabled state, captions and labels of the window's controls from the current state.
    /// It does nothing before initialization, and while the viewport is updating it refreshes only
    /// the viewport controls.
    /// </summary>
    private void UpdateControls()
    {
        if (!IsInitialized) return;
        if (updatingViewport) { UpdateViewportControls(); return; }
        UpdateOcrControls();
        var hasDocument = workspace.PageCount > 0;
        var hasSelection = Selected is not null && restriction is null;
        // A new box with no original counts as an unsaved edit once it holds non-blank text. An
        // existing box counts once the draft differs from the original by record equality.
        var uncommittedEdit = inlineDraft is not null && (inlineOriginal is null
            ? !string.IsNullOrWhiteSpace(inlineDraft.Text) : inlineDraft != inlineOriginal);
        // Save stays available when the workspace is dirty, when an inline edit is uncommitted, or
        // when RequiresPdfSave is set.
        SaveButton.IsEnabled = hasDocument && (workspace.IsDirty || uncommittedEdit || RequiresPdfSave) && !busy;
        CopyButton.IsEnabled = hasDocument && !busy;
        FinalizeButton.IsEnabled = hasDocument && workspace.CanEditPages && !busy;
        WorkingCopyMenuItem.IsEnabled = hasDocument && workspace.CanCreateWorkingCopy && !busy;
        ExportMenuItem.IsEnabled = hasDocument && !busy;
        WordExportMenuItem.IsEnabled = TextExportMenuItem.IsEnabled = workspace.AllowsContentCopy;
        ArchiveExportMenuItem.IsEnabled = StandardPdfExportMenuItem.IsEnabled = workspace.AllowsContentCopy;
        // SelectModeButton, SearchButton and TextModeButton are assigned again further down, so
        // the later, stricter conditions are the ones that take effect.
        PrintButton.IsEnabled = SearchButton.IsEnabled = TextModeButton.IsEnabled = SelectModeButton.IsEnabled = hasDocument && !busy;
        EmailMenuItem.IsEnabled = hasDocument && !busy && !composingEmail;
        SelectModeButton.IsEnabled = SearchButton.IsEnabled = hasDocument && workspace.AllowsContentCopy && !busy;
        TextModeButton.IsEnabled = hasDocument && restriction is null && !busy;
        EraserModeButton.IsEnabled = hasDocument && restriction is null && !busy;
        EraserModeButton.Content = eraserMode ? "✓  Gomma attiva" : "Seleziona area";
        // Applying the eraser needs a finished drag, with eraserStart cleared, and an area of at
        // least 1 by 1.
        ApplyEraserButton.IsEnabled = hasDocument && restriction is null && !busy && eraserMode
            && !eraserStart.HasValue && eraserArea is { Width: >= 1, Height: >= 1 };
        ClearEraserButton.IsEnabled = !busy && eraserArea.HasValue;
        ElectronicSignatureButton.IsEnabled =
            ElectronicSignatureToolbarButton.IsEnabled = hasDocument && !busy;
        ApplicationMenuButton.IsEnabled = !busy;
        HandModeButton.IsEnabled = HandToolbarButton.IsEnabled = HandMenuItem.IsEnabled = hasDocument && !busy;
        HandModeButton.Content = HandMode ? "✓  Mano attiva" : "Attiva Mano";
        HandMenuItem.IsChecked = HandMode;
        HandToolbarButton.Background = HandMode ? (Brush)FindResource("Accent") : Brushes.Transparent;
        UpdateAvailableButton.IsEnabled = !busy;
        CheckUpdatesMenuItem.IsEnabled = !busy && !checkingUpdates;
        ZoomOutButton.IsEnabled = ZoomInButton.IsEnabled = Zoom100Button.IsEnabled = FitButton.IsEnabled = hasDocument && !busy;
        RotateLeftButton.IsEnabled = RotateRightButton.IsEnabled = hasDocument && !busy && restriction is null;
        AddBlankPagesButton.IsEnabled = ImportPagesButton.IsEnabled = DeletePagesButton.IsEnabled =
            hasDocument && !busy && workspace.CanEditPages;
        ThumbnailList.IsEnabled = !busy;
        SyncThumbnailSelection();
        SearchInput.IsEnabled = !busy && (!hasDocument || workspace.AllowsContentCopy);
        PreviousHitButton.IsEnabled = NextHitButton.IsEnabled = hits.Count > 0 && !busy;
        TableModeButton.IsEnabled = hasDocument && workspace.AllowsContentCopy && !busy;
        TableModeButton.Content = tableMode ? "✓  Selezione tabella attiva" : "Seleziona tabella";
        // Copying a table needs a finished drag on the page currently shown and an area of at
        // least 3 by 3.
        CopyTableButton.IsEnabled = !busy && tableMode && workspace.AllowsContentCopy
            && !tableStart.HasValue && tablePage == pageIndex
            && tableArea is { Width: >= 3, Height: >= 3 };
        CopyTextButton.IsEnabled = !busy && workspace.AllowsContentCopy && (Selected is not null || selectionStart >= 0);
        EditTextButton.IsEnabled = hasSelection && !busy;
        DeleteTextButton.IsEnabled = (hasSelection || inlineDraft is not null) && restriction is null && !busy;
        // While the inline editor exists, its own undo and redo history is used instead of the
        // workspace's.
        UndoButton.IsEnabled = (inlineEditor?.CanUndo ?? workspace.CanUndo) && !busy;
        RedoButton.IsEnabled = (inlineEditor?.CanRedo ?? workspace.CanRedo) && !busy;
        PlaceCodedTextButton.IsEnabled = hasDocument && !busy && restriction is null && CodedTextChoice.SelectedItem is CodedText;
        // Capture prefers the inline draft's text. Otherwise it uses the selected item's text, but
        // only when the item is not a stamp.
        CaptureCodedTextButton.IsEnabled = !busy && !string.IsNullOrWhiteSpace(inlineDraft?.Text ?? (Selected?.Stamp is null ? Selected?.Text : null));
        DeleteCodedTextButton.IsEnabled = !busy && CodedTextChoice.SelectedItem is CodedText;
        FontInput.IsEnabled = FontSizeInput.IsEnabled = ColorInput.IsEnabled = ColorHexInput.IsEnabled = !busy;
        TextAngleInput.IsEnabled = TextAngleApplyButton.IsEnabled = hasDocument && !busy && restriction is null && Selected?.Stamp is null;
        // Font size is disabled for any selected stamp. For image stamps, font and colour are
        // disabled as well.
        if (Selected?.Stamp is not null)
        {
            FontSizeInput.IsEnabled = false;
            if (Selected.Stamp.IsImage)
            {
                FontInput.IsEnabled = ColorInput.IsEnabled = ColorHexInput.IsEnabled = false;
            }
        }
        StampResizePanel.Visibility = Selected?.Stamp is { IsSignature: false } ? Visibility.Visible : Visibility.Collapsed;
        SignatureResizePanel.Visibility = Selected?.Stamp?.IsSignature == true ? Visibility.Visible : Visibility.Collapsed;
        // Each placement-angle panel appears only while the matching resize panel is hidden, that
        // is, while no stamp (or signature) of that kind is selected.
        StampPlacementAnglePanel.Visibility = StampResizePanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        SignaturePlacementAnglePanel.Visibility = SignatureResizePanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        StampPlacementAngleInput.IsEnabled = SignaturePlacementAngleInput.IsEnabled = hasDocument && !busy && restriction is null;
        EditSignatureButton.IsEnabled = DeleteSignatureButton.IsEnabled = hasSelection && !busy;
        EditStampButton.IsEnabled = DeleteStampButton.IsEnabled = hasSelection && !busy;
        SignatureWidthInput.IsEnabled = hasSelection && !busy;
        StampAngleInput.IsEnabled = StampAngleApplyButton.IsEnabled = SignatureAngleInput.IsEnabled = SignatureAngleApplyButton.IsEnabled = hasSelection && !busy;
        PlaceSignatureButton.IsEnabled = hasDocument && !busy && SignatureChoice.SelectedItem is StampDefinition;
        PlaceSignatureButton.Content = pendingStamp?.IsSignature == true ? "Clic sul PDF…" : "Inserisci";
        PlaceStampButton.IsEnabled = hasDocument && !busy && StampChoice.SelectedItem is StampDefinition;
        PlaceStampButton.Content = pendingStamp is { IsSignature: false } ? "Clic sul PDF…" : "Inserisci";
        EditTextButton.Content = Selected?.Stamp?.IsSignature == true ? "Modifica firma…" : Selected?.Stamp is not null ? "Modifica timbro…" : "Modifica testo…";
        DeleteTextButton.Content = Selected?.Stamp?.IsSignature == true ? "Elimina firma" : Selected?.Stamp is not null ? "Elimina timbro" : "Elimina casella";
        PreviousButton.IsEnabled = hasDocument && pageIndex > 0 && !busy;
        NextButton.IsEnabled = hasDocument && pageIndex + 1 < workspace.PageCount && !busy;
        PageInput.IsEnabled = hasDocument && !busy;
        // The page box shows a 1-based page number, or 0 when no document is open.
        PageInput.Text = hasDocument ? (pageIndex + 1).ToString() : "0";
        PageCountLabel.Text = $"/ {workspace.PageCount}";
        ZoomLabel.Text = $"{zoom:P0}";
        TextModeButton.Content = textMode ? "✓  Inserimento attivo" : "＋  Inserisci testo";
        SelectModeButton.Content = selectMode ? "✓  Selezione testo PDF" : "Seleziona testo PDF";
        SetDocumentCursor();
        // The hint text is chosen in priority order: a protected document first, then no inline
        // editor (a signature, a stamp, another selection, or nothing selected), and finally the
        // inline-editing hint.
        SelectionLabel.Text = !workspace.AllowsContentCopy
            ? "PDF protetto: copia, estrazione e modifica disabilitate. Firma, timbri e testo finalizzati fanno parte dell’immagine della pagina."
            : inlineEditor is null
                ? Selected?.Stamp?.IsSignature == true ? "Firma selezionata · Trascina per spostarla. Doppio clic per modificarla e cambiare colore."
                : Selected?.Stamp is not null ? "Timbro selezionato · Trascina per spostarlo. Doppio clic per modificarlo; la larghezza è espressa in millimetri."
                : Selected is not null ? "Casella selezionata · Trascina per spostare, doppio clic per modificare. I controlli qui sotto cambiano il suo stile."
                : "Fai clic su un testo o un timbro per selezionarlo. Trascinalo per spostarlo; doppio clic per modificarlo."
                : "Scrivi direttamente sulla pagina. I controlli qui sotto cambiano lo stile; Ctrl+Invio conferma, Esc annulla.";
        if (hasDocument)
        {
            // A trailing bullet marks unsaved changes, including an uncommitted inline edit.
            var title = Path.GetFileName(CurrentDocumentPath) + (workspace.IsDirty || uncommittedEdit ? " •" : "");
            DocumentTitle.Text = title;
            Title = $"{title} — {AppInfo.Title}";
        }
        UpdateToolPanel();
    }
    /// <summary>
    /// Copies the inline draft's style, or if there is none the selection's, into the inputs. With
    /// neither, only the text angle is reset to the insertion angle.
    /// </summary>
    private void SyncStyle()
    {
        var style = inlineDraft ?? Selected;
        if (style is null) { SyncTextAngle(textInsertionAngle); return; }
        syncing = true;
        FontInput.SelectedItem = style.Font;
        FontSizeInput.Text = style.Size.ToString(CultureInfo.CurrentCulture);
        ColorHexInput.Text = style.Color;
        if (style.Stamp is not null)
            StampWidthInput.Text = (style.StampWidth * 25.4 / 72).ToString("0.##", CultureInfo.CurrentCulture);
        // For a signature, both width inputs receive the same converted value.
        if (style.Stamp?.IsSignature == true)
            SignatureWidthInput.Text = (style.StampWidth * 25.4 / 72).ToString("0.##", CultureInfo.CurrentCulture);
        if (style.Stamp is null) SyncTextAngle(style.Rotation);
        else
        {
            var stampAngleText = ObjectRotation.DisplayAngle(style.Rotation).ToString("0.######", CultureInfo.CurrentCulture);
            StampAngleInput.Text = SignatureAngleInput.Text = stampAngleText;
        }
        // Picks the preset whose Tag matches the colour, ignoring case. A custom colour matches
        // nothing, so the preset list shows no selection and the hex box holds the value.
        ColorInput.SelectedItem = ColorInput.Items.Cast<ComboBoxItem>().FirstOrDefault(c =>
            string.Equals(c.Tag?.ToString(), style.Color, StringComparison.OrdinalIgnoreCase));
        syncing = false;
    }
    /// <summary>
    /// Validates the style inputs and throws InvalidOperationException with a user-facing message
    /// on the first failure. Size is parsed in the current culture and must be finite and between 6
    /// and 144 inclusive, so "5" or "200" is rejected. Colour must be exactly # followed by six hex
    /// digits.
    /// </summary>
    private (string Font, double Size, string Color) ReadStyle()
    {
        if (FontInput.SelectedItem is not string font) throw new InvalidOperationException("Seleziona un font installato.");
        if (!double.TryParse(FontSizeInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var size) || !double.IsFinite(size) || size is < 6 or > 144)
            throw new InvalidOperationException("La dimensione deve essere compresa fra 6 e 144 punti.");
        var color = ColorHexInput.Text.Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(color, "^#[0-9a-fA-F]{6}$"))
            throw new InvalidOperationException("Inserisci un colore #RRGGBB, per esempio #2563EB.");
        return (font, size, color);
    }
    private void ApplyStyle()
    {
        // Ignored while SyncStyle is filling the inputs, while busy, before initialization, and
        // for image stamps, whose style cannot change.
        if (syncing || busy || !IsInitialized || Selected?.Stamp?.IsImage == true) return;
        try
        {
            var (font, size, color) = ReadStyle();
            // A draft being typed is restyled in place and the editor is redrawn, without touching
            // the workspace.
            if (inlineDraft is not null) { inlineDraft = inlineDraft with { Font = font, Size = size, Color = color }; UpdateInlineEditor(); return; }
            if (Selected is not { } current) return;
            var edited = current with { Font = font, Size = size, Color = color };
            // When the record equals the current one, the update and the refresh are skipped.
            if (edited == current) return;
            workspace.Update(edited); SyncStyle(); AfterEdit();
        }
        catch (Exception e)
        {
            // During inline editing the error only goes to the status label. Otherwise an error is
            // shown and the inputs are reset to the stored values.
            if (inlineEditor is not null) StatusLabel.Text = e.Message;
            else { ShowError(e); SyncStyle(); }
        }
    }
    private void Style_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (syncing || !IsInitialized) return;
        // Queued on the dispatcher, so ApplyStyle reads the inputs after the current
        // selection-change handling has finished.
        Dispatcher.BeginInvoke(ApplyStyle);
    }
    private void Color_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (syncing || !IsInitialized || ColorInput.SelectedItem is not ComboBoxItem item) return;
        // Copies the preset's Tag into the hex box first, because ReadStyle takes the colour only
        // from that box.
        ColorHexInput.Text = item.Tag!.ToString()!; ApplyStyle();
    }
    private void Style_LostFocus(object sender, KeyboardFocusChangedEventArgs e) => ApplyStyle();
    private void Style_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter applies the style, is marked handled, and returns focus to the text canvas.
        if (e.Key == Key.Enter) { e.Handled = true; ApplyStyle(); TextCanvas.Focus(); }
    }
    private void ApplyStyle_Click(object sender, RoutedEventArgs e) => ApplyStyle();
    /// <summary>
    /// Runs after every workspace change: it invalidates search results and thumbnails, redraws
    /// additions, refreshes the controls, and reports whether changes are pending.
    /// </summary>
    private void AfterEdit()
    {
        InvalidateSearch();
        InvalidateThumbnails(); DrawAdditions(); UpdateControls();
        StatusLabel.Text = workspace.IsDirty
            ? "Modifiche da salvare · Ctrl+S per salvare · Ctrl+Z per annullare" : "Nessuna modifica da salvare";
    }
    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        var dialog = new OpenFileDialog
        {
            Filter = "Documenti supportati|*.pdf;*.doc;*.docx;*.txt|Documenti PDF|*.pdf|Documenti Microsoft Word|*.doc;*.docx|Testo|*.txt",
            Title = "Apri documento"
        };
        // The chosen file is opened only when the dialog is confirmed.
        if (dialog.ShowDialog(this) == true) await OpenPathAsync(dialog.FileName);
    }
    /// <summary>
    /// Returns true only when the file was written. If the inline text cannot be committed, nothing
    /// is saved. Pending style input is applied first. A copy, or a document with RequiresPdfSave
    /// set, asks for a path. Otherwise the current path is overwritten.
    /// </summary>
    private async Task<bool> SaveAsync(bool copy)
    {
        if (busy || workspace.PageCount == 0) return false;
        if (!CommitInlineText()) return false;
        ApplyStyle();
        var target = CurrentDocumentPath;
        if (copy || RequiresPdfSave)
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Documenti PDF (*.pdf)|*.pdf", DefaultExt = ".pdf", AddExtension = true,
                FileName = Path.GetFileNameWithoutExtension(target) + (copy ? " - copia.pdf" : ".pdf"),
                InitialDirectory = Path.GetDirectoryName(target), OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) != true) return false;
            target = dialog.FileName;
        }
        // Any target without a .pdf extension is refused with a pointer to Export, and nothing is
        // written.
        if (!string.Equals(Path.GetExtension(target), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Salva le modifiche in un file .pdf. Per Word o TXT usa Esporta.",
                AppInfo.Title);
            return false;
        }
        var saved = false;
        // saved is set only after workspace.SaveAsync returns, so the result reflects whether the
        // write finished.
        await RunAsync(async () =>
        {
            await workspace.SaveAsync(target, false, null, null); saved = true;
            StatusLabel.Text = "Salvato · Le caselle restano modificabili · " + target;
            RememberRecentFile(target);
        });
        return saved;
    }
    /// <summary>
    /// Returns true when the caller may go on. That is the case when the inline commit succeeds and
    /// either nothing is dirty, the user discards, or the user saves and the save succeeds.
    /// Cancelling the dialog returns false.
    /// </summary>
    private async Task<bool> ConfirmChangesAsync(bool closing = false)
    {
        if (!CommitInlineText()) return false;
        if (!workspace.IsDirty) return true;
        var dialog = new UnsavedChangesDialog(CurrentDocumentPath, closing) { Owner = this };
        if (dialog.ShowDialog() != true) return false;
        return dialog.Choice == UnsavedChangesChoice.Discard || (dialog.Choice == UnsavedChangesChoice.Save && await SaveAsync(false));
    }
    /// <summary>
    /// The result of SaveAsync is ignored here; status and dialogs report the outcome.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e) => await SaveAsync(false);
}
