using System;
using System.Collections.Generic;
using System.Linq;
using Dravonor.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.System;
#endif

namespace Dravonor.App;

sealed partial class TerminalCanvas : GraphicsView, IDrawable
{
    Color defaultForeground;
    Color defaultBackground;
    readonly IFont regular;
    readonly IFont bold;
    readonly IFont italic;
    readonly IFont boldItalic;
    IDispatcherTimer? blinkTimer;
    bool cursorAnimationActive;
    bool cursorPhase = true;
    public bool CursorAnimationActive
    {
        get => cursorAnimationActive;
        set
        {
            if (cursorAnimationActive == value)
                return;
            cursorAnimationActive = value;
            cursorPhase = true;
            UpdateCursorTimer();
            Invalidate();
        }
    }
    TerminalScreenSnapshot? screen;
    // Every pointer target that cached a hyperlink bumps this whenever its
    // displayed frame changes. A request records a snapshot and must prove its
    // live projection owns the same link before the hosting shell can yield.
    long linkFrameVersion;
    IReadOnlyDictionary<long, TerminalHyperlink>? heldLinks;
    long heldLinkEpoch;
    public event Action? LinkUnavailable;
    public event Action<TerminalLinkRequest>? LinkRequested;
    /// <summary>
    /// Valid only while the canvas is loaded, attached and visible, the frame version is unchanged,
    /// and both the held and the live maps map the id to the same link under the same epoch.
    /// </summary>
    public bool IsCurrentLink(TerminalLinkRequest request)
    {
        if (!IsLoaded || Handler is null || !IsVisible
            || request.FrameVersion != linkFrameVersion)
            return false;
        // While paused, the held map must agree with the live screen too, so a link that has since
        // been replaced live is refused even though it is still drawn.
        var links = selectionFrame is null
            ? screen?.Hyperlinks : heldLinks;
        return links is not null
            && links.TryGetValue(request.LinkId, out var held)
            && held == request.Link
            && screen is not null
            && screen.HyperlinkEpoch == request.SourceEpoch
            && screen.Hyperlinks.TryGetValue(request.LinkId, out var live)
            && live == request.Link;
    }
    TerminalLinkRequest? TryLinkAtCell(int row, int column)
    {
        if (screen is null || row < 0 || column < 0 || column >= screen.Columns)
            return null;
        IReadOnlyList<TerminalCell> cells;
        if (selectionFrame is { } heldFrame)
        {
            var index = row - heldFrame.FirstRow;
            if (index < 0 || index >= heldFrame.Rows.Count)
                return null;
            cells = heldFrame.Rows[index];
        }
        else
        {
            // Rows count scrollback first and then live lines, so row history.Count is live line
            // 0.
            if (row >= history.Count + screen.Rows)
                return null;
            cells = row < history.Count ? history[row] : screen.Lines[row - history.Count];
        }
        if (column >= cells.Count)
            return null;
        // Continuation occupancy owns a link as tightly as the glyph: a
        // wide glyph's second cell must not open nothing.
        if (cells[column].Width == 0 && column > 0)
            column--;
        var id = cells[column].HyperlinkId;
        var links = selectionFrame is null ? screen.Hyperlinks : heldLinks;
        if (id <= 0 || links is null
            || !links.TryGetValue(id, out var link))
            return null;
        return new TerminalLinkRequest(
            link, linkFrameVersion, row, column, id,
            selectionFrame is null ? screen.HyperlinkEpoch : heldLinkEpoch);
    }
    bool HasLink(TerminalCell cell)
    {
        if (cell.HyperlinkId <= 0)
            return false;
        var links = selectionFrame is null ? screen?.Hyperlinks : heldLinks;
        return links is not null && links.ContainsKey(cell.HyperlinkId);
    }
    public TerminalHistoryProjection? HistoryProjection => history as TerminalHistoryProjection;
    public bool IsSelectionPaused => selectionFrame is not null;
    public event Action? SelectionPauseChanged;
    public void ResumeSelection() => ClearSelection();
    public TerminalInputModes InputModes
    {
        get => inputModes;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // A change in tracking mode or encoding drops any in-flight remote pointer and queued
            // samples that the old mode produced.
            if (inputModes.MouseTracking != value.MouseTracking
                || inputModes.SgrMouse != value.SgrMouse)
                ResetMouseTracking();
            inputModes = value;
        }
    }
    public event Action<TerminalInput.Mouse>? MouseInput
    {
        add => mouseInput += value;
        remove => mouseInput -= value;
    }

    /// Retires any remote-pointer sample still in the latency buffer, along
    /// with the wheel remainder, without committing a selection drag.
    public void RetirePendingMouseMotion()
    {
        CancelPendingMotion();
        wheel.Reset();
    }
    public event Action? SelectionChanged;
    public event Action? SelectionFinished;
    void FinishSelection() => SelectionFinished?.Invoke();
    public bool HasSelection => selection?.HasSelection ?? false;
    public string CopySelection() => selection?.CopyText() ?? string.Empty;
    public void ClearSelection()
    {
        // Bumping the version voids every link request recorded against the frame that is being
        // released.
        linkFrameVersion++;
        heldLinks = null;
        StopLinkPointer();
        // Native pointer capture is released independently of the render
        // tree's visibility tracking, so it must always fall with the
        // selection even when this canvas is already off-screen.
        StopPointer();
        // Read before selectionFrame is cleared; only leaving a paused state needs the extent
        // recomputed, the blink restarted and the pause listeners told.
        var wasPaused = IsSelectionPaused;
        selectionFrame = null;
        selection = null;
        if (wasPaused)
        {
            UpdateExtent();
            UpdateCursorTimer();
            SelectionPauseChanged?.Invoke();
        }
        SelectionChanged?.Invoke();
        Invalidate();
    }
    public TerminalViewportLayout ViewportLayout { get; private set; } =
        TerminalViewportGeometry.Calculate(80, 24, 8.5, 18, 0, 0, 0, 0);
    public event Action? ViewportLayoutChanged;
    public float CellWidth { get; private set; } = 8.5f;
    public float CellHeight { get; private set; } = 18;
    public float TextSize => fontSize;
    public event Action? CellMetricsChanged;

    float textTop;
    float textHeight;
    double rasterScale = 1;
#if WINDOWS
    XamlRoot? observedXamlRoot;
