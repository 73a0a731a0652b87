/*
 * Hosts a native RichEdit window as a child of a WinForms control and uses it as a read-only,
 * multiline output pane that grows by appending formatted runs at the end. When the host handle is
 * created, the child window is created to fill the client area and is subclassed through
 * RichEditWindow, so that Tab and focus messages surface as this control's events. The host font
 * and back color are then pushed into the child. Callers append text with AppendStyledText. Around
 * edits they capture a ViewState, shift it with AfterRemovingPrefix when leading text is trimmed,
 * and restore it so the selection and scroll position survive. The GDI font handle belongs to this
 * control and is deleted whenever it is replaced and when the handle is destroyed.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Frontier.Accessible;

internal sealed class NativeRichEditOutput : Control
{
    /// <summary>
    /// Loaded once by the static initializer, because the RICHEDIT50W class is only usable after
    /// the library is loaded. A zero result does not stop construction; it only surfaces as an
    /// exception when a handle is created.
    /// </summary>
    private static readonly nint RichEditModule = LoadLibrary("msftedit.dll");

    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;
    private const int WsVScroll = 0x00200000;
    private const int WsTabStop = 0x00010000;
    private const int EsMultiline = 0x0004;
    private const int EsAutoVScroll = 0x0040;
    private const int EsNoHideSel = 0x0100;
    private const int EsReadOnly = 0x0800;
    private const int EsWantReturn = 0x1000;
    private const int WmSetFont = 0x0030;
    private const int WmSetFocus = 0x0007;
    private const int WmKeyDown = 0x0100;
    private const int WmGetDlgCode = 0x0087;
    private const int DlGcWantAllKeys = 0x0004;
    private const int VkTab = 0x09;
    private const int EmGetTextLengthEx = 0x045f;
    private const int EmLineFromChar = 0x00c9;
    private const int EmSetSel = 0x00b1;
    private const int EmReplaceSel = 0x00c2;
    private const int EmScrollCaret = 0x00b7;
    private const int EmLineScroll = 0x00b6;
    private const int EmGetFirstVisibleLine = 0x00ce;
    private const int EmExGetSel = 0x0434;
    private const int EmExSetSel = 0x0437;
    private const int EmSetBkgndColor = 0x0443;
    private const int EmSetCharFormat = 0x0444;
    private const int ScfSelection = 0x0001;
    private const uint CfmBold = 0x00000001;
    private const uint CfmItalic = 0x00000002;
    private const uint CfmUnderline = 0x00000004;
    private const uint CfmStrikeout = 0x00000008;
    private const uint CfmBackColor = 0x04000000;
    private const uint CfmColor = 0x40000000;

    /// <summary>
    /// Child window handle. It is zero whenever no native child exists, and most public members
    /// return early in that case.
    /// </summary>
    private nint _richEditHandle;
    /// <summary>
    /// GDI font made from Font and owned here. ReleaseFont deletes it before each replacement and
    /// again on handle destruction.
    /// </summary>
    private nint _fontHandle;
    /// <summary>
    /// Subclass hook that exists only while _richEditHandle is nonzero.
    /// </summary>
    private RichEditWindow? _window;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadLibrary(string fileName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(
        int extendedStyle,
        string className,
        string windowName,
        int style,
        int x,
        int y,
        int width,
        int height,
        nint parent,
        nint menu,
        nint instance,
        nint parameter);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool MoveWindow(
        nint window,
        int x,
        int y,
        int width,
        int height,
        bool repaint);

    [DllImport("user32.dll")]
    private static extern nint SetFocus(nint window);

    [DllImport("user32.dll")]
    private static extern nint GetFocus();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetWindowText(nint window, string text);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(
        nint window,
        int message,
        nint wordParameter,
        nint longParameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(
        nint window,
        int message,
        nint wordParameter,
        string longParameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(
        nint window,
        int message,
        nint wordParameter,
        ref CharFormat2 longParameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(
        nint window,
        int message,
        nint wordParameter,
        ref CharacterRange longParameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(
        nint window,
        int message,
        ref TextLengthOptions wordParameter,
        nint longParameter);

    [DllImport("user32.dll")]
    private static extern bool GetScrollInfo(
        nint window,
        int bar,
        ref ScrollInfo info);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint objectHandle);

    public nint NativeHandle
    {
        get { return _richEditHandle; }
    }

    /// <summary>
    /// The child is a separate window from the host, so focus is compared against the child handle
    /// directly. The result is false when there is no child.
    /// </summary>
    public bool NativeContainsFocus
    {
        get
        {
            return _richEditHandle != nint.Zero &&
                GetFocus() == _richEditHandle;
        }
    }

    /// <summary>
    /// Asks the child for its length with EM_GETTEXTLENGTHEX and returns 0 without a child.
    /// RestoreViewState and CaptureViewState use this value to clamp and test selection offsets.
    /// </summary>
    public int TextLength
    {
        get
        {
            if (_richEditHandle == nint.Zero)
            {
                return 0;
            }

            TextLengthOptions options = new TextLengthOptions
            {
                Flags = 0x00000002 | 0x00000008,
                CodePage = 1200
            };
            return SendMessage(
                _richEditHandle,
                EmGetTextLengthEx,
                ref options,
                nint.Zero).ToInt32();
        }
    }

    public event EventHandler? NativeFocused;
    public event EventHandler? TabRequested;

    /// <summary>
    /// The host is neither a container nor a tab stop; keyboard focus is meant to sit in the native
    /// child, which is created with WsTabStop.
    /// </summary>
    public NativeRichEditOutput()
    {
        SetStyle(ControlStyles.ContainerControl, false);
        TabStop = false;
    }

    /// <summary>
    /// Returns the zero-based index of the line that contains the offset, which equals the number
    /// of lines before it.
    /// </summary>
    public int LinesBeforeCharacter(int characterOffset)
    {
        return SendMessage(_richEditHandle, EmLineFromChar, characterOffset, nint.Zero).ToInt32();
    }

    /// <summary>
    /// The host handle must already exist because it is passed as the parent of the child. The
    /// child starts at (0,0) with the client size, and OnResize keeps it that size. An
    /// InvalidOperationException is thrown if the library or the window is unavailable.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        if (RichEditModule == nint.Zero)
        {
            throw new InvalidOperationException("Windows RichEdit could not be loaded.");
        }

        int style = WsChild | WsVisible | WsVScroll | WsTabStop |
            EsMultiline | EsAutoVScroll | EsNoHideSel | EsReadOnly |
            EsWantReturn;
        _richEditHandle = CreateWindowEx(
            0,
            "RICHEDIT50W",
            string.Empty,
            style,
            0,
            0,
            ClientSize.Width,
            ClientSize.Height,
            Handle,
            nint.Zero,
            nint.Zero,
            nint.Zero);

        if (_richEditHandle == nint.Zero)
        {
            throw new InvalidOperationException("The native Output control could not be created.");
        }

        // The subclass is attached immediately after creation, so Tab and focus messages from the
        // first moment reach TabRequested and NativeFocused.
        _window = new RichEditWindow(this);
        _window.AssignHandle(_richEditHandle);
        ApplyFont();
        ApplyBackground();
    }

    /// <summary>
    /// The subclass is released before the child is destroyed, so the NativeWindow does not keep a
    /// dead handle. The font is deleted only after the child that used it is gone. Resetting the
    /// handle to zero makes later calls into no-ops.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e)
    {
        _window?.ReleaseHandle();
        _window = null;

        if (_richEditHandle != nint.Zero)
        {
            DestroyWindow(_richEditHandle);
            _richEditHandle = nint.Zero;
        }

        ReleaseFont();
        base.OnHandleDestroyed(e);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);

        if (_richEditHandle != nint.Zero)
        {
            MoveWindow(
                _richEditHandle,
                0,
                0,
                ClientSize.Width,
                ClientSize.Height,
                true);
        }
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        ApplyFont();
    }

    protected override void OnBackColorChanged(EventArgs e)
    {
        base.OnBackColorChanged(e);
        ApplyBackground();
    }

    public void FocusNative()
    {
        if (_richEditHandle != nint.Zero)
        {
            SetFocus(_richEditHandle);
        }
    }

    /// <summary>
    /// While the child has focus, every key without Alt except Tab counts as input, so WinForms
    /// does not use it for dialog navigation. For example, Keys.Down returns true, while Keys.Alt |
    /// Keys.F falls through to base. Tab is left out because RichEditWindow turns it into
    /// TabRequested.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        if (NativeContainsFocus &&
            (keyData & Keys.Alt) == 0 &&
            (keyData & Keys.KeyCode) != Keys.Tab)
        {
            return true;
        }

        return base.IsInputKey(keyData);
    }

    /// <summary>
    /// Every character counts as input while the child has focus, matching IsInputKey.
    /// </summary>
    protected override bool IsInputChar(char charCode)
    {
        return NativeContainsFocus || base.IsInputChar(charCode);
    }

    /// <summary>
    /// Collapses the selection with EM_SETSEL using -1 for both positions and then scrolls the
    /// caret into view. AppendStyledText uses the same EM_SETSEL call to position its insertion
    /// point.
    /// </summary>
    public void MoveCaretToEnd()
    {
        if (_richEditHandle != nint.Zero)
        {
            SendMessage(_richEditHandle, EmSetSel, -1, -1);
            SendMessage(_richEditHandle, EmScrollCaret, nint.Zero, nint.Zero);
        }
    }

    /// <summary>
    /// FollowEnd is set only when three conditions hold: the selection is empty, it lies at or past
    /// TextLength, and the vertical scroll is at the bottom. Such a view is later restored by
    /// jumping to the end rather than to a saved line. Without a child, the result is (0,0,0,true),
    /// so restoring it follows the end.
    /// </summary>
    public ViewState CaptureViewState()
    {
        if (_richEditHandle == nint.Zero)
        {
            return new ViewState(0, 0, 0, true);
        }

        CharacterRange range = default;
        SendMessage(_richEditHandle, EmExGetSel, nint.Zero, ref range);
        int firstVisibleLine = SendMessage(
            _richEditHandle,
            EmGetFirstVisibleLine,
            nint.Zero,
            nint.Zero).ToInt32();
        bool isAtEnd = range.Minimum == range.Maximum &&
            range.Maximum >= TextLength &&
            IsViewAtEnd();
        return new ViewState(
            range.Minimum,
            range.Maximum,
            firstVisibleLine,
            isAtEnd);
    }

    /// <summary>
    /// The view counts as at the end when Position reaches Maximum minus (Page - 1). For example,
    /// with Maximum 99 and Page 20, any Position of 80 or more qualifies. With Page 0, Position
    /// must equal Maximum. If the query fails, the method answers true, so the view follows the
    /// end.
    /// </summary>
    private bool IsViewAtEnd()
    {
        ScrollInfo info = new ScrollInfo
        {
            Size = (uint)Marshal.SizeOf<ScrollInfo>(),
            Mask = 1 | 2 | 4
        };
        if (!GetScrollInfo(_richEditHandle, 1, ref info))
        {
            return true;
        }

        return info.Position >= info.Maximum - Math.Max(0, (int)info.Page - 1);
    }

    /// <summary>
    /// FollowEnd takes precedence over the saved offsets. Otherwise the selection is clamped to the
    /// current length; for example, a saved 500 with a length of 320 becomes 320. The view then
    /// scrolls by the difference between the saved and current first visible line; for example,
    /// saved 40 and current 55 gives a scroll of -15.
    /// </summary>
    public void RestoreViewState(ViewState state)
    {
        if (_richEditHandle == nint.Zero)
        {
            return;
        }

        if (state.FollowEnd)
        {
            MoveCaretToEnd();
            return;
        }

        CharacterRange selection = new CharacterRange
        {
            Minimum = Math.Min(state.SelectionStart, TextLength),
            Maximum = Math.Min(state.SelectionEnd, TextLength)
        };
        SendMessage(_richEditHandle, EmExSetSel, nint.Zero, ref selection);
        int firstVisibleLine = SendMessage(
            _richEditHandle,
            EmGetFirstVisibleLine,
            nint.Zero,
            nint.Zero).ToInt32();
        int lineDelta = state.FirstVisibleLine - firstVisibleLine;
        SendMessage(_richEditHandle, EmLineScroll, nint.Zero, lineDelta);
    }

    /// <summary>
    /// Empties the child through SetWindowText. Each appended run sets its own format, so no
    /// separate reset is done here.
    /// </summary>
    public void ClearText()
    {
        if (_richEditHandle != nint.Zero)
        {
            SetWindowText(_richEditHandle, string.Empty);
        }
    }

    /// <summary>
    /// Empty text is ignored. After the caret is collapsed, the format is applied to the empty
    /// selection and the text then replaces that selection, so the new run carries the format. The
    /// mask includes all four effects, so a style without Bold clears bold rather than inheriting
    /// it. Face and size are not in the mask and come from WM_SETFONT.
    /// </summary>
    public void AppendStyledText(string text, Color foreground, Color background, FontStyle style)
    {
        if (_richEditHandle == nint.Zero || text.Length == 0)
        {
            return;
        }

        SendMessage(_richEditHandle, EmSetSel, -1, -1);

        CharFormat2 format = new CharFormat2
        {
            Size = (uint)Marshal.SizeOf<CharFormat2>(),
            Mask = CfmBold | CfmItalic | CfmUnderline | CfmStrikeout |
                CfmColor | CfmBackColor,
            Effects = EffectsFor(style),
            TextColor = ToColorRef(foreground),
            BackColor = ToColorRef(background),
            FaceName = string.Empty
        };

        SendMessage(_richEditHandle, EmSetCharFormat, ScfSelection, ref format);
        SendMessage(_richEditHandle, EmReplaceSel, nint.Zero, text);
    }

    /// <summary>
    /// Called on handle creation and on every font change. The old HFONT is deleted before a new
    /// one is made, so at most one is held.
    /// </summary>
    private void ApplyFont()
    {
        if (_richEditHandle == nint.Zero || Font == null)
        {
            return;
        }

        ReleaseFont();
        _fontHandle = Font.ToHfont();
        // An lParam of 1 asks the control to redraw with the new font.
        SendMessage(_richEditHandle, WmSetFont, _fontHandle, 1);
    }

    /// <summary>
    /// A wParam of zero makes the control use the supplied color instead of the system color.
    /// </summary>
    private void ApplyBackground()
    {
        if (_richEditHandle != nint.Zero)
        {
            SendMessage(_richEditHandle, EmSetBkgndColor, nint.Zero, ToColorRef(BackColor));
        }
    }

    private void ReleaseFont()
    {
        if (_fontHandle != nint.Zero)
        {
            DeleteObject(_fontHandle);
            _fontHandle = nint.Zero;
        }
    }

    private void HandleNativeFocus()
    {
        NativeFocused?.Invoke(this, EventArgs.Empty);
    }

    private void HandleTab()
    {
        TabRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Maps FontStyle flags onto effect bits that share values with the CFM mask bits. For example,
    /// Bold | Underline gives 0x5.
    /// </summary>
    private static uint EffectsFor(FontStyle style)
    {
        uint effects = 0;
        if (style.HasFlag(FontStyle.Bold))
        {
            effects |= CfmBold;
        }
        if (style.HasFlag(FontStyle.Italic))
        {
            effects |= CfmItalic;
        }
        if (style.HasFlag(FontStyle.Underline))
        {
            effects |= CfmUnderline;
        }
        if (style.HasFlag(FontStyle.Strikeout))
        {
            effects |= CfmStrikeout;
        }
        return effects;
    }

    /// <summary>
    /// Packs the color as a COLORREF with red in the low byte and drops alpha. For example, ARGB
    /// (255,16,32,48) gives 0x302010.
    /// </summary>
    private static int ToColorRef(Color color)
    {
        return color.R | (color.G << 8) | (color.B << 16);
    }

    public readonly record struct ViewState(
        int SelectionStart,
        int SelectionEnd,
        int FirstVisibleLine,
        bool FollowEnd)
    {
        public ViewState AfterRemovingPrefix(int characterCount, int lineCount)
        {
            if (FollowEnd)
            {
                return this;
            }

            return this with
            {
                SelectionStart = Math.Max(0, SelectionStart - characterCount),
                SelectionEnd = Math.Max(0, SelectionEnd - characterCount),
                FirstVisibleLine = Math.Max(0, FirstVisibleLine - lineCount)
            };
        }
    }

    private sealed class RichEditWindow : NativeWindow
    {
        private NativeRichEditOutput _owner;

        public RichEditWindow(NativeRichEditOutput owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// For WM_GETDLGCODE, the default answer gets DLGC_WANTALLKEYS added so keys are delivered
        /// to the child. A Tab WM_KEYDOWN never reaches the edit control and is raised as
        /// TabRequested instead. WM_SETFOCUS is processed normally first and then raises
        /// NativeFocused.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WmGetDlgCode)
            {
                base.WndProc(ref message);
                message.Result = (nint)(message.Result.ToInt64() | DlGcWantAllKeys);
                return;
            }

            if (message.Msg == WmKeyDown &&
                message.WParam.ToInt32() == VkTab)
            {
                _owner.HandleTab();
                return;
            }

            base.WndProc(ref message);

            if (message.Msg == WmSetFocus)
            {
                _owner.HandleNativeFocus();
            }
        }
    }

    /// <summary>
    /// Selection range for EM_EXGETSEL and EM_EXSETSEL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CharacterRange
    {
        public int Minimum;
        public int Maximum;
    }

    /// <summary>
    /// Options passed by reference as the wParam of EM_GETTEXTLENGTHEX.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TextLengthOptions
    {
        public uint Flags;
        public uint CodePage;
    }

    /// <summary>
    /// Size must be set before GetScrollInfo, which fills only the fields that Mask requests.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ScrollInfo
    {
        public uint Size;
        public uint Mask;
        public int Minimum;
        public int Maximum;
        public uint Page;
        public int Position;
        public int TrackPosition;
    }

    /// <summary>
    /// Size comes from Marshal.SizeOf, so adding, removing or reordering fields changes what the
    /// control reads. FaceName marshals as a fixed buffer of 32 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode, Pack = 4)]
    private struct CharFormat2
    {
        public uint Size;
        public uint Mask;
        public uint Effects;
        public int Height;
        public int Offset;
        public int TextColor;
        public byte CharSet;
        public byte PitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FaceName;
        public ushort Weight;
        public short Spacing;
        public int BackColor;
        public int LocaleId;
        public uint Reserved;
        public short Style;
        public ushort Kerning;
        public byte UnderlineType;
        public byte Animation;
        public byte RevisionAuthor;
        public byte ReservedByte;
    }
}
