/*
 * Pairs a stamp or signature library store, wired to the stamp validator and to the image importer
 * that matches the library kind, with a management window for browsing, editing, importing,
 * exporting and deleting its entries. The window keeps a list bound to a snapshot of the library
 * items. After each change it calls Refresh to rebuild that snapshot and reselect an entry by Id,
 * and a selection handler redraws the preview. Every button action runs inside a handler that
 * turns exceptions into a warning box. The same file also holds a borderless startup splash window
 * and a clipboard helper that puts a table on the clipboard as both tab-separated text and HTML.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace Melbera.Reader;
public sealed class StampLibrary : StampLibraryStore
{
    /// <summary>
    /// The signatures flag picks the image importer and is also passed on to the base store.
    /// Validation is always the stamp validator.
    /// </summary>
    public StampLibrary(string? storagePath,bool signatures):base(StampDefinitionRendering.Validate,signatures?SignatureArtwork.ImportImage:StampDefinitionRendering.ImportImage,storagePath,signatures){}
    /// <summary>
    /// Static helpers for reading and writing library files outside any instance, using the same
    /// validator.
    /// </summary>
    public static StampDefinition[] Read(string source, bool signatures=false)=>ReadFile(source,signatures,StampDefinitionRendering.Validate);
    public static void Export(string destination,IEnumerable<StampDefinition> stamps,bool signatures=false)=>WriteFile(destination,stamps,signatures,StampDefinitionRendering.Validate);
}
/// <summary>
/// Shares one layout between stamp and signature libraries and switches titles, file filters, the
/// edit dialog and the duplicate button on IsSignatureLibrary.
/// </summary>
public sealed class StampManagerDialog : Window
{
    private readonly StampLibrary library;private readonly ListBox list=new(){MinHeight=150,Margin=new(0,0,16,0)};private readonly Image preview=new(){Stretch=System.Windows.Media.Stretch.Uniform,MaxHeight=180,Margin=new(18)};
    private readonly WrapPanel actions=new();
    public StampDefinition? Selected=>list.SelectedItem as StampDefinition;
    public StampManagerDialog(StampLibrary library,StampDefinition? selected=null)
    {
        this.library=library;Title=library.IsSignatureLibrary?"Gestione firme":"Gestione timbri";Width=840;Height=530;MinWidth=680;MinHeight=440;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Brushes.White;
        DockPanel root=new(){Margin=new(22),Background=Brushes.White};Content=root;
        TextBlock title=new(){Text=library.IsSignatureLibrary?"Le tue firme grafiche · Modelli personali e colori":"I tuoi timbri · Riutilizzabili in tutti i documenti",FontSize=18,FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,16)};DockPanel.SetDock(title,Dock.Top);root.Children.Add(title);
        StackPanel actionPanel=new(){Margin=new(0,16,0,0)};DockPanel.SetDock(actionPanel,Dock.Bottom);root.Children.Add(actionPanel);
        // Buttons appear in the order they are registered here. The duplicate action exists only
        // for signatures: it gives the copy a new Id and a " (copy)" suffix, and the copy is
        // stored only if its editor is confirmed. Deleting refreshes with no Id, which moves the
        // selection to the first remaining entry.
        actionPanel.Children.Add(actions);Action("Crea",()=>Edit(null));Action("Modifica",()=>{if(Selected is {} s)Edit(s);});if(library.IsSignatureLibrary)Action("Duplica / altro colore",()=>{if(Selected is {} s)Edit(s with{Id=Guid.NewGuid(),Name=s.Name+" (copia)"});});Action("Importa…",Import);Action("Esporta…",Export);Action("Esporta libreria…",()=>{SaveFileDialog dialog=new(){Filter=library.IsSignatureLibrary?"Libreria firme MELBERA|*.nexorasign":"Libreria timbri MELBERA|*.nexorastamp",FileName=library.IsSignatureLibrary?"Le mie firme.nexorasign":"I miei timbri.nexorastamp"};if(dialog.ShowDialog(this)==true)StampLibrary.Export(dialog.FileName,library.Items,library.IsSignatureLibrary);});Action("Elimina",()=>{if(Selected is {} s){library.Delete(s.Id);Refresh();}});Action("Chiudi",Close);
        actionPanel.Children.Add(new TextBlock{Text=library.IsSignatureLibrary?"Le modifiche ai modelli non cambiano le firme già inserite nei PDF. Firme grafiche, senza certificazione digitale.":"Le modifiche alla libreria non cambiano i timbri già inseriti nei PDF.",Foreground=Brushes.SlateGray,TextWrapping=TextWrapping.Wrap,Margin=new(3,12,0,0)});
        Grid grid=new();grid.ColumnDefinitions.Add(new(){Width=new(250)});grid.ColumnDefinitions.Add(new());root.Children.Add(grid);
        grid.Children.Add(list);Border previewBorder=new(){Child=preview,Background=new SolidColorBrush(System.Windows.Media.Color.FromRgb(246,248,252)),BorderBrush=Brushes.LightGray,BorderThickness=new(1)};Grid.SetColumn(previewBorder,1);grid.Children.Add(previewBorder);
        // The preview uses the same millimetre-to-point conversion as the editor and clears when
        // nothing is selected. The initial Refresh selects the entry that was passed in, if it is
        // present.
        list.SelectionChanged+=(_,_)=>preview.Source=Selected is {} stamp?StampArtwork.Image(stamp,stamp.WidthMm*72/25.4,stamp.Font,stamp.Color):null;Refresh(selected?.Id);
    }
    /// <summary>
    /// The list gets a fresh array each time, so it reflects inserts and deletes. The entry with
    /// the requested Id is selected, else the first entry, else nothing when the library is empty.
    /// </summary>
    private void Refresh(Guid? id=null){list.ItemsSource=library.Items.ToArray();list.SelectedItem=library.Items.FirstOrDefault(s=>s.Id==id)??library.Items.FirstOrDefault();}
    /// <summary>
    /// Exceptions from an action show as a warning owned by this window, so a failed import, export
    /// or delete leaves the manager open.
    /// </summary>
    private void Action(string label,Action action){Button button=new(){Content=label};actions.Children.Add(button);button.Click+=(_,_)=>{try{action();}catch(Exception exception){MessageBox.Show(this,exception.Message,Title,MessageBoxButton.OK,MessageBoxImage.Warning);}};}
    /// <summary>
    /// The library changes only when the matching dialog returns true with a non-null Result. The
    /// saved entry is then reselected by its Id.
    /// </summary>
    private void Edit(StampDefinition? stamp)
    {
        if(library.IsSignatureLibrary){
            SignatureDialog signatureDialog=new(stamp){Owner=this};
            if(signatureDialog.ShowDialog()==true&&signatureDialog.Result is {} signature){library.Upsert(signature);Refresh(signature.Id);}
            return;
        }
        StampDialog stampDialog=new(stamp){Owner=this};
        if(stampDialog.ShowDialog()==true&&stampDialog.Result is {} editedStamp){library.Upsert(editedStamp);Refresh(editedStamp.Id);}
    }
    private void Import()
    {   OpenFileDialog dialog=new(){Filter=library.IsSignatureLibrary?"Firme MELBERA e immagini|*.nexorasign;*.json;*.png;*.jpg;*.jpeg|Firme MELBERA|*.nexorasign;*.json|Immagini|*.png;*.jpg;*.jpeg":"Timbri MELBERA e immagini|*.nexorastamp;*.json;*.png;*.jpg;*.jpeg|Timbri MELBERA|*.nexorastamp;*.json|Immagini|*.png;*.jpg;*.jpeg",Title=library.IsSignatureLibrary?"Importa firme":"Importa timbri"};
        // Selects the first entry returned by the import. If the import returned nothing, Refresh
        // falls back to the first library entry.
        if(dialog.ShowDialog(this)==true){Refresh(library.Import(dialog.FileName).FirstOrDefault()?.Id);}
    }
    /// <summary>
    /// Does nothing without a selection. A chosen ".png" extension, matched case-insensitively,
    /// writes a rendered image. Any other name writes a one-entry library file, with the default
    /// extension added when it is missing.
    /// </summary>
    private void Export(){if(Selected is not {} stamp)return;SaveFileDialog dialog=new(){Filter=library.IsSignatureLibrary?"Firma MELBERA modificabile|*.nexorasign|Immagine PNG|*.png":"Timbro MELBERA modificabile|*.nexorastamp|Immagine PNG|*.png",FileName=library.IsSignatureLibrary?"Firma":"Timbro",AddExtension=true,DefaultExt=library.IsSignatureLibrary?".nexorasign":".nexorastamp"};if(dialog.ShowDialog(this)==true){if(Path.GetExtension(dialog.FileName).Equals(".png",StringComparison.OrdinalIgnoreCase))StampArtwork.ExportPng(stamp,dialog.FileName);else StampLibrary.Export(dialog.FileName,[stamp],library.IsSignatureLibrary);} }
}
/// <summary>
/// A fixed-size, borderless splash window centred on the screen and kept out of the taskbar.
/// </summary>
public sealed class StartupSplash:Window
{
    public StartupSplash()
    {
        Title=AppInfo.Title;Width=460;Height=280;ResizeMode=System.Windows.ResizeMode.NoResize;WindowStyle=WindowStyle.None;WindowStartupLocation=WindowStartupLocation.CenterScreen;ShowInTaskbar=false;Background=new SolidColorBrush(System.Windows.Media.Color.FromRgb(16,32,60));
        StackPanel content=new(){VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=System.Windows.HorizontalAlignment.Center};
        // Loads the logo from a resource packed in the application assembly through a pack URI.
        content.Children.Add(new System.Windows.Controls.Image{Source=new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Melbera.Reader;component/Assets/Logo256.png")),Width=88,Height=88,Margin=new(0,0,0,18)});
        content.Children.Add(new TextBlock{Text=AppInfo.Title,FontSize=27,FontWeight=FontWeights.Bold,Foreground=Brushes.White,HorizontalAlignment=System.Windows.HorizontalAlignment.Center});
        content.Children.Add(new TextBlock{Text=AppInfo.ReleaseLabel,FontSize=14,Foreground=Brushes.LightSteelBlue,HorizontalAlignment=System.Windows.HorizontalAlignment.Center,Margin=new(0,10,0,0)});
        // The wrapping border reuses the window's dark background brush.
        Content=new Border{Background=Background,Child=content};
    }
}
public static class TableClipboard
{
    /// <summary>
    /// Stores the table in two formats on one data object, Unicode tab-separated text and HTML, so
    /// each paste target can take the form it supports.
    /// </summary>
    public static DataObject ToClipboardData(this TableText table) { DataObject data=new(); data.SetData(DataFormats.UnicodeText,table.ToTsv()); data.SetData(DataFormats.Html,table.ToClipboardHtml()); return data; }
}