#endif

    public TerminalCanvas()
    {
        var family = DeviceInfo.Platform == DevicePlatform.WinUI
            ? "Consolas"
            : DeviceInfo.Platform == DevicePlatform.Android
                ? "monospace"
                : "Menlo";
        regular = new Microsoft.Maui.Graphics.Font(family, 400, FontStyleType.Normal);
        bold = new Microsoft.Maui.Graphics.Font(family, 700, FontStyleType.Normal);
        italic = new Microsoft.Maui.Graphics.Font(family, 400, FontStyleType.Italic);
        boldItalic = new Microsoft.Maui.Graphics.Font(family, 700, FontStyleType.Italic);
        Loaded += (_, _) => UpdateCursorTimer();
        Unloaded += (_, _) =>
        {
            ClearSelection();
            StopCursorTimer();
        };
        HandlerChanging += (_, _) =>
        {
            ClearSelection();
            StopCursorTimer();
        };
        HandlerChanged += (_, _) => UpdateCursorTimer();
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(IsVisible))
                return;
            // A hidden pane must not keep a native pointer capture.
            if (!IsVisible)
                ClearSelection();
            UpdateCursorTimer();
        };
        Drawable = this;
        WidthRequest = 0;
        HeightRequest = 0;
        HandlerChanging += (_, _) => DetachSelection();
        HandlerChanged += (_, _) => AttachSelection();
        Loaded += (_, _) => AttachSelection();
        Unloaded += (_, _) => DetachSelection();
        BackgroundColor = defaultBackground;
        HorizontalOptions = LayoutOptions.Start;
        VerticalOptions = LayoutOptions.Start;
        ToolTipProperties.SetText(this,
            "Hold Ctrl and click an underlined link to review its address. " +
            "For mouse-enabled terminal apps, hold Ctrl+Shift. Hold Shift to select text or scroll locally.");
        SemanticProperties.SetDescription(this,
            "SSH terminal screen. On Windows, Control-click an underlined link to review its address; use Control Shift click when the application enables mouse reporting. Mouse-enabled applications receive mouse input only in this terminal. On Windows, hold Shift to drag visible text or scroll locally; choose Copy selection or Control Shift C. Selection holds the visible frame while output continues. Copy keeps it held; Resume or Escape returns to live output. Use Find / copy output for retained text.");
    }

    public void SetTheme(string theme)
    {
        (defaultForeground, defaultBackground) = theme switch
        {
            "light" => (Color.FromArgb("17212E"), Color.FromArgb("F5F7FA")),
            "amber" => (Color.FromArgb("FFD166"), Color.FromArgb("17120A")),
            _ => (Color.FromArgb("DBE8F4"), Color.FromArgb("081321")),
        };
        BackgroundColor = defaultBackground;
        Invalidate();
    }

    float fontSize;
    bool measured;
    int fontVersion;

    public void SetTextSize(int size)
    {
        linkFrameVersion++;
        // A remote mouse sample holds byte-sampled cell geometry; a font scale
        // change re-derives geometry, so retire it and the wheel remainder
        // rather than report into a layout that has since moved.
        ResetMouseTracking();
        ClearSelection();
        fontSize = size;
        // The version lets a measurement dispatched for the old size detect that it is stale and
        // skip its update.
        fontVersion++;
        measured = false;
        // Cells scale linearly from 8.5 by 18 at size 14; size 28 gives 17 by 36. Draw replaces
        // these with measured metrics once the font is measured.
        CellWidth = 8.5f * size / 14;
        CellHeight = 18f * size / 14;
        UpdateExtent();
        Invalidate();
    }

    IReadOnlyList<IReadOnlyList<TerminalCell>> history = [];
    TerminalTextSelection? selection;
    TerminalSelectionFrame? selectionFrame;
    double selectionViewportTop;
    int selectionFirstRow;
    TerminalInputModes inputModes = TerminalInputModes.Default;
    Action<TerminalInput.Mouse>? mouseInput;
    int selectionRows;
#if WINDOWS
    UIElement? native;
