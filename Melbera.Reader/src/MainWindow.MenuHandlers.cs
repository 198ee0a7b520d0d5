/*
 * Holds the main window's menu and context-menu handlers, plus async helpers for deleting pages,
 * making a working copy, finalizing and exporting archive copies, and the wiring of the inline
 * text editor. Most menu items either reveal a tool panel or set a combo selection and then call
 * an existing click handler. The document operations report progress through StatusLabel, and
 * finalizing also resets editing state and re-renders. Inline editor events first check that their
 * editor is still the current inlineEditor, because the handlers stay attached to editors that
 * have since been replaced.
 */
using Microsoft.Win32;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace Melbera.Reader;

public partial class MainWindow : Window
{
    private async System.Threading.Tasks.Task DeletePagesAsync(int[] removed)
    {
        await SuspendScrollAsync();
        workspace.DeletePages(removed);
        // The current page index moves down by the number of deleted pages before it. For example,
        // with pageIndex 5 and removed {1, 3, 7}, two indices are lower, so the refresh lands on
        // index 3. A deleted index equal to pageIndex is not counted, so the index stays put.
        await RefreshStructureAsync(pageIndex - removed.Count(i => i < pageIndex));
    }

    /// <summary>
    /// The shared toggle runs first, and the table panel is revealed only when that toggle switched
    /// table mode on.
    /// </summary>
    void TableModeMenu_Click(object sender, RoutedEventArgs e)
    {
        TableMode_Click(sender, e);
        if (tableMode)
            RevealTool(TableExpander);
    }

    void TextToolsMenu_Click(object sender, RoutedEventArgs e) => RevealTool(TextExpander);

    void CodedTextsMenu_Click(object sender, RoutedEventArgs e) => RevealTool(CodedTextsExpander);

    void PagesMenu_Click(object sender, RoutedEventArgs e) => RevealTool(PagesExpander);

    void SearchMenu_Click(object sender, RoutedEventArgs e)
    {
        // Search gets focus only if any pending inline text commits successfully; otherwise focus
        // stays in the editor.
        if (CommitInlineText())
            FocusSearch();
    }

    async void MassRotateLeft_Click(object sender, RoutedEventArgs e) => await RotateAsync(-90, true);
    async void MassRotateRight_Click(object sender, RoutedEventArgs e) => await RotateAsync(90, true);

    MenuItem LibraryContextMenu(bool signatures, bool editable)
    {
        var key = signatures ? "signature" : "stamp";
        var items = signatures ? signatureLibrary.Items : stampLibrary.Items;
        // Builds the signature or stamp submenu. Every item id is prefixed with the key, for
        // example "stamp-" plus the stored item's Id, with "-empty", "-manage" and "-options" for
        // the fixed entries.
        var menu = ContextItem(key, signatures ? "Firme" : "Timbri", null, true, false, signatures ? "Icon.Signature" : "Icon.Stamp");
        foreach (var value in items)
        {
            menu.Items.Add(ContextItem(
                key + "-" + value.Id.ToString(),
                "Inserisci «" + value.Name + "»",
                (s, e) =>
                {
                    // The combo selection is set to this entry before the same handler as the
                    // panel's place button is called.
                    if (signatures)
                    {
                        SignatureChoice.SelectedItem = value;
                        PlaceSignature_Click(s, e);
                        return;
                    }
                    StampChoice.SelectedItem = value;
                    PlaceStamp_Click(s, e);
                },
                editable,
                pendingStamp?.Id == value.Id,
                null));
        }
        // The placeholder appears only for an empty library; the separator, manage and options
        // entries are added in every case.
        if (items.Count == 0)
            menu.Items.Add(ContextItem(key + "-empty", signatures ? "Nessuna firma memorizzata" : "Nessun timbro memorizzato", null, false, false, null));
        menu.Items.Add(new Separator());
        menu.Items.Add(ContextItem(key + "-manage", signatures ? "Gestisci firme…" : "Gestisci timbri…", signatures ? new RoutedEventHandler(ManageSignatures_Click) : new RoutedEventHandler(ManageStamps_Click), true, false, null));
        menu.Items.Add(ContextItem(key + "-options", "Dimensione, inclinazione e modifica…", (_, _) => RevealTool(signatures ? SignaturesExpander : StampsExpander), true, false, null));
        return menu;
    }

    /// <summary>
    /// Returns a closure with the same select-then-place pattern used for coded texts.
    /// </summary>
    RoutedEventHandler PlaceCodedTextHandler(CodedText value) => (s, e) =>
    {
        CodedTextChoice.SelectedItem = value;
        PlaceCodedText_Click(s, e);
    };

    void RevealSectionIfCurrent(TextAddition item, Expander section)
    {
        // Once navigation is disposed this does nothing. Otherwise the draft being edited inline
        // takes precedence over the selection, and the section is scrolled into view only for that
        // item.
        if (navigationDisposed)
            return;

        var current = inlineDraft ?? Selected;
        if (current?.Id == item.Id)
            section.BringIntoView();
    }

