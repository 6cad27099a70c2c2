// Stands in for Microsoft.Web.WebView2.WinForms.WebView2, the WinForms control of Windows' Edge renderer:
// it shows headless Chromium's screencast and passes the mouse and keys on to it.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    Task? _init;
    CoreWebView2? _core;
    Bitmap? _frame;
    int _clicks = 1;

    public WebView2()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
        BackColor = Color.White;
        TabStop = true;
    }

    /// <summary>Null until EnsureCoreWebView2Async completes.</summary>
    public CoreWebView2 CoreWebView2 => _core!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => _init ??= InitAsync();

    async Task InitAsync()
    {
        // Events go to the caller's UI thread: through the control once it has a handle, else the context.
        var ctx = SynchronizationContext.Current;
        void Ui(Action a)
        {
            if (IsDisposed) return;
            try
            {
                if (IsHandleCreated) { BeginInvoke(a); return; }
            }
            catch (InvalidOperationException) { }
            if (ctx != null) ctx.Post(_ => { if (!IsDisposed) a(); }, null);
            else a();
        }
        var size = ClientSize;
        var core = await CoreWebView2.CreateAsync(size.Width, size.Height, Ui).ConfigureAwait(false);
        if (IsDisposed) { core.Close(); throw new ObjectDisposedException(nameof(WebView2)); }
        core.Frame += bmp =>
        {
            _frame?.Dispose();
            _frame = bmp;
            Invalidate();
        };
        _core = core;
        // The size may have changed while Chromium started.
        if (ClientSize != size) _ = core.ResizeAsync(ClientSize.Width, ClientSize.Height);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        _core?.ResizeAsync(ClientSize.Width, ClientSize.Height)
            .ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (_frame != null) e.Graphics.DrawImageUnscaled(_frame, 0, 0);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _core?.Close();
            _frame?.Dispose();
            _frame = null;
        }
        base.Dispose(disposing);
    }

    // Input.dispatchMouseEvent / dispatchKeyEvent take Alt 1, Ctrl 2, Meta 4, Shift 8.
    static int Modifiers() =>
        ((ModifierKeys & Keys.Alt) != 0 ? 1 : 0) | ((ModifierKeys & Keys.Control) != 0 ? 2 : 0) | ((ModifierKeys & Keys.Shift) != 0 ? 8 : 0);

    static string ButtonName(MouseButtons b) =>
        b switch { MouseButtons.Left => "left", MouseButtons.Right => "right", MouseButtons.Middle => "middle", _ => "none" };

    static int ButtonsMask(MouseButtons b) =>
        ((b & MouseButtons.Left) != 0 ? 1 : 0) | ((b & MouseButtons.Right) != 0 ? 2 : 0) | ((b & MouseButtons.Middle) != 0 ? 4 : 0);

    void Mouse(string type, MouseEventArgs e, string button, int clicks, int deltaY = 0) =>
        _core?.Input("Input.dispatchMouseEvent", new
        {
            type, x = e.X, y = e.Y, button, clickCount = clicks, buttons = ButtonsMask(MouseButtons), modifiers = Modifiers(),
            deltaX = 0, deltaY,
        });

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        // The second press of a double click carries Clicks 2, which makes the page's dblclick.
        _clicks = Math.Max(1, e.Clicks);
        Mouse("mousePressed", e, ButtonName(e.Button), _clicks);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Mouse("mouseReleased", e, ButtonName(e.Button), _clicks);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Mouse("mouseMoved", e, ButtonName(e.Button), 0);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // WinForms' wheel is positive away from the user; the page's deltaY is positive downwards.
        Mouse("mouseWheel", e, "none", 0, -e.Delta);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        // Wheel messages go to the focused control.
        if (!Focused && FindForm()?.ContainsFocus == true) Focus();
    }

    // Every key is the page's, arrows and Tab included.
    protected override bool IsInputKey(Keys keyData) => true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        Key("rawKeyDown", e.KeyCode);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        Key("keyUp", e.KeyCode);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // The typed character, as Chromium's own Windows port sends WM_CHAR; control characters but
        // Enter come from the key itself.
        if (e.KeyChar < ' ' && e.KeyChar != '\r') return;
        var text = e.KeyChar.ToString();
        _core?.Input("Input.dispatchKeyEvent", new { type = "char", text, unmodifiedText = text, key = e.KeyChar == '\r' ? "Enter" : text, modifiers = Modifiers() });
    }

    void Key(string type, Keys k)
    {
        var (key, code) = k switch
        {
            Keys.Enter => ("Enter", "Enter"), Keys.Back => ("Backspace", "Backspace"), Keys.Tab => ("Tab", "Tab"),
            Keys.Escape => ("Escape", "Escape"), Keys.Delete => ("Delete", "Delete"), Keys.Space => (" ", "Space"),
            Keys.Left => ("ArrowLeft", "ArrowLeft"), Keys.Right => ("ArrowRight", "ArrowRight"), Keys.Up => ("ArrowUp", "ArrowUp"),
            Keys.Down => ("ArrowDown", "ArrowDown"), Keys.Home => ("Home", "Home"), Keys.End => ("End", "End"),
            Keys.PageUp => ("PageUp", "PageUp"), Keys.PageDown => ("PageDown", "PageDown"),
            Keys.ShiftKey => ("Shift", "ShiftLeft"), Keys.ControlKey => ("Control", "ControlLeft"), Keys.Menu => ("Alt", "AltLeft"),
            >= Keys.A and <= Keys.Z => (((ModifierKeys & Keys.Shift) != 0 ? k.ToString() : k.ToString().ToLowerInvariant()), "Key" + k),
            >= Keys.D0 and <= Keys.D9 => (((char)('0' + (k - Keys.D0))).ToString(), "Digit" + (k - Keys.D0)),
            >= Keys.F1 and <= Keys.F12 => (k.ToString(), k.ToString()),
            _ => ("", ""),
        };
        _core?.Input("Input.dispatchKeyEvent", new
        {
            type, windowsVirtualKeyCode = (int)k, nativeVirtualKeyCode = (int)k, key, code, modifiers = Modifiers(),
        });
    }
}
