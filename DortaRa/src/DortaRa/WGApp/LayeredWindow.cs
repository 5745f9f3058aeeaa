/*
 * Shows a layered window with per-pixel alpha, painted from an offscreen 32-bit ARGB bitmap, and
 * redraws only the part that changed. Callers mark areas with SetNeedsDisplayInRect, which merges
 * them into one pending rectangle and posts a single WM_PAINT. WndProc then lets a subclass paint
 * into the bitmap through DrawRect, clipped to that rectangle, and Update sends the bitmap to the
 * screen.
 */
using PInvoke;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using DortaRa.StdEx;
using static PInvoke.Gdi32;
using static PInvoke.User32;
using Rectangle = System.Drawing.Rectangle;

namespace DortaRa.WGApp;

public unsafe class LayeredWindow : NativeWindow
{
    /// <summary>
    /// Grown lazily by _ensureBitmap. It can be larger than the frame, and only its top-left,
    /// frame-sized area is sent to the screen.
    /// </summary>
    DiBitmap _bitmap;

    /// <summary>
    /// Memory DC that the bitmap is selected into only while an Update call runs.
    /// </summary>
    nint memDc = Gdi32Ex.CreateCompatibleDC(0);

    /// <summary>
    /// A real change moves or resizes the window through the base setter, then marks the whole new
    /// client area dirty.
    /// </summary>
    public override Rectangle Frame{
        set{
            if(value == Frame) return;
            base.Frame = value;
            SetNeedsDisplayInRect(new(0, 0, value.Width, value.Height));
        }
    }

    public LayeredWindow(Rectangle frame) : base(frame, WindowStylesEx.WS_EX_LAYERED | WindowStylesEx.WS_EX_NOACTIVATE |WindowStylesEx.WS_EX_TOOLWINDOW , 0)
    {
        SetNeedsDisplayInRect(new(0,0,frame.Width, frame.Height));
    }

    /// <summary>
    /// Selects the bitmap into memDc and copies a frame-sized block from its origin to the window's
    /// screen position, blending with per-pixel alpha scaled by opacity. It then restores the
    /// previously selected object. A failure is only written to standard error.
    /// </summary>
    void Update(nint hBitmap, Rectangle dirtyRect, byte opacity = 255){
        var prev = Gdi32Ex.SelectObject(memDc, hBitmap);

        var frame = this.Frame;

        var size = new SIZE()
        {
            cx = frame.Width,
            cy = frame.Height
        };

        var src = new POINT();

        var dst = new POINT(){
            x = frame.X ,
            y = frame.Y 
        };

        var dirtyRECT = new RECT()
        {
            left = dirtyRect.Left, top = dirtyRect.Top, right = dirtyRect.Right, bottom = dirtyRect.Bottom
        };


        BLENDFUNCTION blend = new BLENDFUNCTION(){
            BlendOp = (byte)AlphaFlags.AC_SRC_OVER,
            BlendFlags = 0,
            AlphaFormat = (byte)AlphaFlags.AC_SRC_ALPHA,
            SourceConstantAlpha = opacity
        };

        var info = new UPDATELAYEREDWINDOWINFO(){
            dwFlags = (uint)UpdateWindowInfoFlags.ULW_ALPHA,
            hdcDst = 0,
            hdcSrc = memDc,
            cbSize = (uint)sizeof(UPDATELAYEREDWINDOWINFO),

            pblend = &blend,

            pptDst = &dst,
            psize = &size,

            pptSrc = &src,

            prcDirty = &dirtyRECT
        };
        if(User32Ex.UpdateLayeredWindowIndirect(Handle, ref info).IsFalse()){
            Console.Error.Write("Fail to UpdateLayeredWindowIndirect: " + Kernel32.GetLastError() + "; dirty= " + dirtyRect.ToString());
        }
        Gdi32Ex.SelectObject(memDc, prev);

    }

    public void SetNeedsDisplayInRect(RectangleF dirtyRect)
    {
        if(dirtyRect.IsEmpty){
            return;
        }

        var frame = Frame;
        frame.Location = new Point();

        var newDirty = dirtyRect.RoundToRECT().ToRectangle();

        // Merges the new area with any pending one and clips the result to the client bounds. On a
        // 100x100 window, pending (10,10,20,20) plus (90,90,30,30) unions to (10,10,110,110) and
        // clips to (10,10,90,90).
        newDirty = Rectangle.Intersect(frame, _dirtyRect.IsEmpty ? newDirty : Rectangle.Union(_dirtyRect, newDirty));
        // Only the first mark after a paint posts WM_PAINT; later marks just widen the pending
        // rectangle, so many calls coalesce into one redraw.
        if(_dirtyRect.IsEmpty && !newDirty.IsEmpty){
            PostMessage(this.Handle, WindowMessage.WM_PAINT, new(), new());
        }
        _dirtyRect = newDirty;
    }

    Rectangle _dirtyRect;
    protected override nint WndProc(nint hwnd, WindowMessage msg, void* wParam, void* lParam)
    {
        var frame = this.Frame;

        if (msg == WindowMessage.WM_PAINT)
        {
            var dirty = _dirtyRect;
            
            frame.Location = new Point();
            // Clips again because the frame may have shrunk after the area was marked.
            dirty.Intersect(frame);
            
            if(!dirty.IsEmpty){
                _ensureBitmap();

                var gr = _bitmap.BeginDraw();
                gr.ResetClip();
                gr.SetClip(dirty);
                DrawRect(dirty, gr);

                _bitmap.EndDraw();

                this.Update(_bitmap.HBitmap, dirty);
            }

            // Cleared even when nothing was drawn, so the next mark posts a fresh WM_PAINT.
            _dirtyRect = Rectangle.Empty;

            return DefWindowProc(hwnd, msg, (nint)wParam, (nint)lParam);
        }


        return base.WndProc(hwnd, msg, wParam, lParam);
    }

    protected virtual void DrawRect(Rectangle dirtyRect, Graphics graphics){}

    protected override void Dispose(bool disposing)
    {
        if(IsDisposed) return;

        Gdi32Ex.DeleteDC(memDc);
        memDc = 0;
        _bitmap?.Dispose();
        _bitmap = null;

        base.Dispose(disposing);
    }

    void _ensureBitmap(){
        var frame = Frame;
        // Reallocates only when the bitmap is missing or too small in either dimension, and never
        // shrinks it. An 800x600 bitmap with a 1024x500 frame is replaced by a 1024x500 one.
        if(_bitmap == null || (_bitmap.Size.Width < frame.Width || _bitmap.Size.Height < frame.Height) ){
            _bitmap?.Dispose();
            _bitmap = new DiBitmap(frame.Size, PixelFormat.Format32bppArgb);
        }

    }

}
