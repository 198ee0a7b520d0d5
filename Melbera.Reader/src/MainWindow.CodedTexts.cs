using System.Windows;
using System.Windows.Controls;

namespace Melbera.Reader;

/// <summary>Coded texts: reusable snippets kept in the CodedTextLibrary and placed like typed text.</summary>
public partial class MainWindow
{
    private void InitializeCodedTexts()
    {
        try { codedTextLibrary.Load(); RefreshCodedTextChoice(); }
        catch (Exception error) { StatusLabel.Text = "Libreria testi non disponibile: " + error.Message; }
    }

    private void RefreshCodedTextChoice(Guid? id = null)
    {
        CodedTextChoice.ItemsSource = codedTextLibrary.Items.ToArray();
        // The requested id, else the first text. An empty library leaves no selection.
        CodedTextChoice.SelectedItem = codedTextLibrary.Items.FirstOrDefault(t => t.Id == id) ?? codedTextLibrary.Items.FirstOrDefault();
        UpdateControls();
    }

    private void CodedTextChoice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsInitialized) return;
        // The chosen text fills the fields, so Memorizza saves an edit of it; a pending placement
        // follows the choice.
        if (CodedTextChoice.SelectedItem is CodedText code)
        {
            CodedTextCodeInput.Text = code.Code;
            CodedTextValueInput.Text = code.Text;
            if (pendingCodedText is not null) pendingCodedText = code.Text;
        }
        UpdateControls();
    }

    private void NewCodedText_Click(object sender, RoutedEventArgs e)
    {
        // With nothing chosen, Memorizza creates a new entry instead of editing one.
        CodedTextChoice.SelectedItem = null;
        CodedTextCodeInput.Text = CodedTextValueInput.Text = "";
        CodedTextCodeInput.Focus();
    }

    private void CaptureCodedText_Click(object sender, RoutedEventArgs e)
    {
        var text = inlineDraft?.Text ?? (Selected?.Stamp is null ? Selected?.Text : null);
        if (busy || string.IsNullOrWhiteSpace(text)) return;
        NewCodedText_Click(sender, e);
        CodedTextValueInput.Text = text;
        StatusLabel.Text = "Testo corrente pronto · Assegna un codice e premi Memorizza";
    }

    private void SaveCodedText_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        try
        {
            var saved = codedTextLibrary.Save((CodedTextChoice.SelectedItem as CodedText)?.Id, CodedTextCodeInput.Text, CodedTextValueInput.Text);
            RefreshCodedTextChoice(saved.Id);
            StatusLabel.Text = "Testo «" + saved.Code + "» memorizzato";
        }
        catch (Exception error) { ShowError(error); }
    }

    private void DeleteCodedText_Click(object sender, RoutedEventArgs e)
    {
        if (busy || CodedTextChoice.SelectedItem is not CodedText code) return;
        if (MessageBox.Show(this, $"Eliminare il testo «{code.Code}» dalla libreria?", "Testi codificati", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            codedTextLibrary.Delete(code.Id);
            if (pendingCodedText == code.Text) pendingCodedText = null;
            RefreshCodedTextChoice();
            StatusLabel.Text = "Testo «" + code.Code + "» eliminato";
        }
        catch (Exception error) { ShowError(error); }
    }

    private void PlaceCodedText_Click(object sender, RoutedEventArgs e)
    {
        if (CodedTextChoice.SelectedItem is CodedText code) PrepareCodedText(code.Text);
    }

    /// <summary>
    /// Arms the text tool with the coded text: the next click on the page opens the inline editor
    /// already holding it (BeginInlineText takes pendingCodedText).
    /// </summary>
    private void PrepareCodedText(string text)
    {
        if (busy || workspace.PageCount == 0 || !CommitInlineText()) return;
        if (restriction is not null) { MessageBox.Show(this, restriction, "Pagina in sola lettura"); return; }
        StopEraser(); StopTable();
        pendingStamp = null; selectedId = null; selectMode = false; ClearTextSelection();
        pendingCodedText = text; textMode = true;
        RememberTool(DocumentTool.CodedText); DrawAdditions(); UpdateControls();
        StatusLabel.Text = "Testo codificato · Fai clic sulla pagina per inserirlo · Esc per annullare";
    }
}
