/*
 * Routes window-level keyboard shortcuts for the reader and controls how the window closes.
 * Window_KeyDown checks keys in a fixed priority order: F11, Escape for a drag or full screen,
 * open menus, menu and panel toggles, then (only when not busy) focus-aware shortcuts, page
 * navigation, Ctrl commands, deletion, nudging of the selected item and a final Escape reset.
 * Window_Closing cancels every close until allowClose is set. It confirms changes, stops
 * background work and disposes the workspace, then closes again so the second pass goes through.
 * Both handlers read the shared busy flag.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Melbera.Reader;

public partial class MainWindow : Window
{
    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // F11 is checked first, so full screen toggles even while busy or while a menu is open.
        if (e.Key == Key.F11)
        {
            e.Handled = true;
            FullScreen_Click(this, e);
            return;
        }
        // Escape during a rotation drag only cancels the drag and leaves full screen as it is.
        if (rotationDrag is not null && e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelDrag();
            return;
        }
        if (IsFullScreen && e.Key == Key.Escape)
        {
            e.Handled = true;
            ExitFullScreen();
            return;
        }
        // While a menu is open, every other key returns unhandled so no shortcut fires behind it;
        // Escape closes the menu and gives focus back to its button.
        if (ApplicationMenu.IsOpen)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                ApplicationMenu.IsOpen = false;
                ApplicationMenuButton.Focus();
            }
            return;
        }
        if (QuickToolsMenu.IsOpen)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                QuickToolsMenu.IsOpen = false;
                QuickToolsButton.Focus();
            }
            return;
        }
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so both forms
        // are accepted.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && (e.Key == Key.M || e.Key == Key.System && e.SystemKey == Key.M))
        {
            e.Handled = true;
            ApplicationMenu_Click(this, e);
            return;
        }
        if (e.Key == Key.F8)
        {
            e.Handled = true;
            ToggleTools_Click(this, e);
            return;
        }
        if (e.Key == Key.F9)
        {
            e.Handled = true;
            ToggleThumbnails_Click(this, e);
            return;
        }
        // While busy, only the shortcuts above still work.
        if (busy) return;
        if (inlineEditor is not null && e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelInlineText();
            return;
        }
        // When focus is in a text box, a combo box or any tool input, single-letter keys, Delete,
        // arrow nudging and Ctrl+C/Z/Y are left to that control.
        var editing = Keyboard.FocusedElement is TextBox or ComboBox || ToolChoice.IsKeyboardFocusWithin || ToolViewChoice.IsKeyboardFocusWithin || FontInput.IsKeyboardFocusWithin || FontSizeInput.IsKeyboardFocusWithin || ColorInput.IsKeyboardFocusWithin || StampChoice.IsKeyboardFocusWithin || SignatureChoice.IsKeyboardFocusWithin;
        if (!editing && Keyboard.FocusedElement is not ComboBox && Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.H)
        {
            e.Handled = true;
            HandMode_Click(this, e);
            return;
        }
        // Full-screen reading keys are skipped with Ctrl held or a focused button, so button
        // keyboard navigation still works.
        if (IsFullScreen && !editing && Keyboard.FocusedElement is not Button && !Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                e.Handled = true;
                if (e.Key == Key.Up) DocumentScroll.LineUp(); else DocumentScroll.LineDown();
                return;
            }
            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                e.Handled = true;
                await NavigatePageStepAsync(e.Key == Key.Right ? 1 : -1);
                return;
            }
            if (e.Key == Key.Home || e.Key == Key.End)
            {
                e.Handled = true;
                if (e.Key == Key.Home) DocumentScroll.ScrollToHome(); else DocumentScroll.ScrollToEnd();
                return;
            }
            if (e.Key == Key.Space)
            {
                e.Handled = true;
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) DocumentScroll.PageUp(); else DocumentScroll.PageDown();
                return;
            }
        }
        // Page stepping needs at least one page; with zero pages PageUp/PageDown fall through
        // unhandled.
        if (!editing && workspace.PageCount > 0 && e.Key is Key.PageDown or Key.PageUp)
        {
            e.Handled = true;
            await NavigatePageStepAsync(e.Key == Key.PageDown ? 1 : -1);
            return;
        }
        // The Ctrl checks are not chained and do not return, but each tests a different key, so at
        // most one runs; Ctrl+O, S, P and F work even while editing.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (e.Key == Key.O)
            {
                e.Handled = true;
                Open_Click(this, e);
            }
            if (e.Key == Key.S)
            {
                e.Handled = true;
                await SaveAsync(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            }
            if (e.Key == Key.P)
            {
                e.Handled = true;
                Print_Click(this, e);
            }
            if (e.Key == Key.F)
            {
                e.Handled = true;
                // Search gets focus only if pending inline text commits successfully.
                if (CommitInlineText()) FocusSearch();
            }
            if (e.Key == Key.C && !editing)
            {
                e.Handled = true;
                if (tableMode) CopyTable_Click(this, e); else CopyText_Click(this, e);
            }
            if (e.Key == Key.Z && !editing)
            {
                e.Handled = true;
                Undo_Click(this, e);
            }
            if (e.Key == Key.Y && !editing)
            {
                e.Handled = true;
                Redo_Click(this, e);
            }
        }
        if (e.Key == Key.Delete && !editing)
        {
            e.Handled = true;
            // In eraser mode Delete applies the eraser instead of deleting text.
            if (eraserMode) { await ApplyEraserAsync(); return; }
            DeleteText_Click(this, e);
        }
        if (!editing && Selected is { } selected && e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            e.Handled = true;
            // Moves by 1 unit, or 10 with Shift, clamped at 0: X=5 with Shift+Left gives Max(0,
            // -5) = 0.
            var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
            try
            {
                // If the update throws, the error is shown and AfterEdit is skipped.
                workspace.Update(selected with
                {
                    X = Math.Max(0, selected.X + (e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0)),
                    Y = Math.Max(0, selected.Y + (e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0))
                });
                AfterEdit();
            }
            catch (Exception ex) { ShowError(ex); }
        }
        // Escape that reaches here resets tools, pending stamp and coded text and the selection,
        // and is not marked handled.
        if (e.Key == Key.Escape)
        {
            RememberTool(DocumentTool.Reading);
            CancelDrag();
            StopEraser();
            StopTable();
            selectMode = textMode = false;
            pendingStamp = null;
            pendingCodedText = null;
            selectedId = null;
            ClearTextSelection();
            DrawAdditions();
            UpdateControls();
        }
    }

    private async void Window_Closing(object sender, CancelEventArgs e)
    {
        if (allowClose) return;
        // While busy the close is refused without any message.
        if (busy)
        {
            e.Cancel = true;
            return;
        }
        EndPan();
        CancelDrag();
        // Cancel must be set before the first await, because the event's outcome is read as soon
        // as this async void handler yields.
        e.Cancel = true;
        // Stops a second close request from opening another confirmation while one is pending.
        if (closingRequested) return;
        closingRequested = true;
        if (await ConfirmChangesAsync(true))
        {
            await SuspendScrollAsync();
            await SuspendThumbnailsAsync();
            try
            {
                SaveClientState();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Impossibile salvare la disposizione della finestra: {ex.Message}", AppInfo.Title);
            }
            // If starting the installer fails, the flags are reset and page and thumbnail loading
            // resume, so the window stays usable and open.
            var installer = pendingUpdate;
            if (installer is not null)
            {
                try
                {
                    UpdateInstallation.Start(installer);
                }
                catch (Exception ex)
                {
                    pendingUpdate = null;
                    closingRequested = false;
                    scrollSuspended = thumbnailSuspended = false;
                    RequestVisiblePages();
                    RequestThumbnails();
                    ShowError(ex);
                    return;
                }
            }
            updateTimer.Stop();
            updateCancellation.Cancel();
            navigationDisposed = true;
            viewEpoch++;
            // The window is closed again later through the dispatcher; allowClose lets that second
            // Closing pass straight through.
            allowClose = true;
            workspace.Dispose();
            documentSource?.Dispose();
            documentSource = null;
            Dispatcher.BeginInvoke(new Action(Close));
        }
        else
        {
            // When the user declines, the pending update is dropped and the next close attempt
            // asks again.
            closingRequested = false;
            pendingUpdate = null;
        }
    }
}