#endif
    uint? pointerId;
    uint? linkPointerId;
    uint? remotePointerId;
    // One dispatcher tick after the most recent remote pointer sample.
    IDispatcherTimer? motionTimer;
    int remoteButton;
    (int X, int Y)? lastRemoteCell;
    readonly TerminalMouseWheelAccumulator wheel = new();
    readonly TerminalMouseMotionCoalescer motion = new();

    public void SetSnapshot(TerminalScreenSnapshot snapshot,
                            IReadOnlyList<IReadOnlyList<TerminalCell>> scrollback)
    {
        // A changed hyperlink namespace, or a change in the (rows, columns,
        // mode) pipeline frame that caches links for pointer actions, retires
        // the preview before this snapshot becomes current.
        if (screen?.Columns != snapshot.Columns || screen?.Rows != snapshot.Rows
            || screen?.IsAlternateScreen != snapshot.IsAlternateScreen
            || screen?.HyperlinkEpoch != snapshot.HyperlinkEpoch)
            linkFrameVersion++;
        // The alternate screen has no scrollback, so history is treated as empty there; this count
        // matches what history becomes below.
        var historyCount = snapshot.IsAlternateScreen ? 0 : scrollback.Count;
        // Retire cross-frame wheel state on the same transition: the history
        // allocation can stay constant while the snapshot's columns, rows,
        // content, or screen mode changes underneath a queued wheel episode.
        if (screen?.Columns != snapshot.Columns || screen?.Rows != snapshot.Rows
            || history.Count != historyCount
            || screen?.IsAlternateScreen != snapshot.IsAlternateScreen)
        {
            CancelPendingMotion();
            wheel.Reset();
        }
        // A paused frame survives new content, but not a new grid shape, a screen switch or a new
        // hyperlink namespace, since its cells and link ids would no longer line up.
        if (IsSelectionPaused
            && (screen?.Columns != snapshot.Columns || screen?.Rows != snapshot.Rows
                || screen?.IsAlternateScreen != snapshot.IsAlternateScreen
                || screen?.HyperlinkEpoch != snapshot.HyperlinkEpoch))
            ClearSelection();
        screen = snapshot;
        history = snapshot.IsAlternateScreen ? [] : scrollback;
        // While paused, the extent stays at the frozen frame so the layout does not shift under
        // the selection.
        if (!IsSelectionPaused)
            UpdateExtent();
        UpdateCursorTimer();
        Invalidate();
    }

    public void SetViewport(double left, double top, double width, double height)
    {
        // NaN, infinity and negative values all become 0, so the geometry never holds a non-finite
        // origin or size.
        left = Math.Max(0, double.IsFinite(left) ? left : 0);
        top = Math.Max(0, double.IsFinite(top) ? top : 0);
        width = Math.Max(0, double.IsFinite(width) ? width : 0);
        height = Math.Max(0, double.IsFinite(height) ? height : 0);
        if (left != viewportLeft || top != viewportTop
            || width != viewportWidth || height != viewportHeight)
        {
            // Any scroll, pan, or resize moves the hit-test geometry, so
            // no request can outlive an unread layout change.
            linkFrameVersion++;
            CancelPendingMotion();
            wheel.Reset();
            // Only a size change drops the selection; a pure scroll keeps the frozen frame, which
            // is drawn at its own top.
            if (width != viewportWidth || height != viewportHeight)
                ClearSelection();
        }
        viewportLeft = left;
        viewportTop = top;
        viewportWidth = width;
        viewportHeight = height;
        RecomputeLayout();
        UpdateCursorTimer();
        Invalidate();
    }
    double viewportLeft;
    double viewportTop;
    double viewportWidth;
    double viewportHeight;
    int extentColumns;
    int extentRows;
    void UpdateExtent()
    {
        if (!IsSelectionPaused)
        {
            extentColumns = screen?.Columns ?? 80;
            extentRows = history.Count + (screen?.Rows ?? 24);
        }
        RecomputeLayout();
    }
    void RecomputeLayout()
    {
        var layout = TerminalViewportGeometry.Calculate(
            extentColumns, extentRows,
            CellWidth, CellHeight,
            viewportWidth, viewportHeight,
            viewportLeft, viewportTop);
        // A new horizontal origin moves text-cell identity independently of
        // the native surface. Invalidate may lag, so no old frame may act.
        if (viewportLeft != layout.OffsetX || viewportTop != layout.OffsetY)
        {
            linkFrameVersion++;
            CancelPendingMotion();
            wheel.Reset();
        }
        viewportLeft = layout.OffsetX;
        viewportTop = layout.OffsetY;
        // Layout listeners and size requests fire only on a real change.
        if (layout == ViewportLayout)
            return;
        ViewportLayout = layout;
        WidthRequest = layout.SurfaceWidth;
        HeightRequest = layout.SurfaceHeight;
        ViewportLayoutChanged?.Invoke();
    }
    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        float LocalX(int column)
            => (float)((double)column * CellWidth - viewportLeft);
        float LocalY(int row) => (float)((double)row * CellHeight
            - (IsSelectionPaused ? selectionViewportTop : viewportTop));
        // Text can clear its advance while still painting outside a CJK glyph
        // fallback, so measure the built bold face along with the base face.
        if (!measured && !IsSelectionPaused)
        {
            // Ten glyphs are measured and divided by 10 to average out per-glyph rounding. The
            // wider of regular and bold sets the cell so bold text fits the advance.
            var regularWidth = canvas.GetStringSize("MMMMMMMMMM", regular, fontSize);
            var boldWidth = canvas.GetStringSize("MMMMMMMMMM", bold, fontSize);
            // A zero or non-finite measure leaves measured false, so a later Draw tries again.
            if (float.IsFinite(regularWidth.Width) && float.IsFinite(regularWidth.Height)
                && float.IsFinite(boldWidth.Width) && float.IsFinite(boldWidth.Height)
                && regularWidth.Width > 0 && regularWidth.Height > 0)
            {
                CancelPendingMotion();
                wheel.Reset();
                var metrics = TerminalCellMetrics.Measure(
                    Math.Max(regularWidth.Width, boldWidth.Width) / 10,
                    regularWidth.Height, boldWidth.Height, fontSize, rasterScale);
                CellWidth = (float)metrics.Width;
                CellHeight = (float)metrics.Height;
                textTop = (float)metrics.TextTop;
                textHeight = (float)metrics.TextHeight;
                measured = true;
                linkFrameVersion++;
                var version = fontVersion;
                // The extent and listeners update after this draw pass, not during it; the version
                // check drops the work if the text size changed in the meantime.
                Dispatcher.Dispatch(() =>
                {
                    if (version != fontVersion)
                        return;
                    UpdateExtent();
                    CellMetricsChanged?.Invoke();
                    Invalidate();
                });
            }
        }
        Color Background(TerminalCell value) => ColorOf(
            value.Style.Inverse ? value.Style.Foreground : value.Style.Background,
            value.Style.Inverse ? defaultForeground : defaultBackground);
        if (screen is null || ViewportLayout.SurfaceWidth <= 0 || ViewportLayout.SurfaceHeight <= 0)
            return;
        var surfaceHeight = (float)ViewportLayout.SurfaceHeight;
        canvas.SaveState();
        canvas.ClipRectangle(0, 0, (float)ViewportLayout.SurfaceWidth, surfaceHeight);
        canvas.FillColor = defaultBackground;
        canvas.FillRectangle(0, 0, (float)ViewportLayout.SurfaceWidth, surfaceHeight);

        canvas.FontSize = fontSize;
        // A paused frame draws exactly its frozen rows. Otherwise the visible rows come from the
        // scroll offset, capped at the total row count.
        var first = selectionFrame?.FirstRow
            ?? Math.Max(0, (int)Math.Floor(viewportTop / CellHeight));
        var last = selectionFrame is { } heldFrame
            ? heldFrame.FirstRow + heldFrame.Rows.Count
            : Math.Min(history.Count + screen.Rows,
                (int)Math.Ceiling((viewportTop + viewportHeight) / CellHeight));
        var left = Math.Max(0, (int)Math.Floor(viewportLeft / CellWidth));
        var horizontalLast = Math.Min(screen.Columns,
            (int)Math.Ceiling((viewportLeft + ViewportLayout.SurfaceWidth) / CellWidth));
        for (var row = first; row < last; row++)
        {
            IReadOnlyList<TerminalCell> cells = selectionFrame is { } frame
                ? frame.Rows[row - frame.FirstRow]
                : row < history.Count ? history[row] : screen.Lines[row - history.Count];
            var y = LocalY(row);
            for (var column = left; column < Math.Min(cells.Count, horizontalLast);)
            {
                // Cells with no explicit background and no inverse show the cleared default fill;
                // neighbouring cells of the same effective colour are merged into one rectangle.
                if (!cells[column].Style.Inverse && cells[column].Style.Background is null)
                {
                    column++;
                    continue;
                }
                var color = Background(cells[column]);
                var end = column + 1;
                while (end < Math.Min(cells.Count, horizontalLast)
                       && Background(cells[end]).Equals(color))
                    end++;
                canvas.FillColor = color;
                canvas.FillRectangle(LocalX(column), y, (end - column) * CellWidth, CellHeight);
                column = end;
            }
            if (selection is not null)
            {
                // Selection rows are relative to selectionFirstRow, the first row of the frame.
                canvas.FillColor = Color.FromArgb("41658A");
                for (var column = left; column < horizontalLast; column++)
                    if (selection.Contains(row - selectionFirstRow, column))
                        canvas.FillRectangle(LocalX(column), y, CellWidth, CellHeight);
            }
            // Start before a continuation column so wide glyph clipping is
            // identical across panes, viewports, and host drawing order.
            for (var column = left > 0 && left < cells.Count && cells[left].Width == 0
                     ? left - 1 : left;
                 column < Math.Min(cells.Count, horizontalLast); column++)
            {
                var cell = cells[column];
                if (cell.Width == 0)
                    continue;
                var foreground = EffectiveForeground(cell.Style);
                var x = LocalX(column);
                var advance = CellWidth * Math.Max(1, cell.Width);
                var paintsBorder = false;
                if (!string.IsNullOrEmpty(cell.Text) && cell.Text != " ")
                {
                    canvas.Font = FontOf(cell.Style);
                    canvas.FontColor = foreground;
                    if (cell.Style.Italic)
                    {
                        // Oblique overhang belongs to this logical cell's
                        // advance only. Only slanted glyphs pay for this
                        // state transition.
                        canvas.SaveState();
                        canvas.ClipRectangle(x, y, advance, CellHeight);
                    }
                    paintsBorder = DrawBorder(canvas, cell.Text, cell.Width, x, y, advance, foreground);
                    if (!paintsBorder)
                        canvas.DrawString(cell.Text, x, y + textTop, advance,
                            textHeight, Microsoft.Maui.Graphics.HorizontalAlignment.Left,
                            Microsoft.Maui.Graphics.VerticalAlignment.Top);
                    if (cell.Style.Italic)
                        canvas.RestoreState();
                }
                // Linked cells are always underlined, whether or not they carry an underline
                // style.
                if (cell.Style.Underline || HasLink(cell) || cell.Style.StrikeThrough)
                {
                    canvas.StrokeColor = foreground;
                    canvas.StrokeSize = 1;
                    if (cell.Style.Underline || HasLink(cell))
                        canvas.DrawLine(x, y + CellHeight - 2, x + advance, y + CellHeight - 2);
                    if (cell.Style.StrikeThrough)
                        canvas.DrawLine(x, y + CellHeight * 0.52f, x + advance, y + CellHeight * 0.52f);
                }
            }
        }
        // No cursor is drawn on a paused frame; with animation on, a blinking cursor shows only in
        // the on phase.
        if (!IsSelectionPaused && screen.CursorVisible
            && (!cursorAnimationActive || !screen.CursorBlink || cursorPhase))
        {
            var cursorY = LocalY(history.Count + screen.CursorRow);
            if (cursorY + CellHeight >= 0 && cursorY < surfaceHeight)
            {
                var cursorX = LocalX(screen.CursorColumn);
                canvas.StrokeColor = defaultForeground;
                canvas.FillColor = defaultForeground;
                canvas.StrokeSize = 1;
                if (screen.CursorShape == TerminalCursorShape.Underline)
                    canvas.FillRectangle(cursorX, cursorY + CellHeight - 2, CellWidth, 2);
                else if (screen.CursorShape == TerminalCursorShape.Bar)
                    canvas.FillRectangle(cursorX, cursorY, Math.Min(2, CellWidth), CellHeight);
                else if (!cursorAnimationActive)
                    // Static cursors keep the frame outline. Only an animated
                    // cursor draws the filled, inverted glyph.
                    canvas.DrawRectangle(
                        cursorX + 0.5f, cursorY + 0.5f,
                        CellWidth - 1, CellHeight - 1);
                else
                {
                    // The cursor's glyph is drawn inverted over the block; a cursor on a
                    // continuation cell uses the wide glyph to its left.
                    var cells = screen.Lines[screen.CursorRow];
                    var cursorColumn = screen.CursorColumn;
                    if (cells[cursorColumn].Width == 0 && cursorColumn > 0)
                        cursorColumn--;
                    var glyph = cells[cursorColumn];
                    canvas.FillColor = EffectiveForeground(glyph.Style);
                    canvas.FillRectangle(cursorX, cursorY, CellWidth, CellHeight);
                    // The filled block is one-cell rectangular while its
                    // glyph is not (a ligating or synthesized-oblique
                    // inverted glyph): clip the loaded-font outlines to
                    // the cell.
                    canvas.SaveState();
                    canvas.ClipRectangle(cursorX, cursorY, CellWidth, CellHeight);
                    canvas.Font = FontOf(glyph.Style);
                    canvas.FontColor = EffectiveBackground(glyph.Style);
                    var pairWidth = CellWidth * Math.Max(1, glyph.Width);
                    if (!DrawBorder(canvas, glyph.Text, glyph.Width, LocalX(cursorColumn),
                        cursorY, pairWidth, EffectiveBackground(glyph.Style)))
                        canvas.DrawString(glyph.Text, LocalX(cursorColumn), cursorY + textTop,
                            pairWidth, textHeight, Microsoft.Maui.Graphics.HorizontalAlignment.Left,
                            Microsoft.Maui.Graphics.VerticalAlignment.Top);
                    canvas.StrokeColor = EffectiveBackground(glyph.Style);
                    if (glyph.Style.Underline || HasLink(glyph))
                        canvas.DrawLine(cursorX, cursorY + CellHeight - 2, cursorX + CellWidth,
                            cursorY + CellHeight - 2);
                    if (glyph.Style.StrikeThrough)
                        canvas.DrawLine(cursorX, cursorY + CellHeight * 0.52f, cursorX + CellWidth,
                            cursorY + CellHeight * 0.52f);
                    canvas.RestoreState();
                }
            }
        }
        canvas.RestoreState();
    }
    /// Draws a single-cell line-drawing character as filled arms. Returns
    /// false when the text is not line-drawing or spans more than one cell,
    /// so the caller draws ordinary glyph-font text.
    bool DrawBorder(ICanvas canvas, string text, int cells, float x, float y,
                    float width, Color color)
    {
        // Local helper that fills a rectangle from the line-drawing layout.
        void Fill(TerminalLineRect rect)
            => canvas.FillRectangle((float)rect.X, (float)rect.Y,
                (float)rect.Width, (float)rect.Height);
        // Only single-cell line-drawing characters are drawn as arms; anything else returns false
        // so the caller draws text.
        if (cells != 1 || !TerminalLineDrawing.TryGet(text, out var arms, out var vertical))
            return false;
        // Arms extend to the shared seam in each direction so every
        // branch meets its neighbours; geometry mirrors the renderer.
        var layout = TerminalLineDrawing.Layout(x, y, width, CellHeight, rasterScale, vertical);
        canvas.FillColor = color;
        if (arms.HasFlag(TerminalLineArms.Left))
            Fill(layout.Left);
        if (arms.HasFlag(TerminalLineArms.Right))
            Fill(layout.Right);
        if (arms.HasFlag(TerminalLineArms.Up))
            Fill(layout.Up);
        if (arms.HasFlag(TerminalLineArms.Down))
            Fill(layout.Down);
        return true;
    }
    IFont FontOf(TerminalStyle style)
        => style.Italic ? style.Bold ? boldItalic : italic : style.Bold ? bold : regular;
    Color EffectiveBackground(TerminalStyle style) => ColorOf(
        style.Inverse ? style.Foreground : style.Background,
        style.Inverse ? defaultForeground : defaultBackground);
    Color EffectiveForeground(TerminalStyle style)
    {
        var foreground = ColorOf(
            style.Inverse ? style.Background : style.Foreground,
            style.Inverse ? defaultBackground : defaultForeground);
        if (!style.Faint)
            return foreground;
        // Faint is "decreased intensity" on the rendered pair. Blend toward the
        // effective background, carrying colour through inverse rendering
        // instead of trusting cell.Background.
        var background = EffectiveBackground(style);
        // Each channel is the mean of foreground and background; black on white gives mid grey
        // 0.5. Alpha comes from the foreground.
        return new Color(
            (foreground.Red + background.Red) / 2,
            (foreground.Green + background.Green) / 2,
            (foreground.Blue + background.Blue) / 2,
            foreground.Alpha);
    }
    // The blink timer runs only for a live, visible, loaded canvas whose
    // blinking cursor lies inside the current viewport.
    bool CanBlink =>
        !IsSelectionPaused
        && cursorAnimationActive
        && IsLoaded
        && Handler is not null
        && IsVisible
        && screen is { CursorVisible: true }
        && screen.CursorBlink
        && viewportHeight > 0
        // The cursor row/column are in scrollback plus viewport cell space.
        // Off-screen rows are clipped by Draw and need no timer work.
        && ((history.Count + screen.CursorRow + 1) * CellHeight > viewportTop)
        && ((history.Count + screen.CursorRow) * CellHeight <
            viewportTop + viewportHeight)
        && (screen.CursorColumn + 1) * CellWidth > viewportLeft
        && screen.CursorColumn * CellWidth < viewportLeft + viewportWidth;

    void UpdateCursorTimer()
    {
        if (!CanBlink)
        {
            StopCursorTimer();
            return;
        }
        if (blinkTimer is null)
        {
            blinkTimer = Dispatcher.CreateTimer();
            blinkTimer.Interval = TimeSpan.FromMilliseconds(500);
            // The handler is attached once, when the timer is created; later calls only restart
            // it, so ticks never double up.
            blinkTimer.Tick += (_, _) =>
            {
                if (!CanBlink)
                {
                    StopCursorTimer();
                    Invalidate();
                    return;
                }
                cursorPhase = !cursorPhase;
                Invalidate();
            };
        }
        if (!blinkTimer.IsRunning)
            blinkTimer.Start();
    }
    /// <summary>
    /// Resetting the phase makes the cursor visible the moment blinking resumes.
    /// </summary>
    void StopCursorTimer()
    {
        blinkTimer?.Stop();
        cursorPhase = true;
    }

