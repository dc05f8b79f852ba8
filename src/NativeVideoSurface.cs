/*
 * Hosts a WinForms panel inside WPF so that a libVLC MediaPlayer can draw into the panel's native
 * window handle, and re-raises the panel's keyboard, mouse and file drag-drop input as WPF-typed
 * events. Binding the player follows the panel's handle lifetime. Setting MediaPlayer or creating
 * the handle binds the player's Hwnd, while swapping players, destroying the handle or disposing
 * unbinds it. libVLC's own key and mouse input handling is switched off on attach. Pointer
 * positions are converted from panel pixels into this host's WPF coordinates, and drag effects are
 * mapped between the WinForms and WPF enums.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using DragDropEffects = System.Windows.DragDropEffects;
using FormsDataFormats = System.Windows.Forms.DataFormats;
using FormsDragDropEffects = System.Windows.Forms.DragDropEffects;
using FormsDragEventArgs = System.Windows.Forms.DragEventArgs;
using FormsDrawingColor = System.Drawing.Color;
using FormsDrawingPoint = System.Drawing.Point;
using FormsControl = System.Windows.Forms.Control;
using FormsCreateParams = System.Windows.Forms.CreateParams;
using FormsIDataObject = System.Windows.Forms.IDataObject;
using FormsKeyEventArgs = System.Windows.Forms.KeyEventArgs;
using FormsKeys = System.Windows.Forms.Keys;
using FormsMouseButtons = System.Windows.Forms.MouseButtons;
using FormsMouseEventArgs = System.Windows.Forms.MouseEventArgs;
using FormsPanel = System.Windows.Forms.Panel;
using WpfPoint = System.Windows.Point;
using WpfVisual = System.Windows.Media.Visual;
using LibVLCSharp.Shared;

namespace GlassVideoPlayer;

/// <summary>
/// Hosts a native panel that a libVLC MediaPlayer renders into.
/// </summary>
public sealed class NativeVideoSurface : WindowsFormsHost
{
    /// <summary>
    /// The WinForms child whose window handle libVLC renders into. It is created once and kept for
    /// the whole life of the host.
    /// </summary>
    private readonly VideoPanel _panel;
    private MediaPlayer? _mediaPlayer;
    /// <summary>
    /// The handle last given to the player as its Hwnd, or zero when nothing is bound. DetachPlayer
    /// uses it to tell whether the player still points at this panel.
    /// </summary>
    private IntPtr _attachedHandle;
    /// <summary>
    /// Set once by Dispose, after which AttachPlayer refuses to bind any player.
    /// </summary>
    private bool _disposed;

    public NativeVideoSurface()
    {
        // The WPF host can take focus, and the panel is a tab stop that also grabs focus on every
        // mouse press, so key input lands on the panel's KeyDown.
        Focusable = true;
        _panel = new VideoPanel
        {
            AllowDrop = true,
            BackColor = FormsDrawingColor.Black,
            Dock = System.Windows.Forms.DockStyle.Fill,
            TabStop = true
        };

        // A player can only be bound once the panel has a real window handle, and that handle may
        // appear after MediaPlayer is set, so the handle events drive attach and detach.
        _panel.HandleCreated += Panel_HandleCreated;
        _panel.HandleDestroyed += Panel_HandleDestroyed;
        _panel.KeyDown += Panel_KeyDown;
        _panel.MouseDown += Panel_MouseDown;
        _panel.MouseUp += Panel_MouseUp;
        _panel.MouseMove += Panel_MouseMove;
        _panel.MouseLeave += Panel_MouseLeave;
        _panel.MouseWheel += Panel_MouseWheel;
        _panel.MouseCaptureChanged += Panel_MouseCaptureChanged;
        _panel.DragEnter += Panel_DragEnter;
        _panel.DragLeave += Panel_DragLeave;
        _panel.DragDrop += Panel_DragDrop;
        Child = _panel;
    }

    /// <summary>
    /// Hidden from the designer and from serialization. Assigning the same instance does nothing.
    /// Any other value first unbinds the old player, so it stops targeting this panel, and then
    /// binds the new one. If the handle does not exist yet, binding waits for HandleCreated.
    /// Assigning null only unbinds.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (ReferenceEquals(_mediaPlayer, value))
            {
                return;
            }

            DetachPlayer();
            _mediaPlayer = value;
            AttachPlayer();
        }
    }

    /// <summary>
    /// Returns zero until the handle exists instead of reading Handle, because reading
    /// Control.Handle would force the handle to be created.
    /// </summary>
    [Browsable(false)]
    public IntPtr VideoHandle => _panel.IsHandleCreated ? _panel.Handle : IntPtr.Zero;

    /// <summary>
    /// True while the panel holds mouse capture, whether it came from CaptureNativePointer or from
    /// a middle-button press.
    /// </summary>
    [Browsable(false)]
    public bool HasNativePointerCapture => _panel.Capture;

    public event EventHandler<NativeVideoKeyEventArgs>? NativeKeyDown;
    public event EventHandler<NativeVideoPointerEventArgs>? NativeMouseMove;
    public event EventHandler? NativeMouseLeave;
    public event EventHandler<NativeVideoMouseWheelEventArgs>? NativeMouseWheel;
    public event EventHandler<NativeVideoPointerEventArgs>? NativeMiddleMouseDown;
    public event EventHandler<NativeVideoPointerEventArgs>? NativeMiddleMouseUp;
    public event EventHandler? NativePointerCaptureLost;
    public event EventHandler<NativeVideoFileDragEventArgs>? NativeFileDragEntered;
    public event EventHandler? NativeFileDragLeft;
    public event EventHandler<NativeVideoFilesEventArgs>? NativeFilesDropped;

    public bool FocusNative() => _panel.Focus();

    public void CaptureNativePointer()
    {
        _panel.Capture = true;
    }

    /// <summary>
    /// Capture is only cleared when the panel owns it. The resulting MouseCaptureChanged lets
    /// Panel_MouseCaptureChanged raise NativePointerCaptureLost, so explicit releases are reported
    /// as well.
    /// </summary>
    public void ReleaseNativePointer()
    {
        if (_panel.Capture)
        {
            _panel.Capture = false;
        }
    }

    /// <summary>
    /// Only managed disposal unbinds the player, and only once. The player itself is not disposed
    /// here: its Hwnd is cleared and the reference is dropped.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_disposed && disposing)
        {
            _disposed = true;
            DetachPlayer();
            _mediaPlayer = null;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Does nothing after disposal, when there is no player, or before the handle exists;
    /// HandleCreated calls it again later. If the player throws ObjectDisposedException, nothing is
    /// recorded as bound.
    /// </summary>
    private void AttachPlayer()
    {
        if (_disposed || _mediaPlayer is null || !_panel.IsHandleCreated)
        {
            return;
        }

        try
        {
            _mediaPlayer.EnableKeyInput = false;
            _mediaPlayer.EnableMouseInput = false;
            // The handle is recorded before it is handed to the player, so that DetachPlayer can
            // later compare the player's Hwnd with it.
            _attachedHandle = _panel.Handle;
            _mediaPlayer.Hwnd = _attachedHandle;
        }
        catch (ObjectDisposedException)
        {
            _attachedHandle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Returns early when nothing was bound. The player's Hwnd is cleared only if it still equals
    /// the recorded handle, so a player already pointed at another window is left alone. The record
    /// is reset in every case, even when the player turns out to be disposed.
    /// </summary>
    private void DetachPlayer()
    {
        var player = _mediaPlayer;
        if (player is null || _attachedHandle == IntPtr.Zero)
        {
            return;
        }

        try
        {
            if (player.Hwnd == _attachedHandle)
            {
                player.Hwnd = IntPtr.Zero;
            }
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            _attachedHandle = IntPtr.Zero;
        }
    }

    private void Panel_HandleCreated(object? sender, EventArgs e) => AttachPlayer();

    private void Panel_HandleDestroyed(object? sender, EventArgs e) => DetachPlayer();

    private void Panel_KeyDown(object? sender, FormsKeyEventArgs e)
    {
        // KeyCode holds a Win32 virtual-key value, which KeyInterop turns into the matching WPF
        // Key.
        NativeVideoKeyEventArgs args = new(KeyInterop.KeyFromVirtualKey((int)e.KeyCode), GetModifiers(e));
        NativeKeyDown?.Invoke(this, args);
        // The panel marks the key handled and suppresses the KeyPress that follows only when a
        // NativeKeyDown handler set Handled.
        if (!args.Handled)
        {
            return;
        }

        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    private void Panel_MouseDown(object? sender, FormsMouseEventArgs e)
    {
        // Any button focuses the panel. Only the middle button goes on to capture the pointer, and
        // capture is taken before the event fires so handlers already see HasNativePointerCapture
        // as true.
        _panel.Focus();
        if (e.Button != FormsMouseButtons.Middle)
        {
            return;
        }

        _panel.Capture = true;
        NativeMiddleMouseDown?.Invoke(this, CreatePointerEventArgs(e));
    }

    private void Panel_MouseUp(object? sender, FormsMouseEventArgs e)
    {
        if (e.Button != FormsMouseButtons.Middle)
        {
            return;
        }

        // The event fires while capture is still held. Releasing capture afterwards leads to
        // NativePointerCaptureLost through MouseCaptureChanged.
        NativeMiddleMouseUp?.Invoke(this, CreatePointerEventArgs(e));
        _panel.Capture = false;
    }

    private void Panel_MouseMove(object? sender, FormsMouseEventArgs e) => NativeMouseMove?.Invoke(this, CreatePointerEventArgs(e));

    private void Panel_MouseLeave(object? sender, EventArgs e) => NativeMouseLeave?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Delta is the raw WinForms wheel value, positive when the wheel turns away from the user.
    /// </summary>
    private void Panel_MouseWheel(object? sender, FormsMouseEventArgs e)
    {
        NativeVideoPointerEventArgs pointer = CreatePointerEventArgs(e);
        NativeVideoMouseWheelEventArgs args = new(
            pointer.Position,
            pointer.ScreenPosition,
            pointer.LeftButtonPressed,
            pointer.MiddleButtonPressed,
            pointer.RightButtonPressed,
            e.Delta);
        NativeMouseWheel?.Invoke(this, args);
    }

    /// <summary>
    /// Fires on any loss of capture: an explicit release, a middle-button release, or the system
    /// taking capture away.
    /// </summary>
    private void Panel_MouseCaptureChanged(object? sender, EventArgs e)
    {
        if (!_panel.Capture)
        {
            NativePointerCaptureLost?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Copy is proposed when the data carries at least one file path, and None otherwise. Handlers
    /// may change Effects, and the result is then masked by what the source allows. For example,
    /// proposing Copy to a source that allows only Move yields None.
    /// </summary>
    private void Panel_DragEnter(object? sender, FormsDragEventArgs e)
    {
        IReadOnlyList<string> files = GetDroppedFiles(e.Data);
        NativeVideoFileDragEventArgs args = new(
            files,
            ToWpfEffects(e.AllowedEffect),
            files.Count > 0 ? DragDropEffects.Copy : DragDropEffects.None);
        NativeFileDragEntered?.Invoke(this, args);
        e.Effect = ToFormsEffects(args.Effects) & e.AllowedEffect;
    }

    private void Panel_DragLeave(object? sender, EventArgs e) => NativeFileDragLeft?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Drops without file paths are ignored, so NativeFilesDropped always carries a non-empty list.
    /// </summary>
    private void Panel_DragDrop(object? sender, FormsDragEventArgs e)
    {
        IReadOnlyList<string> files = GetDroppedFiles(e.Data);
        if (files.Count > 0)
        {
            NativeFilesDropped?.Invoke(this, new NativeVideoFilesEventArgs(files));
        }
    }

    /// <summary>
    /// The panel-client point is turned into screen pixels and then into this host's WPF space with
    /// PointFromScreen. That call throws InvalidOperationException when the host has no
    /// presentation source. In that case the client point is scaled by the ratio of the host's
    /// actual size to the client size. For example, client 800x450, actual 400x225 and point
    /// (200,100) give (100,50). Math.Max(1, ...) avoids dividing by zero for a zero-size panel.
    /// </summary>
    private NativeVideoPointerEventArgs CreatePointerEventArgs(FormsMouseEventArgs e)
    {
        FormsDrawingPoint screenPoint = _panel.PointToScreen(e.Location);
        WpfPoint screenPosition = new(screenPoint.X, screenPoint.Y);
        WpfPoint localPosition;
        try
        {
            localPosition = PointFromScreen(screenPosition);
        }
        catch (InvalidOperationException)
        {
            int clientWidth = Math.Max(1, _panel.ClientSize.Width);
            int clientHeight = Math.Max(1, _panel.ClientSize.Height);
            localPosition = new WpfPoint(
                e.X * Math.Max(0, ActualWidth) / clientWidth,
                e.Y * Math.Max(0, ActualHeight) / clientHeight);
        }

        return new NativeVideoPointerEventArgs(
            localPosition,
            screenPosition,
            (e.Button & FormsMouseButtons.Left) != 0,
            (e.Button & FormsMouseButtons.Middle) != 0,
            (e.Button & FormsMouseButtons.Right) != 0);
    }

    /// <summary>
    /// Only Control, Shift and Alt are reported; the Windows key never appears in the result.
    /// </summary>
    private static ModifierKeys GetModifiers(FormsKeyEventArgs e)
    {
        ModifierKeys modifiers = ModifierKeys.None;
        if (e.Control)
        {
            modifiers |= ModifierKeys.Control;
        }

        if (e.Shift)
        {
            modifiers |= ModifierKeys.Shift;
        }

        if (e.Alt)
        {
            modifiers |= ModifierKeys.Alt;
        }

        return modifiers;
    }

    /// <summary>
    /// Returns an empty array when the data is null, lacks the FileDrop format, or holds something
    /// other than string[], so callers only need to check Count.
    /// </summary>
    private static IReadOnlyList<string> GetDroppedFiles(FormsIDataObject? data)
    {
        if (data is null || !data.GetDataPresent(FormsDataFormats.FileDrop))
        {
            return Array.Empty<string>();
        }

        return data.GetData(FormsDataFormats.FileDrop) is string[] files ? files : Array.Empty<string>();
    }

    /// <summary>
    /// Flags are copied one by one, so any flag other than Copy, Move or Link (Scroll, for example)
    /// is dropped.
    /// </summary>
    private static DragDropEffects ToWpfEffects(FormsDragDropEffects effects)
    {
        DragDropEffects result = DragDropEffects.None;
        if ((effects & FormsDragDropEffects.Copy) != 0)
        {
            result |= DragDropEffects.Copy;
        }

        if ((effects & FormsDragDropEffects.Move) != 0)
        {
            result |= DragDropEffects.Move;
        }

        if ((effects & FormsDragDropEffects.Link) != 0)
        {
            result |= DragDropEffects.Link;
        }

        return result;
    }

    /// <summary>
    /// Mirrors ToWpfEffects, so a round trip keeps only Copy, Move and Link.
    /// </summary>
    private static FormsDragDropEffects ToFormsEffects(DragDropEffects effects)
    {
        FormsDragDropEffects result = FormsDragDropEffects.None;
        if ((effects & DragDropEffects.Copy) != 0)
        {
            result |= FormsDragDropEffects.Copy;
        }

        if ((effects & DragDropEffects.Move) != 0)
        {
            result |= FormsDragDropEffects.Move;
        }

        if ((effects & DragDropEffects.Link) != 0)
        {
            result |= FormsDragDropEffects.Link;
        }

        return result;
    }

    /// <summary>
    /// The window-style bits added in CreateParams make painting of this window exclude the areas
    /// of sibling and child windows.
    /// </summary>
    private sealed class VideoPanel : FormsPanel
    {
        private const int WsClipChildren = 0x02000000;
        private const int WsClipSiblings = 0x04000000;

        protected override FormsCreateParams CreateParams
        {
            get
            {
                FormsCreateParams createParams = base.CreateParams;
                createParams.Style |= WsClipSiblings | WsClipChildren;
                return createParams;
            }
        }

        /// <summary>
        /// Returning true for every key lets arrows, Tab and Enter reach KeyDown instead of being
        /// consumed for dialog navigation.
        /// </summary>
        protected override bool IsInputKey(FormsKeys keyData) => true;
    }
}

/// <summary>
/// Position is relative to the NativeVideoSurface and ScreenPosition is in screen pixels.
/// GetPosition re-projects the screen point into any visual's space, which requires that visual to
/// be connected to a presentation source.
/// </summary>
public class NativeVideoPointerEventArgs : EventArgs
{
    internal NativeVideoPointerEventArgs(
        WpfPoint position,
        WpfPoint screenPosition,
        bool leftButtonPressed,
        bool middleButtonPressed,
        bool rightButtonPressed)
    {
        Position = position;
        ScreenPosition = screenPosition;
        LeftButtonPressed = leftButtonPressed;
        MiddleButtonPressed = middleButtonPressed;
        RightButtonPressed = rightButtonPressed;
    }

    public WpfPoint Position { get; }

    public WpfPoint ScreenPosition { get; }

    public bool LeftButtonPressed { get; }

    public bool MiddleButtonPressed { get; }

    public bool RightButtonPressed { get; }

    public WpfPoint GetPosition(WpfVisual relativeTo)
    {
        return relativeTo.PointFromScreen(ScreenPosition);
    }
}

public sealed class NativeVideoMouseWheelEventArgs : NativeVideoPointerEventArgs
{
    internal NativeVideoMouseWheelEventArgs(
        WpfPoint position,
        WpfPoint screenPosition,
        bool leftButtonPressed,
        bool middleButtonPressed,
        bool rightButtonPressed,
        int delta)
        : base(position, screenPosition, leftButtonPressed, middleButtonPressed, rightButtonPressed)
    {
        Delta = delta;
    }

    public int Delta { get; }

    public bool Handled { get; set; }
}

/// <summary>
/// A NativeKeyDown handler sets Handled to make the panel mark the key handled and suppress its key
/// press.
/// </summary>
public sealed class NativeVideoKeyEventArgs : EventArgs
{
    internal NativeVideoKeyEventArgs(Key key, ModifierKeys modifiers)
    {
        Key = key;
        Modifiers = modifiers;
    }

    public Key Key { get; }

    public ModifierKeys Modifiers { get; }

    public bool Handled { get; set; }
}

public class NativeVideoFilesEventArgs : EventArgs
{
    internal NativeVideoFilesEventArgs(IReadOnlyList<string> files)
    {
        Files = files;
    }

    public IReadOnlyList<string> Files { get; }
}

/// <summary>
/// Effects starts as the proposed effect and handlers may replace it. AllowedEffects reflects what
/// the drag source permits.
/// </summary>
public sealed class NativeVideoFileDragEventArgs : NativeVideoFilesEventArgs
{
    internal NativeVideoFileDragEventArgs(IReadOnlyList<string> files, DragDropEffects allowedEffects, DragDropEffects effects)
        : base(files)
    {
        AllowedEffects = allowedEffects;
        Effects = effects;
    }

    public DragDropEffects AllowedEffects { get; }

    public DragDropEffects Effects { get; set; }
}
