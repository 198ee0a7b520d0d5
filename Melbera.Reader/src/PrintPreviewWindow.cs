/*
 * Shows a print preview of a rasterised PDF and prints it through a WPF PrintDialog. The
 * constructor starts with an A4 sheet and the whole document as the page range. On load,
 * ReadPrinterSettings replaces the sheet size, printable area and range with the chosen printer's
 * values, and the current page is rendered. Navigation goes through ShowPageAsync, which runs at
 * most one RenderPageAsync loop at a time; that loop composes the bitmap onto the sheet, and
 * UpdatePaperSize scales it. UpdateControls reads the rendering, printing and closing flags to
 * enable buttons, and Window_Closing waits for any pending render before the window closes.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Melbera.Reader;

public partial class PrintPreviewWindow : Window
{
    private readonly PdfRasterDocument raster;
    private readonly string documentName;
    private readonly PrintDialog printDialog;
    /// <summary>
    /// Default sheet size in device-independent pixels (1/96 inch), the A4 size the printer label
    /// calls indicative; ReadPrinterSettings replaces it with the printer's oriented media size.
    /// </summary>
    private Size media = new(793.7007874015749, 1122.5196850393702);
    /// <summary>
    /// Printable area on the sheet, in the same units; it starts as the whole sheet, so there is no
    /// margin until a printer is read.
    /// </summary>
    private Rect printable = new(0, 0, 793.7007874015749, 1122.5196850393702);
    /// <summary>
    /// First and last zero-based PDF pages to preview and print; navigation is clamped to this
    /// range.
    /// </summary>
    private int first;
    private int last;
    private int currentPage;
    /// <summary>
    /// Zero-based index of the page held in bitmap, or -1 when there is none; Print stays disabled
    /// until it equals currentPage.
    /// </summary>
    private int renderedPage = -1;
    private BitmapSource? bitmap;
    /// <summary>
    /// Display scale of the sheet, kept between 0.1 and 3; while fitPage is true it is recomputed
    /// on each layout change.
    /// </summary>
    private double zoom = .6;
    private bool fitPage = true;
    /// <summary>
    /// Set while a RenderPageAsync loop runs, so ShowPageAsync never starts a second one.
    /// </summary>
    private bool rendering;
    private bool printing;
    private bool closed;
    /// <summary>
    /// Marks a cancelled close that is waiting for the render to end; allowClose then lets the
    /// second Close through, and closed blocks any later rendering.
    /// </summary>
    private bool closingRequested;
    private bool allowClose;
    private bool hasPrinter;
    /// <summary>
    /// The current or last render loop, awaited by callers and by Window_Closing.
    /// </summary>
    private Task renderTask = Task.CompletedTask;
    public bool Printed { get; private set; }

    public PrintPreviewWindow(PdfRasterDocument raster, string documentName, int page = 0)
    {
        this.raster = raster;
        this.documentName = documentName;
        last = raster.PageCount - 1;
        // No printer has been read yet, so first is 0 and last is the final page, and an
        // out-of-range start page is clamped into the document.
        currentPage = Math.Clamp(page, first, last);
        printDialog = new PrintDialog
        {
            UserPageRangeEnabled = true,
            CurrentPageEnabled = true,
            MinPage = 1,
            MaxPage = (uint)raster.PageCount
        };
        InitializeComponent();
        FileLabel.Text = documentName;
        PrinterLabel.Text = "Formato A4 indicativo · Scegli una stampante per verificare formato e margini effettivi.";
        // This runs before load, when PreviewScroll has no size, so fitting is skipped and the
        // starting zoom of 0.6 is used.
        UpdatePaperSize();
        UpdateControls();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // A missing or invalid printer keeps the A4 defaults and leaves Print disabled, but the
        // preview still renders.
        try { ReadPrinterSettings(); }
        catch { hasPrinter = false; }
        await ShowPageAsync(currentPage);
    }

    private void ReadPrinterSettings()
    {
        var queue = printDialog.PrintQueue ?? throw new InvalidOperationException("Nessuna stampante disponibile.");
        // Capabilities are asked for the current ticket, so the oriented size follows the chosen
        // orientation; missing values fall back to the dialog's printable area.
        var capabilities = queue.GetPrintCapabilities(printDialog.PrintTicket);
        var pageSize = new Size(
            capabilities.OrientedPageMediaWidth ?? printDialog.PrintableAreaWidth,
            capabilities.OrientedPageMediaHeight ?? printDialog.PrintableAreaHeight);
        var area = capabilities.PageImageableArea;
        var printableArea = area is null ? new Rect(0, 0, printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight)
            : new Rect(area.OriginWidth, area.OriginHeight, area.ExtentWidth, area.ExtentHeight);
        // Non-finite or non-positive sizes are rejected before any field changes, so the window's
        // state stays as it was when this throws.
        if (!double.IsFinite(pageSize.Width)
            || !double.IsFinite(pageSize.Height)
            || pageSize.Width <= 0
            || pageSize.Height <= 0
            || !double.IsFinite(printableArea.X)
            || !double.IsFinite(printableArea.Y)
            || !double.IsFinite(printableArea.Width)
            || !double.IsFinite(printableArea.Height)
            || printableArea.Width <= 0
            || printableArea.Height <= 0)
            throw new InvalidOperationException("La stampante non fornisce un formato carta valido.");
        // User page numbers are one-based and are converted here; the current-page option keeps
        // currentPage, which is already zero-based.
        first = printDialog.PageRangeSelection switch
        {
            PageRangeSelection.UserPages => printDialog.PageRange.PageFrom - 1,
            PageRangeSelection.CurrentPage => currentPage,
            _ => 0
        };
        last = printDialog.PageRangeSelection switch
        {
            PageRangeSelection.UserPages => printDialog.PageRange.PageTo - 1,
            PageRangeSelection.CurrentPage => currentPage,
            _ => raster.PageCount - 1
        };
        // Keeps the range inside the document and last no lower than first; for example, pages 3
        // to 99 on a 10-page PDF give first 2 and last 9.
        first = Math.Clamp(first, 0, raster.PageCount - 1);
        last = Math.Clamp(last, first, raster.PageCount - 1);
        media = pageSize;
        printable = printableArea;
        hasPrinter = true;
        // Multiplying by 25.4 and dividing by 96 turns DIPs into millimetres, so 793.7 wide shows
        // as 210 mm.
        PrinterLabel.Text = $"{queue.FullName} · {media.Width * 25.4 / 96:0.#} × {media.Height * 25.4 / 96:0.#} mm · Pagine PDF {first + 1}–{last + 1}";
        // The new sheet size makes the old zoom stale, so fit mode is turned back on.
        fitPage = true;
    }

    public Task ShowPageAsync(int page)
    {
        // Navigation is ignored while printing or closing.
        if (closed || closingRequested || printing) return Task.CompletedTask;
        // Clamped to the selected range, not the whole document, so pages outside it can't be
        // shown.
        currentPage = Math.Clamp(page, first, last);
        // If a loop is already running, only the target changes: that loop sees the new
        // currentPage and renders again, and the caller gets its task.
        if (rendering)
        {
            UpdateControls();
            return renderTask;
        }

        rendering = true;
        renderTask = RenderPageAsync();
        return renderTask;
    }

    private async Task RenderPageAsync()
    {
        UpdateControls();
        try
        {
            // Repeats until the bitmap matches the latest requested page, because clicks during
            // the await can move currentPage.
            while (!closingRequested && renderedPage != currentPage)
            {
                var target = currentPage;
                StatusLabel.Text = $"Preparazione pagina {target + 1}…";
                var rendered = await raster.RenderAsync(target, 2);
                if (closingRequested) return;
                // A result for a page that is no longer wanted is dropped, and the loop renders
                // the new target.
                if (target == currentPage)
                {
                    bitmap = rendered;
                    renderedPage = target;
                }
            }

            ComposePreview();
            // The sheet number counts from the start of the range: with first 2 and currentPage 4
            // it reads sheet 3.
            StatusLabel.Text = $"Foglio {currentPage - first + 1} di {last - first + 1} · Testi e timbri inclusi · Le guide blu non vengono stampate";
        }
        catch (Exception ex)
        {
            // A failure clears the preview and resets renderedPage, which keeps Print disabled and
            // lets a later ShowPageAsync retry the same page.
            bitmap = null;
            renderedPage = -1;
            PageImage.Source = null;
            StatusLabel.Text = "Anteprima non disponibile: " + ex.Message;
        }
        finally
        {
            rendering = false;
            UpdateControls();
        }
    }

    private void ComposePreview()
    {
        if (bitmap is null) return;
        var page = raster.PageSize(renderedPage);
        // Places the bitmap, at the PDF page's own size, onto a sheet of size media within
        // printable; the result's Visual is a DrawingVisual whose drawing becomes the image
        // source.
        var sheet = PdfPrintPaginator.ComposePage(bitmap, new Size(page.Width, page.Height), media, printable);
        PageImage.Source = new DrawingImage(((DrawingVisual)sheet.Visual).Drawing);
        UpdatePaperSize();
    }

    private void UpdatePaperSize()
    {
        // Named elements can still be null if a size or checkbox event fires while
        // InitializeComponent runs.
        if (Paper is null) return;
        // Fit leaves 65 DIPs of room in each direction and takes the tighter ratio: a 900 × 700
        // viewport and an A4 sheet give min(835/793.7, 635/1122.5) ≈ 0.57.
        if (fitPage && PreviewScroll.ActualWidth > 0 && PreviewScroll.ActualHeight > 0)
            zoom = Math.Clamp(Math.Min((PreviewScroll.ActualWidth - 65) / media.Width, (PreviewScroll.ActualHeight - 65) / media.Height), .1, 3);
        Paper.Width = PageImage.Width = media.Width * zoom;
        Paper.Height = PageImage.Height = media.Height * zoom;
        PrintableGuide.Width = printable.Width * zoom;
        PrintableGuide.Height = printable.Height * zoom;
        // The guide sits on a Canvas at the printable origin and is scaled like the sheet.
        Canvas.SetLeft(PrintableGuide, printable.X * zoom);
        Canvas.SetTop(PrintableGuide, printable.Y * zoom);
        PrintableGuide.Visibility = MarginGuide.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ZoomLabel.Text = $"{zoom:P0}";
    }

    private void UpdateControls()
    {
        PageInput.Text = (currentPage + 1).ToString();
        PageLabel.Text = $"/ {raster.PageCount}";
        PreviousButton.IsEnabled = currentPage > first && !printing && !closingRequested;
        NextButton.IsEnabled = currentPage < last && !printing && !closingRequested;
        SettingsButton.IsEnabled = !rendering && !printing && !closingRequested;
        // Print needs a printer that has been read and the shown page fully rendered.
        PrintButton.IsEnabled = hasPrinter && !rendering && !printing && !closingRequested && renderedPage == currentPage;
        PageInput.IsEnabled = !printing && !closingRequested;
    }

    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (rendering || printing || closingRequested) return;
        try
        {
            // Queue, ticket and range are saved so that a cancelled dialog can be put back as it
            // was.
            var queue = hasPrinter ? printDialog.PrintQueue : null;
            var ticket = hasPrinter ? printDialog.PrintTicket?.Clone() : null;
            var selection = printDialog.PageRangeSelection;
            var range = printDialog.PageRange;
            if (printDialog.ShowDialog() != true)
            {
                if (hasPrinter)
                {
                    printDialog.PrintQueue = queue;
                    printDialog.PrintTicket = ticket;
                }
                printDialog.PageRangeSelection = selection;
                printDialog.PageRange = range;
                return;
            }
            // On OK the new printer and range are read, and the current page is shown again,
            // clamped into the new range.
            ReadPrinterSettings();
            await ShowPageAsync(currentPage);
        }
        catch (Exception ex)
        {
            // Any failure, including an invalid printer from ReadPrinterSettings, disables
            // printing until a later settings change succeeds.
            hasPrinter = false;
            UpdateControls();
            StatusLabel.Text = "Impostazioni non disponibili";
            MessageBox.Show(this, ex.Message, "Impostazioni di stampa", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // Checked because Ctrl+P calls this handler directly, bypassing the button.
        if (!PrintButton.IsEnabled) return;
        printing = true; UpdateControls(); Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The printing flag set above keeps navigation, settings and closing disabled until
            // this call returns.
            printDialog.PrintDocument(new PdfPrintPaginator(raster, first, last, media, printable), documentName);
            Printed = true;
            StatusLabel.Text = "Documento inviato alla stampante";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Stampa non completata", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { printing = false; Mouse.OverrideCursor = null; UpdateControls(); }
    }

    private async void Previous_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(currentPage - 1);
    private async void Next_Click(object sender, RoutedEventArgs e) => await ShowPageAsync(currentPage + 1);
    private async void PageInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Typed numbers are one-based; text that isn't a number is ignored, and UpdateControls
        // puts the current page back into the box.
        if (int.TryParse(PageInput.Text, out var page)) await ShowPageAsync(page - 1);
        UpdateControls();
        PreviewScroll.Focus();
    }
    /// <summary>
    /// Any manual zoom turns fit mode off.
    /// </summary>
    private void SetZoom(double value) { fitPage = false; zoom = Math.Clamp(value, .1, 3); UpdatePaperSize(); }
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(zoom / 1.2);
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(zoom * 1.2);
    private void Fit_Click(object sender, RoutedEventArgs e) { fitPage = true; UpdatePaperSize(); }
    private void Preview_SizeChanged(object sender, SizeChangedEventArgs e) => UpdatePaperSize();
    /// <summary>
    /// Checked and Unchecked can fire while the XAML is still loading, before the other elements
    /// exist.
    /// </summary>
    private void MarginGuide_Changed(object sender, RoutedEventArgs e) { if (IsInitialized) UpdatePaperSize(); }
    private void Preview_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        e.Handled = true;
        // One wheel notch (Delta 120) scales the zoom by 1.1; two notches down (−240) divide it by
        // 1.21.
        SetZoom(zoom * Math.Pow(1.1, e.Delta / 120.0));
    }
    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
        if (e.Key == Key.P && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { e.Handled = true; Print_Click(this, e); return; }
        // PageUp and PageDown are left to a focused TextBox.
        if (Keyboard.FocusedElement is not TextBox && e.Key is Key.PageUp or Key.PageDown)
        {
            e.Handled = true;
            await ShowPageAsync(currentPage + (e.Key == Key.PageDown ? 1 : -1));
        }
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// The first Close is cancelled so the window can wait for the render loop, which stops at its
    /// next check of closingRequested.
    /// </summary>
    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose) { closed = true; return; }
        e.Cancel = true;
        // A close during printing is cancelled and ignored.
        if (printing || closingRequested) return;
        closingRequested = true;
        UpdateControls();
        await renderTask;
        allowClose = true;
        // Posted to the dispatcher so the close runs as a new call after this handler finishes;
        // allowClose lets it through and sets closed.
        Dispatcher.BeginInvoke(new Action(Close));
    }
}
