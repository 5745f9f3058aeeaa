/*
 * Wraps one Win32 top-level window. The constructor registers a window class under a GUID name and
 * creates the window from it. Properties then read or change its styles, position, visibility and
 * z-order through User32 calls. Messages arrive at the virtual WndProc, which subclasses override
 * and which otherwise forwards to DefWindowProc. Dispose closes and destroys the window once,
 * guarded by IsDisposed.
 */
using PInvoke;
using System;
using System.Runtime.InteropServices;
using static PInvoke.User32;
using Rectangle = System.Drawing.Rectangle;

namespace DortaRa.WGApp;

public unsafe partial class NativeWindow : IDisposable
{
    public static SafeCursorHandle Arrow = LoadCursor(new(0), new((nint)32512));

    /// <summary>
    /// Holds the delegate for the window's lifetime so the garbage collector does not collect the
    /// callback that native code invokes.
    /// </summary>
    WndProc _wndProc;

    /// <summary>
    /// Returned by the Frame getter and changed only by the Frame setter, not re-read from the OS.
    /// </summary>
    Rectangle _frame;

    public bool IsDisposed { get; private set; }

    nint _handle; 

    public WindowStylesEx ExStyles
    {
        get => (WindowStylesEx)GetWindowLong(Handle, WindowLongIndexFlags.GWL_EXSTYLE);
        set => SetWindowLong(Handle, WindowLongIndexFlags.GWL_EXSTYLE, value);
    }

    public WindowStyles Styles
    {
        get => (WindowStyles)GetWindowLong(Handle, WindowLongIndexFlags.GWL_STYLE);
        set => SetWindowLong(Handle, WindowLongIndexFlags.GWL_STYLE, value);
    }

    /// <summary>
    /// remove true clears the bit and false sets it. The flag properties pass !value, so assigning
    /// true adds the bit.
    /// </summary>
    void SetExStyleFlag(WindowStylesEx bit,bool remove = false) => ExStyles = remove ? ExStyles & ~bit : ExStyles | bit ;
    void SetStyleFlag(WindowStyles bit, bool remove = false)
    {
        Styles = remove ? Styles & ~bit : Styles | bit;
        // SWP_FRAMECHANGED makes Windows reapply the new style, while the other flags keep
        // position, size, z-order and activation. Assigning Styles alone skips this step.
        SetWindowPos(Handle, new(),0,0,0,0, 
            SetWindowPosFlags.SWP_NOMOVE |
            SetWindowPosFlags.SWP_NOSIZE |
            SetWindowPosFlags.SWP_NOACTIVATE |
            SetWindowPosFlags.SWP_NOZORDER |
            SetWindowPosFlags.SWP_FRAMECHANGED
        );
    }

    public bool NoActivate
    {
        get => (ExStyles & WindowStylesEx.WS_EX_NOACTIVATE) != 0;
        set => SetExStyleFlag(WindowStylesEx.WS_EX_NOACTIVATE, !value);
    }
    
    public virtual bool Visible
    {
        get => (Styles & WindowStyles.WS_VISIBLE) != 0;
        // SW_SHOWNA shows the window without activating it.
        set => ShowWindow(Handle, value ? WindowShowStyle.SW_SHOWNA : WindowShowStyle.SW_HIDE);
    }
    
    public bool IgnoreMouse
    {
        get => (ExStyles & WindowStylesEx.WS_EX_TRANSPARENT) != 0;
        set => SetExStyleFlag(WindowStylesEx.WS_EX_TRANSPARENT, !value);
    }
    
    public virtual Rectangle Frame
    {
        get => _frame;
        set{
            // Caches the new rectangle before calling SetWindowPos, so Frame already returns it
            // during the messages that call sends.
            if (value == _frame) return;
            _frame = value;
            
            SetWindowPos(Handle, new(), value.X, value.Y, value.Width, value.Height, 
                SetWindowPosFlags.SWP_NOACTIVATE | 
                SetWindowPosFlags.SWP_NOZORDER |
                SetWindowPosFlags.SWP_FRAMECHANGED
            );
        }
    }

    public bool TopMost { set => SetWindowPos(Handle, value ? (nint)SpecialWindowHandles.HWND_TOPMOST : (nint)SpecialWindowHandles.HWND_NOTOPMOST, 0, 0, 0, 0, SetWindowPosFlags.SWP_NOACTIVATE | SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOMOVE); }

    public NativeWindow(Rectangle frame, WindowStylesEx exStyle, WindowStyles styles)
    {
        // A fresh GUID gives each instance its own window class, so registration never collides
        // with an earlier window.
        var name = Guid.NewGuid().ToString();
        _frame = frame;
        _wndProc = WndProc;
        fixed(char* ptr = name)
        {
            var clazz = new WNDCLASS()
            {
                lpfnWndProc = _wndProc,
                hInstance = Kernel32.GetModuleHandle((string)null),
                lpszClassName = ptr,
                hCursor = Arrow.DangerousGetHandle(),
            };

            if (RegisterClass(ref clazz) == 0)
            {
                throw new Exception($"注册窗口类失败: {Marshal.GetLastWin32Error()}");
            }
            // Created with no styles; the requested ones are applied afterwards through the Styles
            // setter.
            _handle = CreateWindowEx(exStyle, name, null, (WindowStyles)0, _frame.Left, _frame.Top, _frame.Width, _frame.Height, nint.Zero, nint.Zero, clazz.hInstance, 0);
        }
        if (_handle == 0)
        {
            throw new Exception($"创建窗口失败: {Marshal.GetLastWin32Error()}");
        }

        Styles = styles;
    }

    protected virtual nint WndProc(nint hwnd, WindowMessage msg,void* wParam,void*lParam)
    {
        return DefWindowProc(hwnd, msg, (nint)wParam, (nint)lParam);
    }

    public virtual void Close()
    {
        SendMessage(Handle, WindowMessage.WM_CLOSE, 0, 0);
    }

    protected virtual void Dispose(bool disposing)
    {
        // After the first call, repeated Dispose calls and the finalizer return immediately.
        if (IsDisposed) return;
        Close();
        DestroyWindow(Handle);
        _handle = 0;

        IsDisposed = true;
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    ~NativeWindow(){
        Dispose(false);
    }

}