#if WINDOWS
    /// <summary>
    /// Runs from both Loaded and HandlerChanged. The root subscription follows the current
    /// XamlRoot, and native handlers are attached only once per platform view.
    /// </summary>
    void AttachSelection()
    {
        if (Handler?.PlatformView is not UIElement element)
            return;
        var root = element.XamlRoot;
        if (!ReferenceEquals(root, observedXamlRoot))
        {
            if (observedXamlRoot is not null)
                observedXamlRoot.Changed -= RasterScaleChanged;
            observedXamlRoot = root;
            if (observedXamlRoot is not null)
                observedXamlRoot.Changed += RasterScaleChanged;
            UpdateRasterScale();
        }
        if (native is not null)
            return;
        native = element;
        native.PointerPressed += SelectionPressed;
        native.PointerMoved += SelectionMoved;
        native.PointerReleased += SelectionReleased;
        native.PointerCanceled += SelectionCanceled;
        native.PointerCaptureLost += SelectionCanceled;
        native.PointerWheelChanged += RemoteWheel;
        native.PointerExited += RemoteExited;
    }

    void RasterScaleChanged(XamlRoot sender, XamlRootChangedEventArgs args)
        => UpdateRasterScale();

    /// <summary>
    /// A DPI change changes the metrics, so the current size is reapplied to force remeasurement
    /// and discard stale geometry.
    /// </summary>
    void UpdateRasterScale()
    {
        var scale = TerminalLineDrawing.NormalizeDensity(observedXamlRoot?.RasterizationScale ?? 1);
        if (Math.Abs(scale - rasterScale) < .0001)
            return;
        rasterScale = scale;
        SetTextSize((int)fontSize);
    }

    /// <summary>
    /// Drops the root subscription, all pointer states and the motion timer before unhooking, so no
    /// handler outlives the platform view.
    /// </summary>
    void DetachSelection()
    {
        if (observedXamlRoot is not null)
            observedXamlRoot.Changed -= RasterScaleChanged;
        observedXamlRoot = null;
        StopLinkPointer();
        ResetMouseTracking();
        if (motionTimer is not null)
        {
            motionTimer.Tick -= FlushRemoteMotion;
            motionTimer = null;
        }
        ClearSelection();
        if (native is null)
            return;
        native.PointerPressed -= SelectionPressed;
        native.PointerMoved -= SelectionMoved;
        native.PointerReleased -= SelectionReleased;
        native.PointerCanceled -= SelectionCanceled;
        native.PointerCaptureLost -= SelectionCanceled;
        native.PointerWheelChanged -= RemoteWheel;
        native.PointerExited -= RemoteExited;
        native = null;
    }

    /// The native surface's last arrange inside its parent's content area and
    /// the parent's current frame. When these disagree a stale surface still
    /// receives pointer events but the derived geometry is discarded, so a
    /// pointer landing there could otherwise select text whose frame is not
    /// the one on screen.
    bool PointerGeometryReady
    {
        get
        {
            if (native is not FrameworkElement element
                || !element.IsLoaded || Parent is not VisualElement parent
                || parent.Handler?.PlatformView is not UIElement content)
                return false;
            try
            {
                var position = element.TransformToVisual(content)
                    .TransformPoint(new Windows.Foundation.Point(0, 0));
                return ViewportLayout.IsArranged(
                    position.X, position.Y, element.ActualWidth, element.ActualHeight);
            }
            catch (Exception exception) when (
                exception is ArgumentException or InvalidOperationException
                or System.Runtime.InteropServices.COMException)
            {
                // The visual tree moved underneath the query; unresolvable
                // geometry is not a reason to crash a foreground pointer event.
                return false;
            }
        }
    }

    /// <summary>
    /// Only mouse pointers are checked against the arrangement; other device types pass through to
    /// handlers that ignore them.
    /// </summary>
    bool SuppressUnarrangedPointer(PointerRoutedEventArgs args)
    {
        if (args.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Mouse
            || PointerGeometryReady)
            return false;
        // A queued remote sample belongs to an arrangement that has since
        // moved, so even an already-sent pointer must not release one derived
        // from this unresolvable layout.
        CancelPendingMotion();
        wheel.Reset();
        args.Handled = true;
        return true;
    }

    void SelectionPressed(object? sender, PointerRoutedEventArgs args)
    {
        if (SuppressUnarrangedPointer(args))
            return;
        if (TryLinkPress(args))
            return;
        if (TryRemotePress(args))
            return;
        // A selection starts only with the left mouse button, with no other pointer active and a
        // nonempty viewport; below the size check also needs the frame to fit and capture to
        // succeed.
        if (screen is null || native is null || pointerId is not null || remotePointerId is not null || viewportHeight <= 0)
            return;
        var position = args.GetCurrentPoint(native);
        if (args.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Mouse
            || !position.Properties.IsLeftButtonPressed)
            return;
        var first = selectionFrame?.FirstRow
            ?? Math.Max(0, (int)Math.Floor(viewportTop / CellHeight));
        var last = selectionFrame is { } heldFrame
            ? heldFrame.FirstRow + heldFrame.Rows.Count
            : Math.Min(history.Count + screen.Rows,
                (int)Math.Ceiling((viewportTop + viewportHeight) / CellHeight));
        // A frame is at most 200 rows, and it starts only after capture is held, so its release is
        // guaranteed.
        if (last <= first || last - first > 200
            || !native.CapturePointer(args.Pointer))
            return;
        pointerId = args.Pointer.PointerId;
        // The first press freezes the visible rows and their link map. Later presses during the
        // pause reuse the same frame and only start a new range.
        if (selectionFrame is null)
        {
            var rows = Enumerable.Range(first, last - first)
                .Select(row => row < history.Count
                    ? history[row] : screen.Lines[row - history.Count])
                .ToArray();
            var continuation = rows
                .Select(row => row is TerminalHistoryRow
                    { IsSyntheticContinuation: true })
                .ToArray();
            selectionFrame = new TerminalSelectionFrame(
                rows, screen.Columns, first, continuation);
            heldLinks = screen.Hyperlinks;
            heldLinkEpoch = screen.HyperlinkEpoch;
            linkFrameVersion++;
            selectionViewportTop = viewportTop;
            // A remote prediction cannot survive this pause and must not
            // be retired by a later resume into an unrelated echo.
            ResetMouseTracking();
            StopCursorTimer();
            SelectionPauseChanged?.Invoke();
        }
        selectionFirstRow = first;
        selectionRows = selectionFrame.Rows.Count;
        selection = selectionFrame.Selection;
        selection.Begin(SelectionPosition(position.Position.X, position.Position.Y));
        SelectionChanged?.Invoke();
        Invalidate();
        args.Handled = true;
    }

    /// <summary>
    /// While paused, the hit point is moved back to the frozen scroll offset, then made relative to
    /// the frame's first row.
    /// </summary>
    TerminalCellPosition SelectionPosition(double x, double y) => TerminalTextSelection.HitTest(
        x + viewportLeft,
        y + viewportTop
            - (IsSelectionPaused ? viewportTop - selectionViewportTop : 0)
            - selectionFirstRow * CellHeight,
        CellWidth,
        CellHeight,
        selectionRows,
        screen!.Columns);

    void SelectionMoved(object? sender, PointerRoutedEventArgs args)
    {
        if (SuppressUnarrangedPointer(args))
            return;
        if (linkPointerId == args.Pointer.PointerId)
        {
            args.Handled = true;
            return;
        }
        if (TryRemoteMove(args))
            return;
        if (pointerId != args.Pointer.PointerId || selection is null || native is null)
            return;
        var position = args.GetCurrentPoint(native);
        selection.Extend(SelectionPosition(position.Position.X, position.Position.Y));
        Invalidate();
        args.Handled = true;
    }

    void SelectionReleased(object? sender, PointerRoutedEventArgs args)
    {
        // A stale pointer outside this layout still delivers release events
        // that carry a surface-local point valid only under the old frame:
        // releasing into selection completion or a remote mouse sample
        // would deliver cells from a layout that is no longer arranged,
        // so release all active state without using its geometry.
        if (SuppressUnarrangedPointer(args))
        {
            if (linkPointerId == args.Pointer.PointerId)
                StopLinkPointer();
            if (remotePointerId == args.Pointer.PointerId)
                EndRemotePointer(args.KeyModifiers, sendRelease: true);
            if (pointerId == args.Pointer.PointerId)
            {
                StopPointer();
                FinishSelection();
            }
            return;
        }
        if (linkPointerId == args.Pointer.PointerId)
        {
            StopLinkPointer();
            args.Handled = true;
            return;
        }
        if (remotePointerId == args.Pointer.PointerId)
        {
            if (native is not null)
            {
                var point = args.GetCurrentPoint(native);
                // A release that leaves the tracked button still down does not end the remote
                // drag; otherwise the final cell is refreshed before the release is sent.
                if (ButtonDown(point, remoteButton))
                    return;
                if (LiveCell(point.Position.X, point.Position.Y) is { } cell)
                    lastRemoteCell = cell;
            }
            EndRemotePointer(args.KeyModifiers, sendRelease: true);
            args.Handled = true;
            return;
        }
        if (pointerId != args.Pointer.PointerId)
            return;
        // The release point extends the selection one last time before capture is released.
        SelectionMoved(sender, args);
        StopPointer();
        FinishSelection();
        args.Handled = true;
    }

    void SelectionCanceled(object? sender, PointerRoutedEventArgs args)
    {
        if (linkPointerId == args.Pointer.PointerId)
        {
            StopLinkPointer();
            args.Handled = true;
            return;
        }
        if (remotePointerId == args.Pointer.PointerId)
        {
            EndRemotePointer(args.KeyModifiers, sendRelease: true);
            args.Handled = true;
            return;
        }
        if (pointerId != args.Pointer.PointerId)
            return;
        // A cancelled or lost local capture drops the selection entirely rather than keeping a
        // partial range.
        ClearSelection();
        args.Handled = true;
    }

    /// Ctrl+left activates a cached explicit target or never takes the
    /// press: an unannotated Ctrl press keeps drag-selection and remote
    /// mouse behind the modifier, with no matching release state.
    bool TryLinkPress(PointerRoutedEventArgs args)
    {
        if (SuppressUnarrangedPointer(args))
            return true;
        if (native is null || screen is null
            || pointerId is not null || remotePointerId is not null
            || args.Pointer.PointerDeviceType
                != Microsoft.UI.Input.PointerDeviceType.Mouse
            || (args.KeyModifiers & VirtualKeyModifiers.Control) == 0)
            return false;
        // With SGR mouse reporting on, a Ctrl click belongs to the remote program unless Shift is
        // also held, matching the Ctrl+Shift hint in the tooltip.
        if (inputModes.SgrMouse
            && inputModes.MouseTracking != TerminalMouseTracking.Off
            && !ShiftHeld(args.KeyModifiers))
            return false;
        var position = args.GetCurrentPoint(native);
        if (!position.Properties.IsLeftButtonPressed
            || position.Position.X < 0
            || position.Position.X >= ViewportLayout.SurfaceWidth
            || position.Position.Y < 0
            || position.Position.Y >= ViewportLayout.SurfaceHeight)
            return false;
        // When selection is paused the frame is drawn at selectionViewportTop, so the hit row is
        // taken from that frozen offset and not from the live scroll.
        var row = (int)Math.Floor((position.Position.Y + viewportTop
            - (IsSelectionPaused ? viewportTop - selectionViewportTop : 0))
            / CellHeight);
        var column = (int)Math.Floor((position.Position.X + viewportLeft)
            / CellWidth);
        var request = TryLinkAtCell(row, column);
        if (request is null)
            return false;
        // The pointer now serves the hyperlink; no remote byte, selection,
        // or queued motion belongs to it.
        CancelPendingMotion();
        wheel.Reset();
        args.Handled = true;
        // The press is handled even if capture fails, so it can't start a selection; no link
        // opens, because the release would have no owner.
        if (!native.CapturePointer(args.Pointer))
            return true;
        linkPointerId = args.Pointer.PointerId;
        // The request is checked at once against the live frame; a link that is cached but no
        // longer live raises LinkUnavailable instead of opening.
        if (IsCurrentLink(request))
            LinkRequested?.Invoke(request);
        else
            LinkUnavailable?.Invoke();
        return true;
    }
