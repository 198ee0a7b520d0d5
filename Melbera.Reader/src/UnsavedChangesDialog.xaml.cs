/*
 * Asks whether to save or discard unsaved changes to a document, showing the file name and the
 * full path as a tooltip. A choice button sets Choice and closes with DialogResult true. The close
 * button leaves DialogResult unset, so the caller sees a cancel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.IO;

namespace Melbera.Reader;

public partial class UnsavedChangesDialog : Window
{
    public UnsavedChangesChoice Choice { get; private set; }

    public UnsavedChangesDialog(string documentPath, bool closing = false)
    {
        InitializeComponent();
        DocumentName.Text = Path.GetFileName(documentPath);
        // Falls back to a generic label when the path is null or empty, or ends in a separator.
        if (String.IsNullOrEmpty(DocumentName.Text)) DocumentName.Text = "Documento corrente";
        DocumentName.ToolTip = documentPath;
        AutomationProperties.SetName(DocumentName, DocumentName.Text);
        ContextText.Text = closing
            ? "Salva il documento prima di chiudere MELBERA Reader."
            : "Salva il documento prima di continuare.";
        Loaded += delegate { SaveButton.Focus(); };
    }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        // Only a Tag of exactly "Save" saves; any other tag, or none, counts as Discard.
        Choice = (sender as Button)?.Tag as string == "Save"
            ? UnsavedChangesChoice.Save
            : UnsavedChangesChoice.Discard;
        DialogResult = true;
    }

    /// <summary>
    /// Closes without setting DialogResult, so ShowDialog returns false and Choice keeps its
    /// default.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
}
