/*
 * Builds a modal editor window for one stamp definition and returns the edited copy through Result
 * only when the user confirms. Each text row is registered in a keyed map of text boxes, and Read
 * rebuilds the definition from that map with a record copy, so properties the form does not show
 * carry over from the starting definition. Every edit and every font change calls RefreshPreview,
 * which re-reads the whole form and redraws the preview. Image-based stamps get only the name and
 * width rows. Validation runs only on confirm, and its error text appears in the red message line
 * instead of closing the window.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
namespace Melbera.Reader;
public sealed class StampDialog : Window
{
    /// <summary>
    /// Starting definition. When no stamp is passed it is a new default instance, which also
    /// chooses the "create" title.
    /// </summary>
    private readonly StampDefinition original;
    /// <summary>
    /// Keys are the property names that Read looks up. Row overwrites any earlier box registered
    /// under the same key.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly StackPanel form = new();
    private readonly ComboBox font = new(); private readonly Image preview = new() { Stretch=System.Windows.Media.Stretch.Uniform, MaxHeight=130 }; private readonly TextBlock message = new() { Foreground=Brushes.Firebrick, TextWrapping=TextWrapping.Wrap };
    public StampDefinition? Result { get; private set; }
    public StampDialog(StampDefinition? stamp = null)
    {
        original = stamp ?? new();
        Title = stamp is null ? "Crea timbro" : "Modifica timbro";
        Width = 640; Height = Math.Min(810, SystemParameters.WorkArea.Height - 40); MinWidth=520; MinHeight=550; WindowStartupLocation=WindowStartupLocation.CenterOwner; Background = Brushes.White;
        DockPanel root = new(){Margin=new(22), Background=Brushes.White}; Content=root;
        StackPanel actions=new(){Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new(0,12,0,0)}; DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        Button cancel=new(){Content="Annulla",IsCancel=true}; Button ok=new(){Content="Conferma",IsDefault=true}; actions.Children.Add(cancel); actions.Children.Add(ok);
        StackPanel footer=new(); DockPanel.SetDock(footer,Dock.Bottom); root.Children.Add(footer); footer.Children.Add(message);
        footer.Children.Add(new Border{Child=preview,Padding=new(14),Background=new SolidColorBrush(System.Windows.Media.Color.FromRgb(246,248,252)),BorderBrush=Brushes.LightGray,BorderThickness=new(1),Margin=new(0,12,0,0),Height=155});
        root.Children.Add(new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        form.Children.Add(new TextBlock{Text=original.IsImage?"Timbro importato da immagine: puoi cambiarne nome e dimensione.":"Dati aziendali centrati, con ragione sociale in evidenza. I contatti opzionali compaiono solo se compilati.",TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,14)});
        Row("Name","Nome nella libreria",original.Name);
        if(!original.IsImage){Row("Company","1 · Ragione sociale",original.Company);Row("Address","2 · Indirizzo",original.Address);Row("PostalCode","3 · CAP",original.PostalCode);Row("City","3 · Località",original.City);Row("Province","3 · Provincia",original.Province);Row("TaxCode","4 · Codice fiscale",original.TaxCode);Row("VatNumber","4 · Partita IVA",original.VatNumber);form.Children.Add(new TextBlock{Text="Contatti e fatturazione · opzionali",FontWeight=FontWeights.SemiBold,Margin=new(0,8,0,12)});Row("Email","Email (opzionale)",original.Email);Row("Pec","PEC (opzionale)",original.Pec);Row("SdiCode","Codice SDI (opz.)",original.SdiCode);Row("Phone","Telefono (opzionale)",original.Phone);}        
        Row("Width","Larghezza (mm)",original.WidthMm.ToString(CultureInfo.CurrentCulture));
        if(!original.IsImage){
            Row("Color","Colore (#RRGGBB)",original.Color);form.Children.Add(new TextBlock{Text="Font",Margin=new(0,2,0,5)});
            font.ItemsSource=Fonts.SystemFontFamilies.Select(f=>f.Source).OrderBy(f=>f).ToArray(); font.SelectedItem=original.Font;font.Padding=new(6);form.Children.Add(font);font.SelectionChanged += (_,_)=>RefreshPreview();
        } 
        // Read and Validate both report problems by throwing. Any exception message is shown and
        // the window stays open, so Result is set only for a definition that passed validation.
        ok.Click+=(_,_)=>{try{StampDefinition result=Read();StampDefinitionRendering.Validate(result);Result=result;DialogResult=true;}catch(Exception exception){message.Text=exception.Message;}};
        // Focus and the first preview wait for Loaded, because RefreshPreview does nothing until
        // the window is loaded.
        Loaded+=(_,_)=>{fields["Name"].Focus();RefreshPreview();};
    }
    private StampDefinition Read()
    {   string Get(string key)=>fields.TryGetValue(key,out TextBox? box)?box.Text.Trim():"";
        // The width is parsed with the current culture, matching how it was written into the box.
        // In an Italian culture, "45,5" becomes 45.5.
        if(!double.TryParse(Get("Width"),NumberStyles.Number,CultureInfo.CurrentCulture,out double width))throw new InvalidOperationException("Inserisci la larghezza in millimetri.");
        // For image stamps only the name and width change, and an empty name is kept as is.
        if(original.IsImage)return original with{Name=Get("Name"),WidthMm=width};
        // A blank name falls back to the company name. When the saved font is not among the system
        // fonts, the combo box has no selection and the font becomes "Arial".
        return original with{Name=string.IsNullOrWhiteSpace(Get("Name"))?Get("Company"):Get("Name"),Company=Get("Company"),Address=Get("Address"),PostalCode=Get("PostalCode"),City=Get("City"),Province=Get("Province"),TaxCode=Get("TaxCode"),VatNumber=Get("VatNumber"),Email=Get("Email"),Pec=Get("Pec"),SdiCode=Get("SdiCode"),Phone=Get("Phone"),WidthMm=width,Color=Get("Color"),Font=font.SelectedItem as string??"Arial"};
    }
    /// <summary>
    /// Widths outside 15–200 mm, and any input that makes Read or rendering throw, leave the
    /// previous preview and message untouched. Otherwise the width in mm is converted to points
    /// with 72/25.4, so 50 mm gives about 141.7, and the message line is cleared.
    /// </summary>
    private void RefreshPreview(){if(!IsLoaded)return;try{StampDefinition stamp=Read();if(stamp.WidthMm<15||stamp.WidthMm>200)return;preview.Source=StampArtwork.Image(stamp,stamp.WidthMm*72/25.4,stamp.Font,stamp.Color);message.Text="";}catch{}}
    /// <summary>
    /// Lays out a fixed 145-wide label column beside a box limited to 250 characters. The label
    /// doubles as the box's accessible name, and each keystroke triggers a preview refresh.
    /// </summary>
    private void Row(string key,string label,string value){Grid row=new(){Margin=new(0,0,0,9)};row.ColumnDefinitions.Add(new(){Width=new(145)});row.ColumnDefinitions.Add(new());row.Children.Add(new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center});TextBox box=new(){Text=value,MaxLength=250};AutomationProperties.SetName(box,label);Grid.SetColumn(box,1);row.Children.Add(box);fields[key]=box;form.Children.Add(row);box.TextChanged+=(_,_)=>RefreshPreview();}
}