#else
    // Off Windows there is no native pointer surface to hook.
    void AttachSelection() { }
    void DetachSelection() { }
#endif

    void StopLinkPointer()
    {
        if (linkPointerId is null)
            return;
        linkPointerId = null;
#if WINDOWS
        native?.ReleasePointerCaptures();
#endif
    }

#if WINDOWS
    /// Whether remote protocol mouse currently applies at all: local selection
    /// is not paused and the connection negotiated SGR encoding with tracking on.
    /// Any violated predicate must leave the native pointer completely local.
    bool RemoteMouseEnabled
        => !IsSelectionPaused && inputModes.SgrMouse
           && inputModes.MouseTracking != TerminalMouseTracking.Off;
    static bool ShiftHeld(VirtualKeyModifiers modifiers) => (modifiers & VirtualKeyModifiers.Shift) != 0;

    /// One-based live-screen cell under a pointer point, or null outside the
    /// surface, outside the live screen, or when nothing is loaded.
    (int Column, int Row)? LiveCell(double x, double y)
    {
        if (screen is null || !double.IsFinite(x) || !double.IsFinite(y)
            || CellWidth <= 0
            || CellHeight <= 0 || x < 0 || x >= ViewportLayout.SurfaceWidth
            || y < 0 || y >= ViewportLayout.SurfaceHeight)
            return null;
        var column = (int)Math.Floor((x + viewportLeft) / CellWidth);
        var absoluteRow = (int)Math.Floor((y + viewportTop) / CellHeight);
        var row = absoluteRow - history.Count;
        if (row < 0 || row >= screen.Rows || column < 0 || column >= screen.Columns)
            return null;
        return (column + 1, row + 1);
    }

    // Button codes: 0 left, 1 middle, 2 right, 3 none.
    static bool ButtonDown(PointerPoint point, int button) => button switch
    {
        0 => point.Properties.IsLeftButtonPressed,
        1 => point.Properties.IsMiddleButtonPressed,
        2 => point.Properties.IsRightButtonPressed,
        _ => false,
    };

    /// <summary>
    /// Forwards only while remote mouse still applies, so a release or wheel click emitted after
    /// tracking was switched off or selection paused is silently dropped.
    /// </summary>
    void EmitMouse((int Column, int Row) cell, int button,
                   TerminalMouseAction action, VirtualKeyModifiers modifiers)
    {
        if (RemoteMouseEnabled)
            mouseInput?.Invoke(new TerminalInput.Mouse(
                cell.Column, cell.Row, button, action,
                ShiftHeld(modifiers),
                (modifiers & VirtualKeyModifiers.Menu) != 0,
                (modifiers & VirtualKeyModifiers.Control) != 0));
    }

    bool TryRemotePress(PointerRoutedEventArgs args)
    {
        if (SuppressUnarrangedPointer(args))
            return true;
        // Shift, an active local drag or link press, or a non-mouse device keeps the pointer
        // local, and any queued remote state from before is discarded.
        if (!RemoteMouseEnabled || ShiftHeld(args.KeyModifiers)
            || native is null || (pointerId is not null || linkPointerId is not null)
            || args.Pointer.PointerDeviceType
                != Microsoft.UI.Input.PointerDeviceType.Mouse)
        {
            CancelPendingMotion();
            wheel.Reset();
            return false;
        }
        // A second concurrent mouse press must not displace the single
        // captured pointer, or its button-release completeness is lost.
        if (remotePointerId is not null)
        {
            args.Handled = true;
            return true;
        }
        var position = args.GetCurrentPoint(native);
        if (LiveCell(position.Position.X, position.Position.Y) is not { } cell)
        {
            CancelPendingMotion();
            wheel.Reset();
            return false;
        }
        var button = position.Properties.IsLeftButtonPressed ? 0
            : position.Properties.IsMiddleButtonPressed ? 1
            : position.Properties.IsRightButtonPressed ? 2
            : 3;
        // Button 3 here means no recognised button is down, so the press stays local; a failed
        // capture also falls through, because without capture the release could be missed.
        if (button == 3 || !native.CapturePointer(args.Pointer))
            return false;
        // Entering remote reporting ends any local selection, so a paused frame and its held links
        // cannot coexist with a remote drag.
        ClearSelection();
        // A pointer entering mouse reporting abandons any pending posture; a
        // queued wheel remainder from before the switch must not leak across
        // it into fabricated scrolls when reporting later resumes.
        CancelPendingMotion();
        wheel.Reset();
        remotePointerId = args.Pointer.PointerId;
        remoteButton = button;
        lastRemoteCell = cell;
        // The clicked cell is now the latest reported pointer location, so a
        // held-button motion sample at that same cell is redundant.
        motion.MarkSent(MouseMessage(cell, button,
            TerminalMouseAction.Press, args.KeyModifiers));
        EmitMouse(cell, button, TerminalMouseAction.Press, args.KeyModifiers);
        args.Handled = true;
        return true;
    }

    bool TryRemoteMove(PointerRoutedEventArgs args)
    {
        if (SuppressUnarrangedPointer(args))
            return true;
        if (!RemoteMouseEnabled || ShiftHeld(args.KeyModifiers)
            || native is null || (pointerId is not null || linkPointerId is not null)
            || args.Pointer.PointerDeviceType
                != Microsoft.UI.Input.PointerDeviceType.Mouse)
        {
            CancelPendingMotion();
            wheel.Reset();
            return false;
        }
        var dragging = remotePointerId == args.Pointer.PointerId;
        // Another pointer is mid-drag, so this one's motion is left for the local handlers.
        if (remotePointerId is not null && !dragging)
            return false;
        var position = args.GetCurrentPoint(native);
        if (LiveCell(position.Position.X, position.Position.Y) is not { } cell)
        {
            CancelPendingMotion();
            wheel.Reset();
            return false;
        }
        lastRemoteCell = cell;
        // X10 has no motion reports, and CLICK reports only held-button
        // motion, so neither mode may receive hover inside the pane.
        if (inputModes.MouseTracking == TerminalMouseTracking.Buttons
            || (inputModes.MouseTracking == TerminalMouseTracking.Drag && !dragging))
        {
            CancelPendingMotion();
            return false;
        }
        // Intermediate samples are presentation state until the coalescing
        // boundary: source order is preserved and only one cell-change survives.
        var message = MouseMessage(
            cell,
            dragging ? remoteButton : 3,
            TerminalMouseAction.Move, args.KeyModifiers);
        // Offer returns false for a sample at the already-reported cell; a pending flush for a
        // newer cell still stands, so nothing new is scheduled.
        if (!motion.Offer(message))
        {
            // A same-cell sample: the scheduled flush owns any newer cell.
            motionTimer?.Stop();
        }
        else
        {
            if (motionTimer is null)
            {
                motionTimer = Dispatcher.CreateTimer();
                // A single-shot 16 ms tick, so at most about one motion report per display frame
                // reaches the remote, always the newest cell.
                motionTimer.Interval = TimeSpan.FromMilliseconds(16);
                motionTimer.IsRepeating = false;
                motionTimer.Tick += FlushRemoteMotion;
            }
            if (!motionTimer.IsRunning)
                motionTimer.Start();
        }
        args.Handled = true;
        return true;
    }

    static TerminalInput.Mouse MouseMessage(
        (int Column, int Row) cell, int button,
        TerminalMouseAction action, VirtualKeyModifiers modifiers)
        => new(cell.Column, cell.Row, button, action,
            ShiftHeld(modifiers),
            (modifiers & VirtualKeyModifiers.Menu) != 0,
            (modifiers & VirtualKeyModifiers.Control) != 0);
