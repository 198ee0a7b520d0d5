using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
namespace Melbera.Reader;
/// <summary>
/// Editor for one graphic signature, drawn on the pad or imported from an image. Result is built
/// by SignatureArtwork.Create and stays null when the dialog is cancelled.
/// </summary>
public sealed class SignatureDialog : Window
{
    private readonly StampDefinition original;
    private readonly TextBox name = new() { MaxLength = 250 }, width = new() { MaxLength = 250 }, color = new() { MaxLength = 250 };
    // The pad matches the 640 × 220 area that EncodeInk keeps.
    private readonly InkCanvas pad = new() { Width = 640, Height = 220, Background = Brushes.White };
    private readonly Image preview = new() { Stretch = Stretch.Uniform, MaxHeight = 110 };
    private readonly TextBlock message = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel form = new();
    private string? source;
    public StampDefinition? Result { get; private set; }
    public SignatureDialog(StampDefinition? signature = null)
    {
        // A new signature starts from the same name, width and colour an imported one gets.
        original = signature ?? new StampDefinition { Name = "Firma", WidthMm = 45, Color = "#17233B" };
        source = original.SignatureInk is null ? original.SignatureSourcePng : null;
        Title = signature is null ? "Crea firma" : "Modifica firma";
        Width = 740; Height = Math.Min(720, SystemParameters.WorkArea.Height - 40); MinWidth = 720; MinHeight = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;
        DockPanel root = new() { Margin = new(22), Background = Brushes.White }; Content = root;
        StackPanel actions = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 12, 0, 0) }; DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        Button cancel = new() { Content = "Annulla", IsCancel = true }; Button ok = new() { Content = "Conferma", IsDefault = true }; actions.Children.Add(cancel); actions.Children.Add(ok);
        StackPanel footer = new(); DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer); footer.Children.Add(message);
        footer.Children.Add(new Border { Child = preview, Padding = new(10), Background = new SolidColorBrush(Color.FromRgb(246, 248, 252)), BorderBrush = Brushes.LightGray, BorderThickness = new(1), Margin = new(0, 12, 0, 0), Height = 130 });
        root.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        form.Children.Add(new TextBlock { Text = "Disegna la firma con il mouse, la penna o il dito, oppure importa l’immagine di una firma scura su fondo bianco o trasparente.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 14) });
        Row("Nome nella libreria", name, original.Name); Row("Larghezza (mm)", width, original.WidthMm.ToString(CultureInfo.CurrentCulture)); Row("Colore (#RRGGBB)", color, original.Color);
        pad.DefaultDrawingAttributes = new DrawingAttributes { Color = Ink(original.Color) ?? Colors.Black, Width = 2.5, Height = 2.5, FitToCurve = false };
        if (original.SignatureInk is { } ink) pad.Strokes = SignatureArtwork.DecodeInk(ink, original.Color);
        AutomationProperties.SetName(pad, "Area per disegnare la firma");
        form.Children.Add(new Border { Child = pad, BorderBrush = Brushes.LightGray, BorderThickness = new(1), HorizontalAlignment = HorizontalAlignment.Left });
        WrapPanel tools = new() { Margin = new(0, 8, 0, 0) }; form.Children.Add(tools);
        Button clear = new() { Content = "Cancella" }, import = new() { Content = "Importa immagine…" }; tools.Children.Add(clear); tools.Children.Add(import);
        // Drawing replaces an imported image, and an import replaces the drawing.
        pad.StrokeCollected += (_, _) => { source = null; Refresh(); };
        clear.Click += (_, _) => { pad.Strokes.Clear(); source = null; Refresh(); };
        import.Click += (_, _) =>
        {
            OpenFileDialog dialog = new() { Filter = "Immagini|*.png;*.jpg;*.jpeg", Title = "Importa firma" };
            if (dialog.ShowDialog(this) != true) return;
            try { var imported = SignatureArtwork.ImportImage(dialog.FileName); pad.Strokes.Clear(); source = imported.SignatureSourcePng; if (string.IsNullOrWhiteSpace(name.Text)) name.Text = imported.Name; Refresh(); }
            catch (Exception exception) { message.Text = exception.Message; }
        };
        color.TextChanged += (_, _) =>
        {
            // Strokes already drawn take the new colour too.
            if (Ink(color.Text.Trim()) is not { } ink) return;
            pad.DefaultDrawingAttributes.Color = ink; foreach (var stroke in pad.Strokes) stroke.DrawingAttributes.Color = ink;
        };
        ok.Click += (_, _) => { try { Result = Read(); DialogResult = true; } catch (Exception exception) { message.Text = exception.Message; } };
        Loaded += (_, _) => { name.Focus(); Refresh(); };
    }
    private StampDefinition Read()
    {
        if (!double.TryParse(width.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out double widthMm)) throw new InvalidOperationException("Inserisci la larghezza in millimetri.");
        if (Ink(color.Text.Trim()) is null) throw new InvalidOperationException("Inserisci il colore nel formato #RRGGBB.");
        var value = original with { Name = name.Text.Trim(), WidthMm = widthMm, Color = color.Text.Trim() };
        if (pad.Strokes.Count > 0) value = value with { SignatureInk = SignatureArtwork.EncodeInk(pad.Strokes), SignatureSourcePng = null! };
        else if (source is not null) value = value with { SignatureInk = null!, SignatureSourcePng = source };
        else throw new InvalidOperationException("Disegna la firma o importa un’immagine.");
        return SignatureArtwork.Create(value);
    }
    /// <summary>
    /// Errors from half-typed input are ignored here, as in the stamp editor; the message clears
    /// after a successful render.
    /// </summary>
    private void Refresh() { if (!IsLoaded) return; try { preview.Source = Read().DecodeImage(); message.Text = ""; } catch { preview.Source = null; } }
    private static Color? Ink(string text) => Regex.IsMatch(text, "^#[0-9a-fA-F]{6}$") ? (Color)ColorConverter.ConvertFromString(text) : null;
    private void Row(string label, TextBox box, string value) { Grid row = new() { Margin = new(0, 0, 0, 9) }; row.ColumnDefinitions.Add(new() { Width = new(145) }); row.ColumnDefinitions.Add(new()); row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }); box.Text = value; AutomationProperties.SetName(box, label); Grid.SetColumn(box, 1); row.Children.Add(box); form.Children.Add(row); box.TextChanged += (_, _) => Refresh(); }
}
