/*
 * Turns a signature, either ink strokes drawn on a canvas or an imported picture, into a stamp
 * that carries a PNG tinted in the stamp's colour. Ink is stored as JSON strokes and rebuilt
 * through SignatureInk.Read. Create rasterises the ink, or recolours the picture so that darkness
 * becomes opacity, then encodes a PNG, marks the stamp as a signature and validates it.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Melbera.Reader;
public static class SignatureArtwork
{
    /// <summary>
    /// Points are clamped to a 640×220 area, so a point at X 700 is stored as 640. Pressure and
    /// each stroke's pen width and height are kept.
    /// </summary>
    public static string EncodeInk(StrokeCollection strokes) =>
        JsonSerializer.Serialize(strokes.Select(s=>new SignatureStroke(s.StylusPoints.Select(p=>new SignaturePoint(Math.Clamp(p.X,0,640),Math.Clamp(p.Y,0,220),p.PressureFactor)).ToArray(),s.DrawingAttributes.Width,s.DrawingAttributes.Height)).ToArray());
    public static StrokeCollection DecodeInk(string data,string color)
    {
        var strokes=SignatureInk.Read(data);
        var result=new StrokeCollection();
        var inkColor=(Color)ColorConverter.ConvertFromString(color);
        // Every stroke takes the given colour and keeps its pressure, and curve fitting is turned
        // off.
        foreach(var source in strokes)result.Add(new Stroke(new StylusPointCollection(source.Points.Select(p=>new StylusPoint(p.X,p.Y,p.Pressure))),new DrawingAttributes{Color=inkColor,Width=source.Width,Height=source.Height,FitToCurve=false,IgnorePressure=false}));
        return result;
    }
    public static void ValidateSource(StampDefinition value)
    {
        // The second test compares the two null checks, so it fails when both sources are missing
        // or both are set. Exactly one source must be present.
        if(!value.IsImage||value.SignatureInk==null==(value.SignatureSourcePng==null))
            throw new InvalidDataException("La firma deve contenere un disegno o un’immagine originale.");
        // Decoding here only makes malformed data throw early. The results are discarded.
        if(value.SignatureInk is {} ink)DecodeInk(ink,value.Color);
        if(value.SignatureSourcePng is {} source)StampDefinitionRendering.DecodeImage(new StampDefinition{ImagePng=source});
    }
    public static StampDefinition Create(StampDefinition value)
    {
        BitmapSource image;
        if(value.SignatureInk is {} ink)
        {
            var strokes=DecodeInk(ink,value.Color);
            var bounds=strokes.GetBounds();bounds.Inflate(4,4);
            // The scale targets 1600 px on the longer side, capped at 2×. Bounds 400 wide give
            // 1600/400=4, capped to 2, while bounds 3200 wide give 0.5.
            double scale=Math.Min(2,1600d/Math.Max(bounds.Width,bounds.Height));
            var visual=new DrawingVisual();
            // The translation is pushed last, so it applies first: strokes move to the origin,
            // then they scale.
            using(var context=visual.RenderOpen()){context.PushTransform(new ScaleTransform(scale,scale));context.PushTransform(new TranslateTransform(-bounds.X,-bounds.Y));strokes.Draw(context);}
            var rendered=new RenderTargetBitmap(Math.Max(1,(int)Math.Ceiling(bounds.Width*scale)),Math.Max(1,(int)Math.Ceiling(bounds.Height*scale)),96,96,PixelFormats.Pbgra32);
            rendered.Render(visual);rendered.Freeze();image=rendered;
        }
        else
        {
            var source=StampDefinitionRendering.DecodeImage(new StampDefinition{ImagePng=value.SignatureSourcePng});
            var bgra=new FormatConvertedBitmap(source,PixelFormats.Bgra32,null,0);
            var pixels=new byte[source.PixelWidth*source.PixelHeight*4];bgra.CopyPixels(pixels,source.PixelWidth*4,0);
            // If any pixel is already partly transparent, the existing alpha is kept as the shape.
            bool preserveAlpha=Enumerable.Range(0,pixels.Length/4).Any(i=>pixels[i*4+3]<255);
            var inkColor=(Color)ColorConverter.ConvertFromString(value.Color);bool visible=false;
            for(int i=0;i<pixels.Length;i+=4)
            {
                // Darkness is 255 minus luminance, reading the bytes as B, G, R. White gives 0;
                // mid grey 128 gives 127, and opaque grey then gets alpha 127.
                double darkness=255-(pixels[i]*.114+pixels[i+1]*.587+pixels[i+2]*.299);
                if(!preserveAlpha)pixels[i+3]=(byte)Math.Round(pixels[i+3]*darkness/255);
                visible|=pixels[i+3]>16;
                // Every pixel takes the ink colour, so only alpha carries the signature.
                pixels[i]=inkColor.B;pixels[i+1]=inkColor.G;pixels[i+2]=inkColor.R;
            }
            if(!visible)throw new InvalidDataException("L’immagine non contiene una firma visibile. Importa una firma scura su fondo bianco o trasparente.");
            image=BitmapSource.Create(source.PixelWidth,source.PixelHeight,96,96,PixelFormats.Bgra32,null,pixels,source.PixelWidth*4);
            image.Freeze();
        }
        var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(image));
        using var memory=new MemoryStream();encoder.Save(memory);
        var signature=value with{IsSignature=true,ImagePng=Convert.ToBase64String(memory.ToArray())};
        StampDefinitionRendering.Validate(signature);
        return signature;
    }
    public static StampDefinition ImportImage(string path)
    {
        var imported=StampDefinitionRendering.ImportImage(path);
        return Create(imported with{SignatureSourcePng=imported.ImagePng,Color="#17233B",WidthMm=45});
    }
}
