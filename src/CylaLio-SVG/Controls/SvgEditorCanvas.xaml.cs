/*
 * Hosts an SVG document model in a WPF control and turns mouse and keyboard input into edits of
 * that model. Several stacked canvases are kept at the document's size: a checker or colour
 * background, grid, guides, the rendered elements, a selection overlay with handles, and a pen
 * preview; `Refresh` redraws them all, while `RefreshElementsOnly` redraws just elements and
 * overlay during drags. A left-button press picks one gesture (pan, inline edit, pen, guide drag,
 * handle drag, node insert, element pick or box select), records `_dragStart`, a clone snapshot of
 * the selection and `_dragMode`, and captures the mouse. Mouse moves recompute every change from
 * that snapshot and the total offset, so nothing accumulates. Release resets the gesture state
 * and, for real edits, raises `EditCommitted` with the before and after snapshots plus a label,
 * then `DocumentChanged`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CylaLio.Svg.Models;
using CylaLio.Svg.Services;

namespace CylaLio.Svg.Controls;

public partial class SvgEditorCanvas : UserControl
{
    /// <summary>
    /// Distance in document units the pointer must travel from `_dragStart` before a press on a
    /// selection turns into a move, and before a pen press counts as a curve drag rather than a
    /// click: a 3-unit wiggle stays a click, while 4 units starts a drag.
    /// </summary>
    private const double DragThreshold = 4;
    /// <summary>
    /// Backing field for `Document`; most methods return early while it is null.
    /// </summary>
    private SvgDocumentModel? _doc;
    /// <summary>
    /// Ids of selected elements. Being a set, it ignores repeated adds, and its order is not
    /// meaningful, which is why `First()` is only relied on when the count is exactly one.
    /// </summary>
    private readonly HashSet<string> _selection = new();
    private Point _dragStart;
    private bool _dragging;
    private bool _boxSelecting;
    private bool _mouseDownActive;
    private Rectangle? _boxRect;
    /// <summary>
    /// Clones taken when a gesture starts, keyed by id. Move, rotate, resize and node drags rebuild
    /// each element from these on every mouse move, and they are the "before" half of the history
    /// entry.
    /// </summary>
    private Dictionary<string, SvgElementModel> _dragSnapshot = new();
    /// <summary>
    /// Null while no edit gesture runs; otherwise "move", "rotate", or a handle tag such as
    /// "resize-se", "endpoint-start:&lt;id&gt;" or "pathnode:&lt;i&gt;".
    /// </summary>
    private string? _dragMode;
    private string? _inlineEditId;
    /// <summary>
    /// Document size when the background was last built; `Refresh` compares against these to
    /// rebuild only when the size changes by more than 0.1.
    /// </summary>
    private double _lastCheckerW;
    private double _lastCheckerH;
    private double _zoom = 1;
    /// <summary>
    /// Last status text and when it was sent, used by `UpdateStatusThrottled` to drop repeats.
    /// </summary>
    private string _lastStatus = "";
    private DateTime _lastStatusTime;
    /// <summary>
    /// True from a pen press until its release; while set, `_penRubber` follows the snapped pointer
    /// for the rubber-band preview.
    /// </summary>
    private bool _penDragging;
    private Point _penDragAnchor;
    private Point _penRubber;

    public bool ShowGrid { get; set; }
    public bool SnapToGrid { get; set; }
    public bool SnapToGuides { get; set; } = true;
    public double GridSize { get; set; } = 20;
    public event Action? DocumentChanged;
    public event Action<string>? StatusChanged;
    public event Action? SelectionChanged;
    /// <summary>
    /// Raised with the before snapshot, the after snapshot and a human-readable label, once per
    /// completed edit gesture or node command.
    /// </summary>
    public event Action<Dictionary<string, SvgElementModel>, Dictionary<string, SvgElementModel>, string>? EditCommitted;
    /// <summary>路径节点编辑模式 + 当前选中的节点下标</summary>
    public bool PathNodeEditMode { get; set; }
    /// <summary>
    /// Index into `_pathNodes` as most recently built by `DrawPathNodes`. It is set when a
    /// "pathnode:" handle is pressed and cleared on deletion or `ClearSelection`.
    /// </summary>
    public int? SelectedPathNodeIndex { get; private set; }
    /// <summary>
    /// Rebuilt on every `DrawPathNodes`, so indices stay in step with the handle tags drawn at the
    /// same time.
    /// </summary>
    private List<PathNodeService.Node> _pathNodes = new();
    /// <summary>
    /// Accumulates pen anchors and segments until `FinishPenPath` or `CancelPenPath`.
    /// </summary>
    private readonly PenToolSession _pen = new();
    public CanvasTool ActiveTool { get; set; }

    public SvgDocumentModel Document
    {
        // Reading creates an empty model on demand, so callers never see null, but this lazy
        // creation does not trigger a redraw.
        get => _doc ??= new SvgDocumentModel();
        // Assigning a document rebuilds every layer, including the background, for the new size
        // and colour.
        set { _doc = value; Refresh(redrawBackground: true); }
    }

    public IReadOnlyCollection<string> Selection => _selection;
    /// <summary>
    /// Last pointer position in document coordinates, updated on press and move;
    /// `AddPathNodeAtCursor` inserts the node here.
    /// </summary>
    private Point _lastDocPos;

    public SvgEditorCanvas()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Rebuilds the pen layer from scratch: the dashed path so far, a dot per anchor, and, while
    /// dragging, a rubber-band segment to the pointer. It is called after every pen state change
    /// and at the end of `Refresh`.
    /// </summary>
    private void DrawPenPreview()
    {
        PenPreviewCanvas.Children.Clear();
        // With no active session the layer is simply left empty, which is how finishing or
        // cancelling erases the preview.
        if (!_pen.IsActive || _doc == null) return;
        PenPreviewCanvas.Width = _doc.Width; PenPreviewCanvas.Height = _doc.Height;

        // The path is built open, so the preview never shows a closing segment before the user
        // actually closes it.
        var d = _pen.BuildPath(close: false);
        if (string.IsNullOrWhiteSpace(d)) return;
        // A partial path that `Geometry.Parse` rejects is skipped silently; the anchor dots below
        // are still drawn.
        try
        {
            var p = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(d),
                Stroke = Brushes.MediumSeaGreen,
                StrokeThickness = 2,
                Fill = Brushes.Transparent,
                StrokeDashArray = new DoubleCollection { 4, 2 }
            };
            PenPreviewCanvas.Children.Add(p);
        }
        catch { }

        // 锚点高亮
        foreach (var a in _pen.Anchors)
        {
            var e = new Ellipse
            {
                Width = 6, Height = 6,
                Fill = Brushes.MediumSeaGreen
            };
            // The 6×6 dot is shifted by half its size so it is centred on the anchor.
            Canvas.SetLeft(e, a.X - 3);
            Canvas.SetTop(e, a.Y - 3);
            PenPreviewCanvas.Children.Add(e);
        }

        // 正在拖动时的橡皮筋预览
        if (_penDragging && _pen.IsActive)
        {
            // `HandlePenMouseDown` begins the session before setting `_penDragging`, so at least
            // one anchor exists here; the last one is where the pending segment starts.
            var anchor = _pen.Anchors[^1];
            var A = new Point(anchor.X, anchor.Y);
            var Cin = _penRubber;
            var drag = Cin - _dragStart;
            // 如果位移太小，退化为虚线直线
            if (drag.Length < DragThreshold)
            {
                PenPreviewCanvas.Children.Add(new Line
                {
                    X1 = A.X, Y1 = A.Y, X2 = Cin.X, Y2 = Cin.Y,
                    Stroke = Brushes.MediumSeaGreen,
                    StrokeThickness = 1.5,
                    StrokeDashArray = new DoubleCollection { 2, 2 }
                });
            }
            else
            {
                // Reflects the press point through the pointer: press (100,100) and pointer
                // (110,120) give (120,140).
                var Cout = new Point(Cin.X + (Cin.X - _dragStart.X), Cin.Y + (Cin.Y - _dragStart.Y));
                try
                {
                    // Invariant formatting keeps '.' as the decimal separator for `Geometry.Parse`
                    // in every culture; "0.##" keeps at most two decimals. The cubic runs from the
                    // last anchor, with the press point and the reflected point as control points,
                    // to the pointer.
                    var dd = FormattableString.Invariant($"M {A.X:0.##} {A.Y:0.##} C {_dragStart.X:0.##} {_dragStart.Y:0.##} {Cout.X:0.##} {Cout.Y:0.##} {Cin.X:0.##} {Cin.Y:0.##}");
                    var p = new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse(dd),
                        Stroke = Brushes.MediumSeaGreen,
                        StrokeThickness = 1.5,
                        StrokeDashArray = new DoubleCollection { 2, 2 },
                        Fill = Brushes.Transparent
                    };
                    PenPreviewCanvas.Children.Add(p);
                }
                catch { }
            }
        }
    }

    private void HandlePenMouseDown(Point pos, MouseButtonEventArgs e)
    {
        // The snapped point drives everything below, so anchors land on grid or guides when
        // snapping is on.
        pos = SnapPoint(pos); _lastDocPos = pos; _penRubber = pos;
        // Closing is tested first, so a click back on the start finishes the path without adding a
        // new anchor there.
        if (_pen.IsActive && _pen.IsNearStart(pos, 12))
        {
            FinishPenPath(close: true);
            e.Handled = true;
            return;
        }
        if (!_pen.IsActive)
        {
            // The first press of a session creates the first anchor at the snapped point.
            _pen.BeginAt(pos);
            _penDragAnchor = pos;
            _penDragging = true;
        }
        else
        {
            _penDragAnchor = new Point(_pen.Anchors[^1].X, _pen.Anchors[^1].Y);
            _penDragging = true;
        }
        // The press point is both the reference for measuring the drag on release and a control
        // point of the resulting curve.
        _dragStart = pos;
        // Capture keeps move and release events arriving even if the pointer leaves the canvas
        // mid-drag.
        DocCanvas.CaptureMouse();
        DrawPenPreview();
        UpdateStatusThrottled("钢笔：单击直线，拖拽曲线；Enter 完成，Esc 取消，点击起点闭合");
        e.Handled = true;
    }

    /// <summary>
    /// Decides on release whether the press produced nothing, a curve or a straight segment.
    /// </summary>
    private void HandlePenMouseUp(Point pos)
    {
        if (!_penDragging || _doc == null) return;
        pos = SnapPoint(pos);
        var drag = pos - _dragStart;
        // When the session holds only its first anchor and the pointer barely moved, `BeginAt` has
        // already placed that anchor, so no segment is added.
        if (_pen.Anchors.Count == 1 && drag.Length < DragThreshold)
        {
            // 起点单击且位移很小：不添加线段
        }
        else if (drag.Length >= DragThreshold)
        {
            // 拖出贝塞尔控制曲线
            var Cin = pos;
            var Cout = new Point(Cin.X + (Cin.X - _dragStart.X), Cin.Y + (Cin.Y - _dragStart.Y));
            _pen.CurveTo(_dragStart, Cin, Cout);
        }
        else if (_pen.Anchors.Count >= 1)
        {
            _pen.LineTo(pos);
        }
        // Clearing the flag before redrawing removes the rubber band from the preview.
        _penDragging = false;
        DrawPenPreview();
    }

    /// <summary>
    /// Layers are resized to the document, then redrawn in order: background, grid, guides and
    /// rulers, elements, selection overlay, pen preview. The overlay comes after rendering because
    /// handles are computed from the element models. A size change from 800 to 800.05 does not
    /// rebuild the background; a change to 801 does.
    /// </summary>
    public void Refresh(bool redrawBackground = false)
    {
        if (_doc == null) return;
        DocCanvas.Width = _doc.Width; DocCanvas.Height = _doc.Height;
        OverlayCanvas.Width = _doc.Width; OverlayCanvas.Height = _doc.Height;
        PenPreviewCanvas.Width = _doc.Width; PenPreviewCanvas.Height = _doc.Height;
        if (redrawBackground || Math.Abs(_lastCheckerW - _doc.Width) > 0.1 || Math.Abs(_lastCheckerH - _doc.Height) > 0.1)
        {
            EnsureCheckerBackground();
            _lastCheckerW = _doc.Width;
            _lastCheckerH = _doc.Height;
        }
        DrawGrid();
        if (_doc != null)
        {
            GuideService.DrawGuides(GuideCanvas, _doc);
            UpdateRulers();
        }
        SvgRenderer.RenderToCanvas(DocCanvas, _doc);
        DrawOverlay();
        DrawPenPreview();
    }

    // ------------- 标尺 / 参考线 -------------

    public void SetRulersVisible(bool show)
    {
        // Storing the flag on the document keeps `UpdateRulers`, which checks `_doc.ShowRulers`,
        // consistent with what is shown.
        if (_doc != null) _doc.ShowRulers = show;
        var vis = show ? Visibility.Visible : Visibility.Collapsed;
        RulerTop.Visibility = RulerLeft.Visibility = RulerCorner.Visibility = vis;
        // Zero-size grid row and column give the rulers' space back to the canvas when hidden.
        RulerTopRow.Height = show ? GridLength.Auto : new GridLength(0);
        RulerLeftCol.Width = show ? GridLength.Auto : new GridLength(0);
        UpdateRulers();
    }

    public void UpdateRulers()
    {
        if (_doc == null || !_doc.ShowRulers) return;
        // Rulers span the zoomed document size and receive the scroll offsets, so their ticks line
        // up with the visible part of the canvas.
        double w = _doc.Width * _zoom;
        double h = _doc.Height * _zoom;
        RulerTop.Width = w;
        RulerLeft.Height = h;
        GuideService.DrawRuler(RulerTop, true, w, _zoom, Scroll.HorizontalOffset);
        GuideService.DrawRuler(RulerLeft, false, h, _zoom, Scroll.VerticalOffset);
    }

    /// <summary>
    /// Scrolling moves the canvas under the rulers, so their ticks are redrawn with the new
    /// offsets.
    /// </summary>
    private void Scroll_ScrollChanged(object? sender, ScrollChangedEventArgs e) => UpdateRulers();

    private void DrawGrid()
    {
        // Clearing first means switching the grid off leaves an empty layer.
        GridCanvas.Children.Clear();
        // A step below 2 draws nothing, which also keeps a zero step from making the loops run
        // forever.
        if (_doc == null || !ShowGrid || GridSize < 2) return;
        GridCanvas.Width = _doc.Width; GridCanvas.Height = _doc.Height;
        var brush = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0));
        // The 0.1 slack lets the edge line survive floating-point drift: width 800 with step 20
        // gives 41 vertical lines, at 0 through 800.
        for (double x = 0; x <= _doc.Width + 0.1; x += GridSize)
            GridCanvas.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = _doc.Height, Stroke = brush, StrokeThickness = 0.5 });
        for (double y = 0; y <= _doc.Height + 0.1; y += GridSize)
            GridCanvas.Children.Add(new Line { X1 = 0, Y1 = y, X2 = _doc.Width, Y2 = y, Stroke = brush, StrokeThickness = 0.5 });
    }

    private double Snap(double v)
    {
        if (!SnapToGrid || !(GridSize >= 2)) return v;
        return Math.Round(v / GridSize) * GridSize;
    }

    /// <summary>
    /// Applies the current grid and guide snapping settings through `GuideService`; without a
    /// document the point comes back unchanged.
    /// </summary>
    private Point SnapPoint(Point p)
    {
        if (_doc == null) return p;
        return GuideService.SnapPoint(p, _doc, SnapToGrid, GridSize, SnapToGuides);
    }

    /// <summary>
    /// True between a press on a ruler and its release while a new guide is being placed.
    /// </summary>
    private bool _creatingGuide;
    /// <summary>
    /// Id of an existing guide being dragged on the canvas; null otherwise.
    /// </summary>
    private string? _dragGuideId;

    private void RulerTop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_doc == null) return;
        _creatingGuide = true;
        // Capturing on the ruler keeps move and release events coming while the pointer is over
        // the canvas.
        RulerTop.CaptureMouse();
    }
    private void RulerTop_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_creatingGuide || _doc == null) return;
        // Position is read relative to `DocCanvas`, so the guide is placed in document coordinates
        // whatever the zoom or scroll. The top ruler makes a vertical guide from X.
        var p = e.GetPosition(DocCanvas);
        PreviewGuideLine(vertical: true, pos: GuideService.SnapValue(p.X, _doc, vertical: true, SnapToGrid, GridSize, SnapToGuides));
    }
    private void RulerTop_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_creatingGuide || _doc == null) return;
        var p = e.GetPosition(DocCanvas);
        // The guide is stored at the same snapped value the preview showed.
        CommitGuide(vertical: true, pos: GuideService.SnapValue(p.X, _doc, vertical: true, SnapToGrid, GridSize, SnapToGuides));
        RulerTop.ReleaseMouseCapture();
        _creatingGuide = false;
        // The preview line lives on the overlay, so clearing it and redrawing the overlay removes
        // the preview and restores the selection handles.
        OverlayCanvas.Children.Clear(); DrawOverlay();
    }

    private void RulerLeft_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_doc == null) return;
        _creatingGuide = true;
        RulerLeft.CaptureMouse();
    }
    private void RulerLeft_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_creatingGuide || _doc == null) return;
        var p = e.GetPosition(DocCanvas);
        // The left ruler makes a horizontal guide from the pointer's Y.
        PreviewGuideLine(vertical: false, pos: GuideService.SnapValue(p.Y, _doc, vertical: false, SnapToGrid, GridSize, SnapToGuides));
    }
    private void RulerLeft_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_creatingGuide || _doc == null) return;
        var p = e.GetPosition(DocCanvas);
        CommitGuide(vertical: false, pos: GuideService.SnapValue(p.Y, _doc, vertical: false, SnapToGrid, GridSize, SnapToGuides));
        RulerLeft.ReleaseMouseCapture();
        _creatingGuide = false;
        OverlayCanvas.Children.Clear(); DrawOverlay();
    }

    private void PreviewGuideLine(bool vertical, double pos)
    {
        if (_doc == null) return;
        // The overlay is wiped so only the preview line shows; selection handles return when the
        // ruler is released.
        OverlayCanvas.Children.Clear();
        var line = new Line
        {
            X1 = vertical ? pos : 0,
            Y1 = vertical ? 0 : pos,
            X2 = vertical ? pos : _doc!.Width,
            Y2 = vertical ? _doc!.Height : pos,
            Stroke = Brushes.Cyan,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 2 }
        };
        OverlayCanvas.Children.Add(line);
    }

    private void CommitGuide(bool vertical, double pos)
    {
        if (_doc == null) return;
        // Guides are appended without checking for duplicates at the same position.
        _doc.Guides.Add(new GuideLineModel { Vertical = vertical, Position = pos });
        DocumentChanged?.Invoke();
        Refresh();
    }

    public void SetGrid(bool show, bool snap, double size)
    {
        ShowGrid = show; SnapToGrid = snap;
        // Sizes below 2 are ignored and the previous `GridSize` is kept.
        if (size >= 2) GridSize = size;
        Refresh(redrawBackground: true);
    }

    /// <summary>在鼠标附近给当前 path 选中元素插入一个节点。</summary>
    public void AddPathNodeAtCursor()
    {
        // Works only on a single selected path element.
        if (_doc == null || _selection.Count != 1) return;
        var el = ElementBounds.FindById(_doc, _selection.First());
        if (el == null || el.Type != "path") return;
        var before = el.Clone(false);
        // The last pointer position is snapped, then mapped into the path's own `d` coordinates
        // through the inverse display matrix. If insertion fails, nothing is recorded or redrawn.
        if (!PathNodeService.InsertAnchorNear(el, ToPathCoords(el, SnapPoint(_lastDocPos)))) return;
        // Before and after are one-entry dictionaries keyed by the element id, the same shape
        // `EditCommitted` uses for drags.
        var after = new Dictionary<string, SvgElementModel> { [el.Id] = el.Clone(false) };
        EditCommitted?.Invoke(new Dictionary<string, SvgElementModel> { [el.Id] = before }, after, "添加节点");
        DocumentChanged?.Invoke();
        Refresh();
    }

    /// <summary>删除当前选中节点。</summary>
    public void DeleteSelectedPathNode()
    {
        if (_doc == null || SelectedPathNodeIndex == null || _selection.Count != 1) return;
        var el = ElementBounds.FindById(_doc, _selection.First());
        if (el == null || el.Type != "path") return;
        var before = el.Clone(false);
        var idx = SelectedPathNodeIndex.Value;
        // On success the stored index is dropped because the node list has changed, and the next
        // `DrawPathNodes` rebuilds it.
        if (PathNodeService.DeleteNode(el, idx))
        {
            SelectedPathNodeIndex = null;
            var after = new Dictionary<string, SvgElementModel> { [el.Id] = el.Clone(false) };
            EditCommitted?.Invoke(new Dictionary<string, SvgElementModel> { [el.Id] = before }, after, "删除节点");
            DocumentChanged?.Invoke();
            Refresh();
        }
    }

    /// <summary>把当前钢笔路径收口为一个 SVG path 元素并加入画布。</summary>
    public void FinishPenPath(bool close)
    {
        if (!_pen.IsActive || _doc == null) return;
        // With fewer than two anchors there is no segment, so the session is thrown away without
        // adding an element.
        if (_pen.Anchors.Count < 2)
        {
            _pen.Clear();
            DrawPenPreview();
            return;
        }
        // The finished element is added at the end of the top-level list and becomes the only
        // selection before listeners are notified.
        var el = _pen.Finish(close);
        _doc.Elements.Add(el);
        _pen.Clear();
        _selection.Clear();
        _selection.Add(el.Id);
        DocumentChanged?.Invoke();
        Refresh();
        SelectionChanged?.Invoke();
    }

    public void CancelPenPath()
    {
        // Also clears `_penDragging`, so a cancel during a drag leaves no rubber band behind.
        _pen.Clear();
        _penDragging = false;
        DrawPenPreview();
    }

    public bool IsPenActive => _pen.IsActive;

    private void EnsureCheckerBackground()
    {
        if (_doc == null) return;
        CheckerBg.Width = _doc.Width;
        CheckerBg.Height = _doc.Height;
        // For an opaque background, `BackgroundColor` is parsed; any string the converter rejects
        // falls back to white.
        if (!_doc.TransparentBackground)
        {
            try
            {
                var c = (Color)ColorConverter.ConvertFromString(_doc.BackgroundColor)!;
                CheckerBg.Fill = new SolidColorBrush(c);
            }
            catch
            {
                CheckerBg.Fill = Brushes.White;
            }
            return;
        }
        // For a transparent background, a 24×24 tile of four 12-unit squares in white and light
        // grey is repeated in absolute units, so the squares keep their size at any document size.
        var dg = new DrawingGroup();
        dg.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 12, 12))));
        dg.Children.Add(new GeometryDrawing(Brushes.LightGray, null, new RectangleGeometry(new Rect(12, 0, 12, 12))));
        dg.Children.Add(new GeometryDrawing(Brushes.LightGray, null, new RectangleGeometry(new Rect(0, 12, 12, 12))));
        dg.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(12, 12, 12, 12))));
        CheckerBg.Fill = new DrawingBrush(dg)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 24, 24),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None
        };
    }

    /// <summary>
    /// Cheaper redraw used during drags and nudges: it redraws elements and overlay and leaves
    /// background, grid, guides, rulers and pen preview alone.
    /// </summary>
    private void RefreshElementsOnly()
    {
        if (_doc == null) return;
        SvgRenderer.RenderToCanvas(DocCanvas, _doc);
        DrawOverlay();
    }

    public void SetSelection(IEnumerable<string> ids)
    {
        // Ids are not checked against the document here; `DrawOverlay` skips any that do not
        // resolve.
        _selection.Clear();
        foreach (string id in ids) _selection.Add(id);
        DrawOverlay();
        SelectionChanged?.Invoke();
    }

    public void SelectAll()
    {
        _selection.Clear();
        // Every element that `FlattenAll` yields is selected, not only the top-level ones.
        if (_doc != null)
            foreach (var el in ElementBounds.FlattenAll(_doc))
                _selection.Add(el.Id);
        DrawOverlay();
        SelectionChanged?.Invoke();
    }

    public void ClearSelection()
    {
        _selection.Clear();
        // Node selection is dropped too, so a stale index cannot point into another path's nodes.
        SelectedPathNodeIndex = null;
        DrawOverlay();
        SelectionChanged?.Invoke();
    }

    private void DrawOverlay()
    {
        // The overlay is always wiped first; with nothing selected, it stays empty.
        OverlayCanvas.Children.Clear();
        if (_doc == null || _selection.Count == 0) return;
        Rect union = Rect.Empty;
        foreach (string id in _selection)
        {
            SvgElementModel? el = ElementBounds.FindById(_doc, id);
            if (el != null)
            {
                Rect b = ElementBounds.GetBounds(el);
                // Each box is mapped through its ancestors' transforms so nested elements are
                // outlined where they actually appear on the canvas.
                Matrix anc = ElementBounds.GetAncestorTransform(_doc, id);
                if (!anc.IsIdentity && !b.IsEmpty) b = Rect.Transform(b, anc);
                // The first resolved box seeds the union, and later ones grow it.
                union = union.IsEmpty ? b : Rect.Union(union, b);
            }
        }
        // If no selected id resolves, no box or handles are drawn.
        if (union.IsEmpty) return;
        Rectangle r = new Rectangle
        {
            Width = union.Width, Height = union.Height,
            Stroke = new SolidColorBrush(Color.FromRgb(0, 122, 255)),
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 2 },
            Fill = new SolidColorBrush(Color.FromArgb(20, 0, 122, 255))
        };
        Canvas.SetLeft(r, union.X); Canvas.SetTop(r, union.Y);
        OverlayCanvas.Children.Add(r);

        // A single line gets endpoint handles. A single resizable element gets a rotate handle
        // plus eight resize handles, unless it is rotated, in which case only the rotate handle
        // shows.
        if (_selection.Count == 1)
        {
            SvgElementModel? only = ElementBounds.FindById(_doc, _selection.First());
            // Treats an angle magnitude up to 0.0001 as unrotated.
            bool rotated = only != null && Math.Abs(only.GetDouble("_rot", 0)) > 0.0001;
            if (only?.Type == "line")
            {
                double x1 = only.GetDouble("x1", 0), y1 = only.GetDouble("y1", 0);
                double x2 = only.GetDouble("x2", 0), y2 = only.GetDouble("y2", 0);
                // Offsets of 4 centre the 8×8 handle on the point. The element id is embedded in
                // the tag after the endpoint name.
                AddHandle(x1 - 4, y1 - 4, "endpoint-start:" + only.Id, OverlayCanvas);
                AddHandle(x2 - 4, y2 - 4, "endpoint-end:" + only.Id, OverlayCanvas);
            }
            else if (only != null && ElementResize.IsResizable(only.Type))
            {
                AddRotateHandle(union, OverlayCanvas);
                if (!rotated)
                {
                    AddHandle(union.Left - 4, union.Top - 4, "resize-nw", OverlayCanvas);
                    AddHandle(union.Left + union.Width / 2 - 4, union.Top - 4, "resize-n", OverlayCanvas);
                    AddHandle(union.Right - 4, union.Top - 4, "resize-ne", OverlayCanvas);
                    AddHandle(union.Right - 4, union.Top + union.Height / 2 - 4, "resize-e", OverlayCanvas);
                    AddHandle(union.Right - 4, union.Bottom - 4, "resize-se", OverlayCanvas);
                    AddHandle(union.Left + union.Width / 2 - 4, union.Bottom - 4, "resize-s", OverlayCanvas);
                    AddHandle(union.Left - 4, union.Bottom - 4, "resize-sw", OverlayCanvas);
                    AddHandle(union.Left - 4, union.Top + union.Height / 2 - 4, "resize-w", OverlayCanvas);
                }
            }
        }
        else if (_selection.Count > 1)
        {
            // A multi-selection gets only the bottom-right resize handle.
            AddHandle(union.Right - 4, union.Bottom - 4, "resize-se", OverlayCanvas);
        }

        // Node handles are added last, so `HitTestHandle`, which scans from the end, finds them
        // before the box handles beneath.
        DrawPathNodes();
    }

    /// <summary>路径节点编辑：在选中 path 上叠加锚点/控制点</summary>
    private void DrawPathNodes()
    {
        // Nodes show only in node edit mode, for a single, unlocked path.
        if (!PathNodeEditMode || _doc == null || _selection.Count != 1) return;
        var pel = ElementBounds.FindById(_doc, _selection.First());
        if (pel?.Type != "path" || pel.Locked) return;
        _pathNodes = PathNodeService.ParseNodes(pel).ToList();
        // Maps raw `d` coordinates to where the path is drawn, so handles sit on the visible
        // shape.
        var shown = PathDisplayMatrix(pel);
        for (int i = 0; i < _pathNodes.Count; i++)
        {
            var n = _pathNodes[i];
            var at = shown.Transform(new Point(n.X, n.Y));
            bool selected = SelectedPathNodeIndex == i;
            // Control points are orange and anchors blue; the selected node gets a darker shade
            // and grows from 7 to 9 units.
            var color = n.Role switch
            {
                "control1" or "control2" => selected ? Brushes.DarkOrange : Brushes.Orange,
                _ => selected ? Brushes.RoyalBlue : Brushes.DodgerBlue,
            };
            double sz = selected ? 9 : 7;
            var rect = new Rectangle
            {
                Width = sz, Height = sz,
                Fill = color,
                Stroke = Brushes.White,
                StrokeThickness = 1,
                Tag = $"pathnode:{i}",
                IsHitTestVisible = false
            };
            Canvas.SetLeft(rect, at.X - sz / 2);
            Canvas.SetTop(rect, at.Y - sz / 2);
            OverlayCanvas.Children.Add(rect);
        }
    }

    /// <summary>d 坐标 → 画布显示位置：与 SvgRenderer.ApplyPathTransform 相同，先绕 d 包围盒左上角缩放 _sx/_sy，再平移 _ox/_oy。</summary>
    private static Matrix PathDisplayMatrix(SvgElementModel path)
    {
        // Scales about the top-left of the `d` bounds, then translates. With bounds at (10,20),
        // `_sx` 2 and `_ox` 5, the point (15,20) scales to (20,20), then moves to (25,20).
        var m = Matrix.Identity;
        Rect b;
        try { b = Geometry.Parse(path.GetAttr("d", "M0,0")).Bounds; }
        catch { return m; } // 读不懂的 d：和空路径一样不变换
        // An empty geometry is left untransformed, as an unparsable one is.
        if (b.IsEmpty) return m;
        m.ScaleAt(path.GetDouble("_sx", 1), path.GetDouble("_sy", 1), b.X, b.Y);
        m.Translate(path.GetDouble("_ox", 0), path.GetDouble("_oy", 0));
        return m;
    }

    /// <summary>画布上的点 → path 的 d 坐标。</summary>
    private static Point ToPathCoords(SvgElementModel path, Point docPos)
    {
        // Inverts the display mapping; with a zero scale the matrix is singular and
        // `Matrix.Invert` throws.
        var m = PathDisplayMatrix(path);
        m.Invert();
        return m.Transform(docPos);
    }

    private string? HitTestHandle(Point pos)
    {
        // Scans from the topmost child down, so overlapping handles resolve to the one drawn last.
        for (int i = OverlayCanvas.Children.Count - 1; i >= 0; i--)
        {
            // Only rectangles carrying a string tag count, so the untagged selection box and
            // rubber-band box are skipped.
            if (OverlayCanvas.Children[i] is not Rectangle rect) continue;
            if (rect.Tag is not string tag) continue;
            // Each handle's hit area is grown by 4 units on every side: an 8×8 handle at (96,96)
            // accepts points from 92 to 108.
            var r = new Rect(Canvas.GetLeft(rect) - 4, Canvas.GetTop(rect) - 4, rect.Width + 8, rect.Height + 8);
            if (r.Contains(pos)) return tag;
        }
        return null;
    }

    private static Cursor CursorForHandle(string handle) => handle switch
    {
        "resize-n" or "resize-s" => Cursors.SizeNS,
        "resize-e" or "resize-w" => Cursors.SizeWE,
        "resize-nw" or "resize-se" => Cursors.SizeNWSE,
        "resize-ne" or "resize-sw" => Cursors.SizeNESW,
        _ => Cursors.SizeAll
    };

    /// <summary>顶部旋转手柄：一个靠近顶边中央的小圆。</summary>
    private static void AddRotateHandle(Rect union, Panel panel)
    {
        // The circle is centred 24 units above the top edge, at its horizontal middle; the
        // connector runs from the edge to the circle's lower rim at `cy + 5`.
        double cx = union.Left + union.Width / 2;
        double cy = union.Top - 24;
        // Handles are not hit-test visible, so WPF hit testing passes through to elements; handle
        // hits are found geometrically by `HitTestHandle`.
        var line = new Line { X1 = cx, Y1 = union.Top, X2 = cx, Y2 = cy + 5, Stroke = Brushes.MediumSeaGreen, StrokeThickness = 1, IsHitTestVisible = false };
        panel.Children.Add(line);
        var rect = new Rectangle
        {
            Width = 10, Height = 10,
            Fill = Brushes.MediumSeaGreen,
            Stroke = Brushes.White,
            StrokeThickness = 1,
            Tag = "rotate",
            Cursor = Cursors.Hand,
            IsHitTestVisible = false,
            RadiusX = 5, RadiusY = 5
        };
        Canvas.SetLeft(rect, cx - 5);
        Canvas.SetTop(rect, cy - 5);
        panel.Children.Add(rect);
    }

    private static void AddHandle(double x, double y, string mode, Panel panel)
    {
        var rect = new Rectangle
        {
            Width = 8, Height = 8,
            Fill = Brushes.White,
            Stroke = Brushes.DodgerBlue,
            StrokeThickness = 1,
            Tag = mode,
            Cursor = CursorForHandle(mode.StartsWith("endpoint-") ? "endpoint" : mode),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        panel.Children.Add(rect);
    }


    private void DocCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Taking focus lets Space, Delete, Enter and Escape reach `OnKeyDown`.
        Focus();
        if (_doc == null) return;

        // 空格 + 拖动 = 平移画布
        if (_spaceDown)
        {
            // Space held means the press pans the view and nothing is selected or edited.
            StartPan(e);
            e.Handled = true;
            return;
        }

        // 双击直接进入内联编辑
        if (e.ClickCount >= 2)
        {
            // A double click is diverted before tool handling, so it opens inline editing even
            // with the pen tool active.
            DocCanvas_MouseDoubleClick(sender, e);
            return;
        }


        // Position in `DocCanvas` space is in document units, independent of zoom and scroll.
        Point pos = e.GetPosition(DocCanvas);
        _lastDocPos = pos;

        if (ActiveTool == CanvasTool.Pen)
        {
            HandlePenMouseDown(pos, e);
            return;
        }

        // 拖动已有参考线
        string? hitGuide = GuideService.HitTestGuide(_doc, pos, 6);
        if (hitGuide != null)
        {
            // Guide drags set `_dragging` but leave `_dragMode` null, so release commits no
            // element history.
            _dragGuideId = hitGuide; _dragStart = pos; _dragging = true; _mouseDownActive = true;
            DocCanvas.CaptureMouse();
            e.Handled = true;
            return;
        }

        string? mode = HitTestHandle(pos);
        if (mode != null)
        {
            // The snapshot taken now is the base for every later move of this gesture and the
            // "before" state for history.
            _dragMode = mode; _dragStart = pos; _dragSnapshot = SnapshotSelection();
            _dragging = true; _mouseDownActive = true;
            // The index comes from the tag suffix: "pathnode:3" selects node 3.
            if (mode.StartsWith("pathnode:"))
                SelectedPathNodeIndex = int.Parse(mode["pathnode:".Length..]);
            // 旋转手柄：记录中心点与起始角度
            if (mode == "rotate" && _selection.Count == 1)
            {
                // The centre comes from unrotated bounds, so it stays fixed while the angle
                // changes. Pressing at (100,50) around centre (100,100) gives a start angle of
                // -90°.
                var u = ElementBounds.GetUnrotatedBounds(ElementBounds.FindById(_doc, _selection.First())!);
                _rotateCenter = new Point(u.X + u.Width/2, u.Y + u.Height/2);
                _rotateStartAngle = Math.Atan2(pos.Y - _rotateCenter.Y, pos.X - _rotateCenter.X) * 180 / Math.PI;
            }
            DocCanvas.CaptureMouse();
            e.Handled = true;
            return;
        }

        SvgElementModel? hit = HitTestVisual(pos);

        // 路径节点编辑：alt+click 在最近段插入节点
        if (PathNodeEditMode && _selection.Count == 1 && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            var sel = ElementBounds.FindById(_doc, _selection.First());
            if (sel?.Type == "path" && !sel.Locked)
            {
                var before = sel.Clone(false);
                if (PathNodeService.InsertAnchorNear(sel, ToPathCoords(sel, SnapPoint(pos))))
                {
                    var afterDict = new Dictionary<string, SvgElementModel>();
                    afterDict[sel.Id] = sel.Clone(false);
                    var beforeDict = new Dictionary<string, SvgElementModel> { [sel.Id] = before };
                    EditCommitted?.Invoke(beforeDict, afterDict, "添加节点");
                    DocumentChanged?.Invoke();
                    Refresh();
                }
                e.Handled = true;
                DocCanvas.ReleaseMouseCapture();
                return;
            }
        }

        if (hit != null)
        {
            // shift+click 多选：在已有选择基础上增删；普通 click：替换
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                if (_selection.Contains(hit.Id)) _selection.Remove(hit.Id);
                else _selection.Add(hit.Id);
            }
            else if (!_selection.Contains(hit.Id))
            {
                _selection.Clear();
                _selection.Add(hit.Id);
            }
            _dragStart = pos;
            _mouseDownActive = true;
            // The mode stays null here; `MouseMove` promotes the press to "move" once the pointer
            // passes `DragThreshold`.
            _dragSnapshot = SnapshotSelection();
            SelectionChanged?.Invoke();
            DrawOverlay();
        }
        else
        {
            // A press on empty space starts a box selection; without Shift it first empties the
            // selection.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) _selection.Clear();
            _boxSelecting = true;
            _dragStart = pos;
            _mouseDownActive = true;
            _boxRect = new Rectangle
            {
                Stroke = Brushes.DodgerBlue, StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 2 },
                Fill = new SolidColorBrush(Color.FromArgb(30, 0, 120, 255))
            };
            Canvas.SetLeft(_boxRect, pos.X);
            Canvas.SetTop(_boxRect, pos.Y);
            // Clearing the overlay leaves the selection box as the only thing drawn while
            // dragging.
            OverlayCanvas.Children.Clear();
            OverlayCanvas.Children.Add(_boxRect);
            SelectionChanged?.Invoke();
        }
        // Every branch that gets here captures, so the matching release always arrives.
        DocCanvas.CaptureMouse();
        UpdateStatusThrottled($"X:{pos.X:0}, Y:{pos.Y:0}  选中:{_selection.Count}");
    }

    private void DocCanvas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (_doc == null) return;
        // 双击进入编辑后，强制清理单击/框选流程留下的拖拽状态，
        // 避免鼠标不动也被判定为拖动，把锚点坐标覆盖掉。
        _dragging = false;
        _mouseDownActive = false;
        _boxSelecting = false;
        DocCanvas.ReleaseMouseCapture();

        var pos = e.GetPosition(DocCanvas);
        var hit = HitTestVisual(pos);
        if (hit == null) return;
        // A text element is the target itself or the first text found depth-first among the hit
        // element's descendants.
        SvgElementModel? text = hit.Type == "text" ? hit : FindNestedText(hit);
        // Without text, the top-level element that contains the hit is selected instead of a deep
        // child.
        SvgElementModel owner = text ?? FindTopLevelOwner(hit) ?? hit;
        _selection.Clear();
        _selection.Add(owner.Id);
        DrawOverlay();
        SelectionChanged?.Invoke();
        if (text != null)
            StartInlineEdit(text);
        else
            UpdateStatusThrottled("已选中图层：" + owner.DisplayName);
        e.Handled = true;
    }

    /// <summary>SVG 命中检测：从命中的可视元素向上查找第一个未锁定的元素。</summary>
    private SvgElementModel? HitTestVisual(Point pos)
    {
        if (_doc == null) return null;
        // Starts at the visual WPF hit and walks up the visual parents. The first string `Tag`
        // naming an unlocked element wins, so a click on a locked child can fall through to a
        // tagged ancestor. The walk stops at `DocCanvas`.
        var result = VisualTreeHelper.HitTest(DocCanvas, pos);
        DependencyObject? cur = result?.VisualHit;
        while (cur != null && cur != DocCanvas)
        {
            if (cur is FrameworkElement fe && fe.Tag is string id)
            {
                var el = ElementBounds.FindById(_doc, id);
                if (el != null && !el.Locked) return el;
            }
            cur = VisualTreeHelper.GetParent(cur);
        }
        return null;
    }

    private static SvgElementModel? FindNestedText(SvgElementModel el)
    {
        // Depth-first search in child order; the first text found is returned.
        if (el.Type == "text") return el;
        foreach (var c in el.Children)
        {
            var r = FindNestedText(c);
            if (r != null) return r;
        }
        return null;
    }

    private SvgElementModel? FindTopLevelOwner(SvgElementModel hit)
    {
        if (_doc == null) return hit;
        // Returns the top-level element whose subtree holds the id, or the hit itself when none
        // does.
        foreach (var el in _doc.Elements)
        {
            if (el.Id == hit.Id) return el;
            if (ContainsId(el, hit.Id)) return el;
        }
        return hit;
    }

    private static bool ContainsId(SvgElementModel node, string id)
    {
        if (node.Id == id) return true;
        foreach (var c in node.Children)
            if (ContainsId(c, id)) return true;
        return false;
    }

    /// <summary>选中元素按 id 的副本，作撤销/重做历史的前后状态。</summary>
    public Dictionary<string, SvgElementModel> SnapshotSelection()
    {
        // Ids that no longer resolve are left out, so the snapshot can hold fewer entries than the
        // selection.
        var snap = new Dictionary<string, SvgElementModel>();
        if (_doc == null) return snap;
        foreach (string id in _selection)
        {
            var el = ElementBounds.FindById(_doc, id);
            if (el != null) snap[id] = el.Clone();
        }
        return snap;
    }

    private void DocCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_panning)
        {
            // Pan is measured in `Scroll` coordinates, which scrolling does not shift: dragging 30
            // units right sets the horizontal offset 30 below its value at the press.
            Point pp = e.GetPosition(Scroll);
            Scroll.ScrollToHorizontalOffset(_panHOffset - (pp.X - _panStart.X));
            Scroll.ScrollToVerticalOffset(_panVOffset - (pp.Y - _panStart.Y));
            return;
        }
        Point pos = e.GetPosition(DocCanvas);
        _lastDocPos = pos;
        UpdateStatusThrottled($"X:{pos.X:0}, Y:{pos.Y:0}");

        // During a pen drag only the rubber-band point changes; selection logic is skipped.
        if (_penDragging && ActiveTool == CanvasTool.Pen)
        {
            _penRubber = SnapPoint(pos);
            DrawPenPreview();
            return;
        }

        // 拖拽参考线（实时预览）
        if (_dragging && _dragGuideId != null && _doc != null)
        {
            var g = GuideService.FindGuide(_doc, _dragGuideId);
            if (g != null)
            {
                if (g.Vertical) g.Position = GuideService.SnapValue(pos.X, _doc, vertical: true, SnapToGrid, GridSize, SnapToGuides);
                else g.Position = GuideService.SnapValue(pos.Y, _doc, vertical: false, SnapToGrid, GridSize, SnapToGuides);
                GuideService.DrawGuides(GuideCanvas, _doc);
            }
            return;
        }

        if (_boxSelecting && _boxRect != null)
        {
            // The box is normalised for any drag direction: from (50,50) to (20,80) gives a 30×30
            // box at (20,50).
            double x = Math.Min(_dragStart.X, pos.X), y = Math.Min(_dragStart.Y, pos.Y);
            _boxRect.Width = Math.Abs(pos.X - _dragStart.X);
            _boxRect.Height = Math.Abs(pos.Y - _dragStart.Y);
            Canvas.SetLeft(_boxRect, x); Canvas.SetTop(_boxRect, y);
            return;
        }

        // 起始点已记录但还没真正进入拖动
        if (_mouseDownActive && !_dragging && _selection.Count > 0 && _dragMode == null)
        {
            var dist = (pos - _dragStart).Length;
            if (dist >= DragThreshold)
            {
                _dragging = true;
                _dragMode = "move";
            }
        }

        if (!_dragging || _doc == null) return;

        // Offsets are totals from the press, not per-event steps, since every branch restores from
        // the snapshot.
        double dx = pos.X - _dragStart.X, dy = pos.Y - _dragStart.Y;

        if (_dragMode == "move")
        {
            // 吸附：按并集起始 bbox 左上角抓取线吸附网格/参考线
            if (SnapToGrid || SnapToGuides)
            {
                // The snapshot union's top-left corner is moved to its snapped target, and the
                // offsets are adjusted so the whole selection lands with it.
                var anchor = SnapshotUnionBounds();
                if (!anchor.IsEmpty)
                {
                    var target = SnapPoint(new Point(anchor.X + dx, anchor.Y + dy));
                    dx = target.X - anchor.X;
                    dy = target.Y - anchor.Y;
                }
            }
            foreach (var kv in _dragSnapshot)
            {
                string? id = kv.Key;
                SvgElementModel snap = kv.Value;
                SvgElementModel? m = ElementBounds.FindById(_doc, id);
                // Locked elements stay where they are even when selected.
                if (m == null || m.Locked) continue;
                RestoreAndMove(m, snap, dx, dy);
            }
            RefreshElementsOnly();
        }


        else if (_dragMode == "rotate" && _selection.Count == 1)
        {
            string? id = _selection.First();
            var m = ElementBounds.FindById(_doc!, id);
            if (m != null && _dragSnapshot.TryGetValue(id, out var snap))
            {
                // The new angle is the snapshot angle plus the swept angle. Snapshot 30°, start
                // -90° and current 0° give 120°; with Shift, 127° rounds to 120°. The result is
                // normalised into [0,360), so -30° becomes 330°.
                double ang = Math.Atan2(pos.Y - _rotateCenter.Y, pos.X - _rotateCenter.X) * 180 / Math.PI;
                double delta = ang - _rotateStartAngle;
                double newAngle = snap.GetDouble("_rot", 0) + delta;
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    newAngle = Math.Round(newAngle / 15) * 15;
                while (newAngle < 0) newAngle += 360;
                newAngle %= 360;
                m.SetDouble("_rot", newAngle);
                RefreshElementsOnly();
                UpdateStatusThrottled($"旋转 {newAngle:0}°");
                return;
            }
        }
        else if (_dragMode != null && _dragMode.StartsWith("pathnode:"))
        {
            if (_selection.Count != 1 || _doc == null) return;
            var id = _selection.First();
            var m = ElementBounds.FindById(_doc, id);
            if (m == null || !_dragSnapshot.TryGetValue(id, out var snap)) return;
            // The snapshot `d` is restored before each update, so the node follows the pointer in
            // absolute terms instead of drifting.
            m.SetAttr("d", snap.GetAttr("d", ""));
            int idx = int.Parse(_dragMode["pathnode:".Length..]);
            var p = ToPathCoords(m, SnapPoint(pos));
            PathNodeService.UpdateNode(m, idx, p.X, p.Y);
            RefreshElementsOnly();
        }
        else if (_dragMode != null && (_dragMode.StartsWith("resize-") || _dragMode.StartsWith("endpoint-")))
        {
            // Shift is passed to `ApplyHandle` as its keep flag; every selected element is
            // recomputed from its own snapshot with the same total offset.
            bool keep = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            foreach (var id in _selection)
            {
                var m = ElementBounds.FindById(_doc, id);
                if (m != null && _dragSnapshot.TryGetValue(id, out var snap))
                    ElementResize.ApplyHandle(m, _dragMode, snap, dx, dy, keep);
            }
            RefreshElementsOnly();
        }
    }

    /// <summary>
    /// 快照 bbox 的并集，用于拖动吸附探测
    /// </summary>
    private Rect SnapshotUnionBounds()
    {
        // Built from the snapshots, so the snapping anchor stays fixed at the gesture's start
        // position while elements move.
        Rect r = Rect.Empty;
        foreach (var snap in _dragSnapshot.Values)
        {
            var b = ElementBounds.GetBounds(snap);
            r = r.IsEmpty ? b : Rect.Union(r, b);
        }
        return r;
    }

    /// <summary>
    /// 把元素属性和子树恢复到拖拽开始时的状态，再按总位移平移，避免位移累加。
    /// </summary>
    private static void RestoreAndMove(SvgElementModel m, SvgElementModel snap, double dx, double dy)
    {
        // Attributes are copied into a new case-insensitive dictionary, and children are cloned,
        // so the snapshot is never modified and can be reused on the next move.
        m.Attributes = new Dictionary<string, string>(snap.Attributes, StringComparer.OrdinalIgnoreCase);
        m.Children   = snap.Children.Select(c => c.Clone()).ToList();
        ElementBounds.MoveElement(m, dx, dy);
    }


    private void DocCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_panning)
        {
            // Ending a pan restores the hand cursor if Space is still held.
            _panning = false;
            DocCanvas.ReleaseMouseCapture();
            Cursor = _spaceDown ? Cursors.Hand : Cursors.Arrow;
            return;
        }

        // A pen release adds the segment and frees capture; no selection or history logic runs.
        if (ActiveTool == CanvasTool.Pen && _penDragging)
        {
            HandlePenMouseUp(e.GetPosition(DocCanvas));
            DocCanvas.ReleaseMouseCapture();
            _mouseDownActive = false;
            return;
        }

        // 参考线拖动结束
        if (_dragGuideId != null && _doc != null)
        {
            var g = GuideService.FindGuide(_doc, _dragGuideId);
            if (g != null)
            {
                // A guide dropped more than 8 units outside the document is deleted: a vertical
                // guide at -10 is removed, one at -5 is kept.
                bool inside = g.Vertical ? g.Position >= -8 && g.Position <= _doc.Width + 8
                                          : g.Position >= -8 && g.Position <= _doc.Height + 8;
                if (!inside) _doc.Guides.Remove(g);
                DocumentChanged?.Invoke();
                Refresh();
            }
            _dragGuideId = null;
        }

        if (_boxSelecting && _boxRect != null && _doc != null)
        {
            var boxRect = new Rect(Canvas.GetLeft(_boxRect), Canvas.GetTop(_boxRect),
                                   _boxRect.Width, _boxRect.Height);
            OverlayCanvas.Children.Remove(_boxRect); _boxRect = null;
            // A box no larger than 2 units is treated as a click on empty space; the selection was
            // already cleared at the press unless Shift was held.
            if (boxRect.Width > 2 && boxRect.Height > 2)
            {
                if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) _selection.Clear();
                foreach (SvgElementModel el in ElementBounds.FlattenAll(_doc))
                {
                    Rect b = ElementBounds.GetBounds(el);
                    Matrix anc = ElementBounds.GetAncestorTransform(_doc, el.Id);
                    if (!anc.IsIdentity && !b.IsEmpty) b = Rect.Transform(b, anc);
                    // Any element whose ancestor-transformed bounds touch the box is added, even
                    // if only partly inside.
                    if (boxRect.IntersectsWith(b)) _selection.Add(el.Id);
                }
            }
            DrawOverlay();
            SelectionChanged?.Invoke();
        }

        // Only real edit gestures are recorded. Element clicks without movement have `_dragging`
        // false, and guide drags have a null mode.
        if (_dragging && _dragMode != null)
        {
            string label = _dragMode switch
            {
                "move" => "移动",
                "rotate" => "旋转",
                _ when _dragMode.StartsWith("pathnode:") => "编辑节点",
                _ when _dragMode.StartsWith("endpoint-") => "调整端点",
                _ => "缩放"
            };
            var after = SnapshotSelection();
            // History gets the press-time snapshot and the current state under one label.
            if (_dragSnapshot.Count > 0) EditCommitted?.Invoke(_dragSnapshot, after, label);
            DocumentChanged?.Invoke();
        }
        // All gesture state is reset together, so the next press starts clean.
        _dragging = false; _mouseDownActive = false; _boxSelecting = false; _dragMode = null;
        DocCanvas.ReleaseMouseCapture();
    }

    // ------------- 内联文本编辑 -------------

    public void BeginInlineTextEdit(string elementId)
    {
        if (_doc == null) return;
        var el = ElementBounds.FindById(_doc, elementId);
        // Only text elements can be edited inline.
        if (el?.Type != "text") return;
        _selection.Clear();
        _selection.Add(elementId);
        DrawOverlay();
        SelectionChanged?.Invoke();
        StartInlineEdit(el);
    }

    private void StartInlineEdit(SvgElementModel textEl)
    {
        _inlineEditId = textEl.Id;
        // Font size is never below 8; a missing size defaults to 16.
        double fontSize = Math.Max(8, textEl.GetDouble("font-size", 16));
        string fontFamily = textEl.GetAttr("font-family", "SimSun");
        string? fontWeight = textEl.GetAttr("font-weight", "");

        InlineTextEdit.Text = textEl.GetAttr("_text", "文字");
        InlineTextEdit.FontFamily = new FontFamily(fontFamily);
        InlineTextEdit.FontSize = fontSize;
        var (tw, _, th) = SvgRenderer.MeasureText(InlineTextEdit.Text, fontSize, fontFamily, fontWeight);
        // Width is at least 60, or the text width plus one font size of slack: text 100 wide at
        // size 16 gives 116.
        InlineTextEdit.Width = Math.Max(60, tw + fontSize);
        InlineTextEdit.Visibility = Visibility.Visible;
        InlineTextEdit.IsHitTestVisible = true;
        InlineEditLayer.IsHitTestVisible = true;

        double offset = SvgRenderer.AnchorOffset(textEl.GetAttr("text-anchor", ""), tw);
        // The box is placed left by the anchor offset and above the baseline by the text height
        // plus 3: y 100 with height 20 gives 77.
        var origin = new Point(textEl.GetDouble("x", 0) - offset, textEl.GetDouble("y", 0) - th - 3);
        var txf = SvgTransform.Parse(textEl.GetAttr("_transform", ""));
        // The element's own transform is applied first, then its ancestors', matching how the text
        // is drawn.
        if (_doc != null) txf.Append(ElementBounds.GetAncestorTransform(_doc, textEl.Id));
        Point atX = txf.IsIdentity ? origin : txf.Transform(origin);
        // Converts document coordinates into the inline layer, which takes account of zoom and
        // scroll.
        Point at = DocCanvas.TransformToVisual(InlineEditLayer).Transform(atX);
        Canvas.SetLeft(InlineTextEdit, at.X);
        Canvas.SetTop(InlineTextEdit, at.Y);
        InlineTextEdit.Focus();
        // Selecting all makes the first keystroke replace the current text.
        InlineTextEdit.SelectAll();
    }

    /// <summary>
    /// Clicking elsewhere commits, the same as pressing Enter.
    /// </summary>
    private void InlineTextEdit_LostFocus(object sender, RoutedEventArgs e) => CommitInlineEdit();

    private void InlineTextEdit_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitInlineEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            InlineTextEdit.Visibility = Visibility.Collapsed;
            InlineEditLayer.IsHitTestVisible = false;
            // Clearing the id makes the `LostFocus` that follows hiding the editor only hide it,
            // not write the text.
            _inlineEditId = null;
        }
    }

    private void CommitInlineEdit()
    {
        // Reached after Escape, or when `LostFocus` fires after Enter has already committed.
        if (_inlineEditId == null || _doc == null)
        {
            InlineTextEdit.Visibility = Visibility.Collapsed;
            InlineEditLayer.IsHitTestVisible = false;
            return;
        }
        var el = ElementBounds.FindById(_doc, _inlineEditId);
        if (el != null)
        {
            // Writes the text into `_text`, notifies listeners and redraws fully.
            el.SetAttr("_text", InlineTextEdit.Text);
            DocumentChanged?.Invoke();
            Refresh();
        }
        InlineTextEdit.Visibility = Visibility.Collapsed;
        InlineEditLayer.IsHitTestVisible = false;
        _inlineEditId = null;
    }

    public void NudgeSelection(double dx, double dy)
    {
        if (_doc == null || _selection.Count == 0) return;
        if (SnapToGrid)
        {
            // With grid snapping on, any nonzero step becomes a full grid step in the same
            // direction: dx 1 with grid 20 moves 20, and dx -0.5 moves -20.
            if (dx != 0) dx = Math.Sign(dx) * GridSize;
            if (dy != 0) dy = Math.Sign(dy) * GridSize;
        }
        // The before and after snapshots surround the move so a single nudge is one history entry.
        var snap = SnapshotSelection();
        foreach (string id in _selection)
        {
            SvgElementModel? el = ElementBounds.FindById(_doc, id);
            if (el != null) ElementBounds.MoveElement(el, dx, dy);
        }
        RefreshElementsOnly();
        var after = SnapshotSelection();
        if (snap.Count > 0) EditCommitted?.Invoke(snap, after, "移动");
        DocumentChanged?.Invoke();
    }

    private void DocCanvas_DragOver(object sender, DragEventArgs e)
    {
        // Only string payloads are accepted; everything else shows the no-drop effect.
        e.Effects = e.Data.GetDataPresent(typeof(string)) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void DocCanvas_Drop(object sender, DragEventArgs e)
    {
        if (_doc == null || !e.Data.GetDataPresent(typeof(string))) return;
        // The dropped string is the element kind handed to `ElementFactory`, and the element is
        // placed at the snapped drop point.
        string kind = (string)e.Data.GetData(typeof(string))!;
        Point p = e.GetPosition(DocCanvas);
        SvgElementModel el = ElementFactory.Create(kind, SnapPoint(p).X, SnapPoint(p).Y);
        _doc.Elements.Add(el);
        _selection.Clear(); _selection.Add(el.Id);
        // Markers are ensured after the new element is in the document and before redrawing.
        SvgSerializer.EnsureMarkers(_doc);
        Refresh();
        DocumentChanged?.Invoke();
        SelectionChanged?.Invoke();
    }

    private void Scroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Ctrl+wheel changes zoom in steps of 0.1, kept within [0.2, 4.0]: 1.95 goes to 2.05.
            // Marking the event handled stops the scroll viewer from scrolling; without Ctrl the
            // wheel scrolls normally.
            _zoom = Math.Clamp(_zoom + (e.Delta > 0 ? 0.1 : -0.1), 0.2, 4.0);
            ZoomHost.LayoutTransform = new ScaleTransform(_zoom, _zoom);
            UpdateRulers();
            e.Handled = true;
        }
    }

    /// <summary>
    /// True while Space is held; a press then pans instead of editing.
    /// </summary>
    private bool _spaceDown;
    private bool _panning;
    /// <summary>
    /// Pointer position and scroll offsets at the pan press; moves are measured against these.
    /// </summary>
    private Point _panStart;
    private double _panHOffset, _panVOffset;
    /// <summary>
    /// Rotation centre and starting pointer angle in degrees, fixed at the press on the rotate
    /// handle.
    /// </summary>
    private Point _rotateCenter;
    private double _rotateStartAngle;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Pen shortcuts are ignored while the inline editor is open, so Enter and Escape go to the
        // text box instead.
        if (ActiveTool == CanvasTool.Pen && InlineTextEdit.Visibility != Visibility.Visible)
        {
            if (e.Key == Key.Enter) { FinishPenPath(close: false); e.Handled = true; return; }
            if (e.Key == Key.Escape) { CancelPenPath(); e.Handled = true; return; }
        }
        // 节点编辑：Delete 删除当前选中节点
        if (PathNodeEditMode && e.Key == Key.Delete && SelectedPathNodeIndex.HasValue && InlineTextEdit.Visibility != Visibility.Visible)
        {
            // Delete removes the selected node only in node edit mode, with a node selected and
            // the editor closed.
            DeleteSelectedPathNode(); e.Handled = true; return;
        }
        if (e.Key == Key.Space && InlineTextEdit.Visibility != Visibility.Visible)
        {
            // Repeated keydown events from holding Space change nothing after the first one.
            if (!_spaceDown) { _spaceDown = true; Cursor = Cursors.Hand; }
            e.Handled = true;
        }
        // The base handler runs even for handled keys.
        base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            // Releasing Space ends pan mode for later presses; a pan already under way ends on
            // mouse release.
            _spaceDown = false;
            Cursor = Cursors.Arrow;
        }
        base.OnKeyUp(e);
    }

    private void StartPan(MouseEventArgs e)
    {
        // Start pointer and offsets are stored so each move sets an absolute offset instead of
        // adding deltas.
        _panning = true;
        _panStart = e.GetPosition(Scroll);
        _panHOffset = Scroll.HorizontalOffset;
        _panVOffset = Scroll.VerticalOffset;
        DocCanvas.CaptureMouse();
        Cursor = Cursors.Hand;
    }

    public void ResetView()
    {
        // Zoom returns to 1, scrolling to the top-left, and rulers are redrawn to match.
        _zoom = 1;
        ZoomHost.LayoutTransform = new ScaleTransform(1, 1);
        Scroll.ScrollToHorizontalOffset(0);
        Scroll.ScrollToVerticalOffset(0);
        UpdateRulers();
    }
    private void UpdateStatusThrottled(string text)
    {
        DateTime now = DateTime.UtcNow;
        // Identical text within 80 ms is dropped, which keeps mouse-move updates from flooding
        // listeners; different text always goes through.
        if (text == _lastStatus && (now - _lastStatusTime).TotalMilliseconds < 80) return;
        _lastStatus = text; _lastStatusTime = now;
        StatusChanged?.Invoke(text);
    }

    public UIElement GetExportSurface()
    {
        // Builds a separate off-screen tree with only the background and the rendered elements,
        // leaving out checker, grid, guides and handles. Reading `Document` creates an empty model
        // if none is set.
        SvgDocumentModel doc = Document;
        Grid host = new Grid { Width = doc.Width, Height = doc.Height };
        Canvas dc = new Canvas { Width = doc.Width, Height = doc.Height, Background = Brushes.Transparent };
        SvgRenderer.RenderToCanvas(dc, doc);
        if (!doc.TransparentBackground)
            host.Background = TryBrush(doc.BackgroundColor) ?? Brushes.White;
        host.Children.Add(dc);
        // Measuring and arranging gives the detached tree a laid-out size without it being placed
        // in a window.
        host.Measure(new Size(host.Width, host.Height));
        host.Arrange(new Rect(0, 0, host.Width, host.Height));
        return host;
    }

    private static Brush? TryBrush(string hex)
    {
        // Returns null for any colour string the converter rejects, and the caller substitutes
        // white.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!); }
        catch { return null; }
    }
}