#endif

    void CancelPendingMotion()
    {
        motionTimer?.Stop();
        motion.Reset();
    }

    /// Drops the remote pointer, its queued motion and the wheel remainder.
    void ResetMouseTracking()
    {
        if (remotePointerId is not null)
        {
            remotePointerId = null;
#if WINDOWS
            native?.ReleasePointerCaptures();
#endif
        }
        // Button 3 means none.
        remoteButton = 3;
        lastRemoteCell = null;
        CancelPendingMotion();
        wheel.Reset();
    }

#if WINDOWS
    void FlushRemoteMotion(object? sender, EventArgs args)
    {
        motionTimer?.Stop();
        // Shift is read live at flush time rather than from the queued sample, because holding
        // Shift hands the pointer back to local selection and scrolling.
        var shiftDown = (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        if (!PointerGeometryReady || !RemoteMouseEnabled || shiftDown || native is null
            || pointerId is not null
            // Queued-but-unsent motion lapses when its mode no longer reports
            // it rather than replaying a stale button posture.
            || inputModes.MouseTracking == TerminalMouseTracking.Buttons
            || (inputModes.MouseTracking == TerminalMouseTracking.Drag
                && remotePointerId is null))
        {
            CancelPendingMotion();
            wheel.Reset();
            return;
        }
        // A pending sample whose button no longer matches the active pointer
        // posture is dropped rather than sent.
        var sample = motion.TakePending();
        if (sample is null)
            return;
        // Button 3 marks hover. A sample queued during a drag is dropped if the drag has ended,
        // and a hover sample is dropped if a drag has started.
        if (sample.Button != (remotePointerId is null ? 3 : remoteButton))
        {
            motion.Reset();
            return;
        }
        mouseInput?.Invoke(sample);
    }

    void RemoteExited(object? sender, PointerRoutedEventArgs args)
    {
        // Clean leave: no queued motion may name a button posture after the
        // pointer has left the surface.
        CancelPendingMotion();
        wheel.Reset();
    }

    void RemoteWheel(object? sender, PointerRoutedEventArgs args)
    {
        if (SuppressUnarrangedPointer(args))
            return;
        if (!RemoteMouseEnabled || ShiftHeld(args.KeyModifiers)
            || native is null || (pointerId is not null || linkPointerId is not null)
            || args.Pointer.PointerDeviceType
                != Microsoft.UI.Input.PointerDeviceType.Mouse)
        {
            CancelPendingMotion();
            wheel.Reset();
            return;
        }
        var position = args.GetCurrentPoint(native);
        // Horizontal wheel and positions outside the live screen are not reported, and they also
        // drop any partial wheel remainder so it cannot combine with a later vertical scroll.
        if (position.Properties.IsHorizontalMouseWheel
            || LiveCell(position.Position.X, position.Position.Y) is not { } cell)
        {
            CancelPendingMotion();
            wheel.Reset();
            return;
        }
        // A zero delta neither emits nor disturbs queued motion or the remainder.
        if (position.Properties.MouseWheelDelta == 0)
            return;
        // Queued motion predates this scroll and is dropped rather than
        // reported after it.
        CancelPendingMotion();
        // The accumulator carries partial wheel deltas between events; a positive click count
        // sends button 64 and a negative count sends 65, once per whole click.
        var clicks = wheel.Consume(position.Properties.MouseWheelDelta);
        for (var i = 0; i < Math.Abs(clicks); i++)
            EmitMouse(cell, clicks > 0 ? 64 : 65,
                TerminalMouseAction.Wheel, args.KeyModifiers);
        args.Handled = true;
    }

    void EndRemotePointer(VirtualKeyModifiers modifiers, bool sendRelease)
    {
        var cell = lastRemoteCell;
        var button = remoteButton;
        // Capture the cell and button before the reset below clears them; the release must name
        // the button that was pressed, at the last cell the pointer reported.
        ResetMouseTracking();
        if (sendRelease && cell is { } value)
            EmitMouse(value, button, TerminalMouseAction.Release, modifiers);
    }
#endif

    void StopPointer()
    {
        if (pointerId is null)
            return;
        pointerId = null;
#if WINDOWS
        native?.ReleasePointerCaptures();
#endif
    }
    /// <summary>
    /// Unpacks 0xRRGGBB; null means the cell uses the theme default.
    /// </summary>
    static Color ColorOf(int? rgb, Color fallback)
        => rgb is { } value
            ? Color.FromRgb((value >> 16) & 255, (value >> 8) & 255, value & 255)
            : fallback;
}
