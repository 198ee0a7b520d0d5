/*
 * A dialog that walks the user through signing the current document in an external desktop signing
 * client, in three steps. First it writes an in-memory snapshot to a new PDF through a temporary
 * file. Then it starts the client, which it finds in standard install folders or lets the user
 * pick. Finally the user picks the signed PDF, which the dialog reports to its caller through
 * SignedPath and a true DialogResult. While a copy is being written, the shared writing flag
 * disables every registered button and blocks the window from closing.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Melbera.Reader;

/// <summary>Launcher operativo verso InfoCert Sign / GoSign. Non legge né conserva PIN/password.</summary>
public sealed class ElectronicSignatureDialog : Window
{
    /// <summary>
    /// Bytes written verbatim as the prepared copy; the dialog never reads the document from disk.
    /// </summary>
    private readonly byte[] snapshot;
    /// <summary>
    /// Used only to suggest a file name and folder and to refuse a destination equal to it.
    /// </summary>
    private readonly string source;
    private readonly TextBox copyPath = new() { IsReadOnly = true, Text = "Prepara prima una copia del documento." };
    private readonly TextBlock clientLabel = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SteelBlue };
    /// <summary>
    /// Every button created through Action, plus Close, so that all of them can be disabled
    /// together while a copy is written.
    /// </summary>
    private readonly List<Button> actions = [];
    /// <summary>
    /// True only while PrepareCopyAsync is writing; it is checked both for re-entry and in the
    /// Closing handler.
    /// </summary>
    private bool writing;

    /// <summary>
    /// Null when no client was found and none has been picked yet.
    /// </summary>
    public string? ClientPath { get; private set; }
    /// <summary>
    /// Set only by the reopen step, just before DialogResult becomes true.
    /// </summary>
    public string? SignedPath { get; private set; }
    /// <summary>
    /// Set only after WriteCopyAsync succeeds, so a failed write keeps the previous value.
    /// </summary>
    public string? PreparedPath { get; private set; }

    public ElectronicSignatureDialog(byte[] snapshot, string source, string? configuredClient = null)
    {
        this.snapshot = snapshot;
        this.source = source;
        // A valid configured path wins; otherwise the standard install folders are searched.
        ClientPath = ElectronicSigning.FindClient(configuredClient);
        Title = "Firma elettronica · InfoCert Sign / GoSign";
        Width = 770;
        // Caps the height at the work area minus 40, e.g. a 680-pixel work area gives 640 instead
        // of 710.
        Height = Math.Min(710, SystemParameters.WorkArea.Height - 40);
        MinWidth = 610;
        MinHeight = 530;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(22), Background = Brushes.White };
        Content = root;

        var close = new Button { Content = "Chiudi", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        actions.Add(close);

        var form = new StackPanel();
        // This ScrollViewer must stay the last child of root, because Action and Label reach the
        // form through Children[^1].
        root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Label("Firma remota con il tuo account InfoCert", true);
        Label("MELBERA prepara il PDF e ti accompagna nella firma tramite InfoCert Sign / GoSign. L’accesso e l’autorizzazione con credenziali, PIN e OTP avvengono nel programma InfoCert.", false);
        Label("1 · Prepara il documento", true);
        Label("La copia include testi, timbri, firme grafiche, inclinazioni e ordine delle pagine attuali. Il documento aperto conserva il proprio stato di salvataggio.", false);
        // The no-op goes through the wrapper, and the real handler is attached separately as
        // async; PrepareCopyAsync catches its own errors and writes them to status.
        Action("Prepara copia PDF…", () => { }).Click += async (_, _) => await PrepareCopyAsync();
        form.Children.Add(copyPath);
        Action("Mostra copia nella cartella", () =>
        {
            // Also covers a copy that was deleted after it was prepared.
            if (PreparedPath is null || !File.Exists(PreparedPath)) { status.Text = "Prepara prima la copia del PDF."; return; }
            // Passing "/select," and the path as separate arguments makes Explorer open the folder
            // with the copy highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = false, ArgumentList = { "/select,", PreparedPath } });
        });
        Label("2 · Firma in InfoCert Sign / GoSign", true);
        Label("Apri InfoCert, scegli Firma e seleziona la copia indicata sopra. Scegli il formato PAdES (.pdf), seleziona la firma remota e completa l’autorizzazione richiesta da InfoCert.", false);
        Action("Apri InfoCert Sign / GoSign", () =>
        {
            // If the picker is cancelled or returns an invalid file, ClientPath stays null and
            // nothing is launched.
            if (ClientPath is null) { ChooseClient(); if (ClientPath is null) return; }
            // ClientStartInfo checks the path again and throws if the executable has since
            // vanished; the Action wrapper then shows the message.
            Process.Start(ElectronicSigning.ClientStartInfo(ClientPath));
            status.Text = "In InfoCert scegli Firma e carica la copia preparata. MELBERA non invia automaticamente il documento.";
        });
        Action("Scegli programma InfoCert…", ChooseClient);
        form.Children.Add(clientLabel);
        RefreshClientLabel();
        var links = new WrapPanel();
        form.Children.Add(links);
        foreach (var (label, url) in new[] { ("Guida InfoCert", ElectronicSigning.HelpUrl), ("Download ufficiale", ElectronicSigning.DownloadUrl) })
        {
            var linkButton = new Button { Content = label };
            links.Children.Add(linkButton);
            // Shell execution hands the address to the default browser, and any launch failure is
            // shown in status rather than thrown.
            linkButton.Click += (_, _) => { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) { status.Text = ex.Message; } };
        }
        Label("3 · Riapri il PDF firmato", true);
        Label("Terminata la firma, apri il PDF prodotto da InfoCert. MELBERA lo visualizza in sola lettura quando rileva una firma digitale. Per verificarne validità e certificato usa Verifica in InfoCert.", false);
        Action("Apri PDF firmato…", () =>
        {
            // Starts in the prepared copy's folder when one exists, otherwise in the source's
            // folder.
            var dialog = new OpenFileDialog { Filter = "PDF firmato in formato PAdES|*.pdf", Title = "Apri il PDF firmato da InfoCert", InitialDirectory = PreparedPath is null ? Path.GetDirectoryName(source) : Path.GetDirectoryName(PreparedPath) };
            // In a window opened with ShowDialog, setting DialogResult closes it and returns true
            // to the caller.
            if (dialog.ShowDialog(this) == true) { SignedPath = dialog.FileName; DialogResult = true; }
        });
        Label("La firma avviene nel programma InfoCert. Questo flusso non integra le API di firma remota e non gestisce password, PIN o OTP.", false);
        form.Children.Add(status);
        // Blocks closing from the title bar too, since the Close button is already disabled while
        // writing.
        Closing += (_, e) => { if (writing) e.Cancel = true; };
    }

    private void ChooseClient()
    {
        var dialog = new OpenFileDialog { Filter = "Programma InfoCert Sign / GoSign|*.exe", Title = "Seleziona l’eseguibile InfoCert Sign / GoSign" };
        // A pick that is not a full, existing .exe path is ignored silently and keeps the previous
        // ClientPath.
        if (dialog.ShowDialog(this) == true && ElectronicSigning.IsExecutable(dialog.FileName)) { ClientPath = dialog.FileName; RefreshClientLabel(); }
    }
    private void RefreshClientLabel() => clientLabel.Text = ClientPath is null
        ? "Programma non rilevato. Se già installato, seleziona il suo file .exe; altrimenti usa il download ufficiale."
        : "Programma: " + ClientPath;

    private async Task PrepareCopyAsync()
    {
        // The disabled buttons are the main guard; this check stops a second write if the handler
        // runs anyway.
        if (writing) return;
        // Suggests the source name with "_da_firmare.pdf" added, e.g. report.pdf becomes
        // report_da_firmare.pdf in the same folder.
        var dialog = new SaveFileDialog { Filter = "Documento PDF|*.pdf", FileName = Path.GetFileNameWithoutExtension(source) + "_da_firmare.pdf", InitialDirectory = Path.GetDirectoryName(source), AddExtension = true, DefaultExt = ".pdf", OverwritePrompt = true };
        if (dialog.ShowDialog(this) != true) return;
        writing = true; foreach (var action in actions) action.IsEnabled = false;
        try
        {
            await ElectronicSigning.WriteCopyAsync(snapshot, source, dialog.FileName);
            PreparedPath = dialog.FileName; copyPath.Text = PreparedPath;
            status.Text = "Copia pronta. Apri InfoCert Sign / GoSign per firmarla.";
        }
        catch (Exception ex) { status.Text = ex.Message; }
        finally { writing = false; foreach (var action in actions) action.IsEnabled = true; }
    }

    /// <summary>
    /// Creates a button, registers it in actions and appends it to the form; exceptions from the
    /// callback are shown in status instead of escaping the click handler.
    /// </summary>
    private Button Action(string label, Action action)
    {
        var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left };
        actions.Add(button);
        ((StackPanel)((ScrollViewer)((DockPanel)Content).Children[^1]).Content).Children.Add(button);
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } };
        return button;
    }
    /// <summary>
    /// Headings use 19pt semibold text with an 8-pixel top margin; body text uses 13pt normal text
    /// with a 6-pixel top margin.
    /// </summary>
    private void Label(string text, bool heading = false) =>
        ((StackPanel)((ScrollViewer)((DockPanel)Content).Children[^1]).Content).Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = heading ? 19 : 13, FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, heading ? 8 : 6, 0, 8) });
}

/// <summary>Helper per InfoCert Sign: la copia PAdES ha estensione .pdf; percorsi assoluti.</summary>
public static class ElectronicSigning
{
    public const string HelpUrl = "https://knowledgecenter.infocert.digital/Home/Guida/manuale-infocert-sign-desktop";
    public const string DownloadUrl = "https://www.infocert.it/firma-digitale/driver-installazione";

    /// <summary>
    /// Tries the configured path first, then two client folders under each of three roots (local
    /// app data, Program Files, Program Files x86), returning the first file that exists out of
    /// these six candidates.
    /// </summary>
    public static string? FindClient(string? configured = null)
    {
        if (IsExecutable(configured)) return configured;
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            foreach (var (folder, executable) in new[] { ("Infocert-Sign-Desktop", "InfocertSignDesktop.exe"), ("GoSign-Desktop", "GoSignDesktop.exe") })
            {
                var candidate = Path.Combine(root, folder, executable);
                if (File.Exists(candidate)) return candidate;
            }
        return null;
    }
    /// <summary>
    /// Accepts only a non-blank, fully qualified path with an .exe extension in any letter case,
    /// pointing to a file that exists.
    /// </summary>
    public static bool IsExecutable(string? path) =>
        !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path);
    public static ProcessStartInfo ClientStartInfo(string path)
    {
        if (!IsExecutable(path)) throw new FileNotFoundException("Seleziona l’eseguibile di InfoCert Sign / GoSign installato sul computer.");
        // The path is fully qualified, so the directory is never null; running from the client's
        // own folder lets it find files placed beside it.
        return new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path)! };
    }
    public static async Task WriteCopyAsync(byte[] snapshot, string source, string destination)
    {
        // Normalising first lets a relative destination compare equal to the source.
        destination = Path.GetFullPath(destination);
        if (!Path.GetExtension(destination).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("La copia da firmare deve avere estensione .pdf.");
        // The comparison ignores case, so "Doc.PDF" and "doc.pdf" in the same folder count as the
        // current document.
        if (string.Equals(Path.GetFullPath(source), destination, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Scegli un nome diverso dal documento corrente: la preparazione della firma crea una copia.");
        // A GUID name in the destination folder avoids clashes and keeps the final move or replace
        // on the same volume.
        var temp = Path.Combine(Path.GetDirectoryName(destination)!, ".melbera-sign-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Replace is used when the target exists, with no backup kept; otherwise the temporary
        // file is moved. If either step throws, the finally block removes the leftover temporary
        // file.
        try { await File.WriteAllBytesAsync(temp, snapshot); if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
