/*
 * Handles scrolling in the page view by repeatedly settling the active page, showing previews for
 * the visible pages and then replacing them with full bitmaps, until no further scroll request is
 * waiting. Shared flags such as scrollPending, busy and navigationDisposed, plus the viewEpoch
 * counter, are checked after each await, so work is dropped when the view changes. The partial
 * class also declares Win32 monitor and window-position interop types.
 */
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfPoint=System.Windows.Point;
using WpfRect=System.Windows.Rect;
using WpfRectangle=System.Windows.Shapes.Rectangle;

namespace Melbera.Reader;

public partial class MainWindow
{
    /// <summary>
    /// Dispatcher.Yield at Background priority lets higher-priority dispatcher work, such as input
    /// and rendering, run before the first pass.
    /// </summary>
    async Task PrioritizeVisiblePreviewsAsync()
    {
        scrolling=true;
        await Dispatcher.Yield(DispatcherPriority.Background);
        try
        {
            while(scrollPending&&!scrollSuspended&&!busy&&!zoomingWithWheel&&!navigationDisposed)
            {
                // Cleared before any awaits, so a scroll that arrives during this pass sets it
                // again and causes another pass.
                scrollPending=false;
                var selectionPage=inlineDraft?.Page??Selected?.Page??(tableArea.HasValue?tablePage:selectionStart>=0?pageIndex:(int?)null);
                bool selectionVisible=selectionPage is int visiblePage&&scrollLayout.VisiblePages(ViewTop,ViewHeight).Contains(visiblePage);
                // The active page is left unchanged while dragging, rotating, drawing a table,
                // selecting, or while the selected page is still on screen.
                if(dragItem is null&&!rotationDrag.HasValue&&!tableStart.HasValue&&!selecting&&!selectionVisible)
                {
                    int target=scrollLayout.CurrentPage(ViewTop,ViewHeight);
                    if(target!=pageIndex)await ActivatePageAsync(target,false);
                }
                if(scrollSuspended||busy||navigationDisposed)break;
                RefreshPreviewScenes();
                var current=pageIndex;
                int epoch=viewEpoch;
                // Nearest pages come first: with current page 5 and visible pages 3 to 7 in order,
                // the result is 5, 4, 6, 3, 7.
                var visible=scrollLayout.VisiblePages(ViewTop,ViewHeight).OrderBy(p=>Math.Abs(p-current)).ToArray();
                foreach(var index in visible)
                {
                    if(scrollPending||scrollSuspended||busy||zoomingWithWheel||navigationDisposed||epoch!=viewEpoch)break;
                    // The epoch is passed so a render started for an older view can be recognised
                    // as stale.
                    var frame=CachedPageFrame(index)??await EnsurePagePreviewAsync(index,epoch);
                    ShowPageFrame(index,frame);
                }
                // Continue re-tests the loop condition, so a pending scroll starts a new pass and
                // any other stop condition ends the loop.
                if(scrollPending||scrollSuspended||busy||zoomingWithWheel||navigationDisposed||epoch!=viewEpoch)continue;
                // The page and epoch are checked again after the await, because either may have
                // changed while the bitmap was produced.
                if(await PageBitmapAsync(current,epoch) is {} bitmap&&current==pageIndex&&epoch==viewEpoch)PageImage.Source=bitmap;
                foreach(var index in previews.Keys.ToArray())
                {
                    if(scrollPending||scrollSuspended||busy||zoomingWithWheel||navigationDisposed)break;
                    if(await PageBitmapAsync(index,viewEpoch) is {} raster&&previews.TryGetValue(index,out var preview))preview.Image.Source=raster;
                }
                TrimPageCache();
                RequestPageDetails();
            }
        }
        catch(Exception ex)
        {
            if(!navigationDisposed)StatusLabel.Text="Impossibile visualizzare la pagina: "+ex.Message;
        }
        finally
        {
            // Runs on every exit, including errors, so the scrolling flag is always cleared before
            // prefetching is requested.
            scrolling=false;
            RequestPagePrefetch();
        }
    }

    /// <summary>
    /// Sequential layout matches the native MONITORINFO structure, and Win32 expects Size to hold
    /// the structure's byte size before GetMonitorInfo is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left,Top,Right,Bottom;
    }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window,uint flags);

    [DllImport("user32.dll",SetLastError=true)]
    [return:MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMonitorInfo(nint monitor,ref MonitorInfo info);

    [DllImport("user32.dll",SetLastError=true)]
    [return:MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(nint window,nint insertAfter,int x,int y,int width,int height,uint flags);
}