    MouseButtonEventHandler PreviewBoxHandler(TextAddition item) => async (_, e) =>
    {
        // Presses that arrive while an operation is busy are ignored.
        if (busy)
            return;
        await StartPreviewBoxAsync(item, e);
    };

    async System.Threading.Tasks.Task<bool> MakeWorkingCopyAsync(SaveFileDialog dialog)
    {
        StatusLabel.Text = "Creazione della copia di lavoro…";
        // Progress<T> is created on the UI thread, so its callback runs there. The busy check
        // keeps late reports from overwriting the status once the copy has finished.
        var progress = new Progress<(int, int)>(step =>
        {
            if (busy)
                StatusLabel.Text = $"Copia di lavoro · Pagina {step.Item1}/{step.Item2}";
        });
        await workspace.CreateWorkingCopyAsync(dialog.FileName, progress, CancellationToken.None);
        // Returns true once the copy completes; failures from CreateWorkingCopyAsync propagate as
        // exceptions.
        return true;
    }

    async System.Threading.Tasks.Task FinalizeDocumentAsync(string destination)
    {
        await SuspendScrollAsync();
        // The scroll offsets are captured before saving and restored after RenderAsync, so the
        // view returns to the same spot after the rebuild.
        var vertical = DocumentScroll.VerticalOffset;
        var horizontal = DocumentScroll.HorizontalOffset;
        StatusLabel.Text = $"Finalizzazione del documento · {finalizationQuality.Dpi} DPI…";
        await workspace.SaveAsync(
            destination,
            true,
            (page, total) => StatusLabel.Text = $"Finalizzazione · {finalizationQuality.Dpi} DPI · Pagina {page}/{total}",
            finalizationQuality);
        // Clears selection, modes, pending placements, search and thumbnails before re-rendering
        // the finalized document.
        selectedId = null;
        textMode = selectMode = false;
        StopEraser();
        StopTable();
        pendingStamp = null;
        pendingCodedText = null;
        ClearTextSelection();
        InvalidateSearch();
        ResetPageStrip();
        ResetThumbnails();
        await RenderAsync();
        DocumentScroll.ScrollToVerticalOffset(vertical);
        DocumentScroll.ScrollToHorizontalOffset(horizontal);
        StatusLabel.Text = $"Salvato e finalizzato · {finalizationQuality.Dpi} DPI · Copia e modifica disabilitate · " + destination;
        RememberRecentFile(destination);
    }

    /// <summary>
    /// Uses the same busy-gated progress pattern as MakeWorkingCopyAsync; a null profile is passed
    /// through unchanged.
    /// </summary>
    async System.Threading.Tasks.Task ExportArchiveCopyAsync(string label, SaveFileDialog dialog, PdfArchiveProfile? profile)
    {
        StatusLabel.Text = "Conversione in " + label + "…";
        var progress = new Progress<(int, int)>(step =>
        {
            if (busy)
                StatusLabel.Text = $"{label} · Pagina {step.Item1}/{step.Item2}";
        });
        await workspace.ExportArchiveAsync(dialog.FileName, profile, progress);
        StatusLabel.Text = "Copia " + label + " salvata · " + System.IO.Path.GetFileName(dialog.FileName);
    }

    void HookInlineEditor(TextBox editor)
    {
        editor.TextChanged += (_, _) =>
        {
            if (!ReferenceEquals(inlineEditor, editor))
                return;

            UpdateInlineEditor();
            // UpdateControls is deferred to Background priority so it runs after pending work. The
            // editor is checked again because it may have been replaced in the meantime.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ReferenceEquals(inlineEditor, editor))
                    UpdateControls();
            }), DispatcherPriority.Background);
        };
        editor.SelectionChanged += (_, _) =>
        {
            if (ReferenceEquals(inlineEditor, editor))
                UpdateControls();
        };
        editor.PreviewKeyDown += InlineEditor_PreviewKeyDown;
        editor.LostKeyboardFocus += (_, _) =>
        {
            // The check is deferred so Keyboard.FocusedElement already names the new target. Text
            // commits only when focus moved to another element of this window that is not the
            // window, a canvas, a scroll viewer or an inline-editing target.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var focused = Keyboard.FocusedElement as DependencyObject;
                if (!ReferenceEquals(inlineEditor, editor))
                    return;
                if (focused is FrameworkElement element &&
                    element is not Window &&
                    element is not Canvas &&
                    element is not ScrollViewer &&
                    ReferenceEquals(Window.GetWindow(element), this) &&
                    !IsInlineEditingTarget(focused))
                {
                    CommitInlineText();
                }
            }), DispatcherPriority.Background);
        };
    }

    void InlineEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl+Enter commits. A plain Enter still reaches the text box; Esc is handled by
        // Window_KeyDown.
        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Marking the key handled stops Ctrl+Enter from reaching the text box; the canvas is
            // refocused only after a successful commit.
            e.Handled = true;
            if (CommitInlineText())
                TextCanvas.Focus();
        }
    }
}
