// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (see CoreWebView2.cs): the control shows
// the headless page's frames and hands mouse and keyboard input on to it.
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Image? frame;

    public WebView2()
    {
        SetStyle(ControlStyles.Selectable, true);
        AllowDrop = true;
    }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null) return;
        var core = await CoreWebView2.StartAsync(this, environment ?? await CoreWebView2Environment.CreateAsync(), Width, Height);
        core.FrameReceived += bytes =>
        {
            frame?.Dispose();
            frame = Image.FromStream(new MemoryStream(bytes));
            Invalidate();
        };
        CoreWebView2 = core;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (frame is not null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        CoreWebView2?.Resize(Width, Height);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        Mouse("mousePressed", e);
    }

    protected override void OnMouseUp(MouseEventArgs e) => Mouse("mouseReleased", e);

    protected override void OnMouseMove(MouseEventArgs e) => Mouse("mouseMoved", e);

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        _ = CoreWebView2?.SendAsync("Input.dispatchMouseEvent", new { type = "mouseWheel", x = e.X, y = e.Y, deltaX = 0, deltaY = -e.Delta });
    }

    protected override bool IsInputKey(Keys keyData) => true;

    protected override void OnKeyDown(KeyEventArgs e) => Key("rawKeyDown", e);

    protected override void OnKeyUp(KeyEventArgs e) => Key("keyUp", e);

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        if (!char.IsControl(e.KeyChar) || e.KeyChar == '\r')
        {
            _ = CoreWebView2?.SendAsync("Input.dispatchKeyEvent", new { type = "char", text = e.KeyChar.ToString() });
        }
    }

    protected override void OnDragEnter(DragEventArgs e)
    {
        e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    // Files dropped on the control are dropped on the page, as WebView2 does.
    protected override void OnDragDrop(DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        var point = PointToClient(new Point(e.X, e.Y));
        var data = new { items = Array.Empty<object>(), files, dragOperationsMask = 1 };
        foreach (var type in new[] { "dragEnter", "dragOver", "drop" })
        {
            _ = CoreWebView2?.SendAsync("Input.dispatchDragEvent", new { type, x = point.X, y = point.Y, data });
        }
    }

    protected override void Dispose(bool disposing)
    {
        CoreWebView2?.Close();
        base.Dispose(disposing);
    }

    private void Mouse(string type, MouseEventArgs e)
    {
        var button = e.Button switch { MouseButtons.Left => "left", MouseButtons.Right => "right", MouseButtons.Middle => "middle", _ => "none" };
        _ = CoreWebView2?.SendAsync("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button, clickCount = type == "mouseMoved" ? 0 : Math.Max(1, e.Clicks), modifiers = Modifiers() });
    }

    private void Key(string type, KeyEventArgs e)
    {
        _ = CoreWebView2?.SendAsync("Input.dispatchKeyEvent", new { type, windowsVirtualKeyCode = (int)e.KeyCode, modifiers = Modifiers() });
    }

    private static int Modifiers()
    {
        var keys = ModifierKeys;
        return (keys.HasFlag(Keys.Alt) ? 1 : 0) | (keys.HasFlag(Keys.Control) ? 2 : 0) | (keys.HasFlag(Keys.Shift) ? 8 : 0);
    }
}
