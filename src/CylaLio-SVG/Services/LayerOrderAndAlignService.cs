/*
 * Reorders a document's element list, where the end of the list counts as front and index 0 as
 * back, and spaces selected elements evenly along one axis. Reordering finds an element by id and
 * returns false when it is missing or nothing moved. Distribution measures and shifts elements
 * through ElementBounds.
 */
using System.Windows;
using CylaLio.Svg.Models;
using DocModel = CylaLio.Svg.Models.SvgDocumentModel;
using ElemModel = CylaLio.Svg.Models.SvgElementModel;

namespace CylaLio.Svg.Services;

public static class LayerOrderService
{
    public static bool BringToFront(DocModel doc, string id) => MoveToIndex(doc, id, doc.Elements.Count - 1);
    public static bool SendToBack(DocModel doc, string id) => MoveToIndex(doc, id, 0);
    public static bool MoveUp(DocModel doc, string id) => MoveBy(doc, id, 1);
    public static bool MoveDown(DocModel doc, string id) => MoveBy(doc, id, -1);

    /// <summary>
    /// Swaps the element with its neighbour, so MoveUp on the last element returns false.
    /// </summary>
    static bool MoveBy(DocModel doc, string id, int delta)
    {
        var idx = doc.Elements.FindIndex(e => e.Id == id);
        if (idx < 0) return false;
        var target = idx + delta;
        if (target < 0 || target >= doc.Elements.Count) return false;
        (doc.Elements[idx], doc.Elements[target]) = (doc.Elements[target], doc.Elements[idx]);
        return true;
    }

    /// <summary>
    /// Example: in [A,B,C,D], dragging A onto C gives [B,A,C,D], or [B,C,A,D] with insertAfter.
    /// </summary>
    public static bool ReorderRelative(DocModel doc, string draggedId, string targetId, bool insertAfter)
    {
        var from = doc.Elements.FindIndex(e => e.Id == draggedId);
        var to = doc.Elements.FindIndex(e => e.Id == targetId);
        if (from < 0 || to < 0 || from == to) return false;
        var item = doc.Elements[from];
        doc.Elements.RemoveAt(from);
        // Removing an earlier item shifts the target one place left, so the index is corrected to
        // the target's new position.
        if (from < to) to--;
        if (insertAfter) to++;
        doc.Elements.Insert(Math.Clamp(to, 0, doc.Elements.Count), item);
        return true;
    }

    /// <summary>
    /// The target is clamped into range, and a move to the current index reports false.
    /// </summary>
    static bool MoveToIndex(DocModel doc, string id, int target)
    {
        var idx = doc.Elements.FindIndex(e => e.Id == id);
        if (idx < 0) return false;
        target = Math.Clamp(target, 0, doc.Elements.Count - 1);
        if (idx == target) return false;
        var item = doc.Elements[idx];
        doc.Elements.RemoveAt(idx);
        doc.Elements.Insert(target, item);
        return true;
    }

    /// <summary>
    /// The outermost centres stay fixed and the inner ones are spaced evenly between them, which is
    /// why fewer than three items do nothing. Example: centres 0, 10 and 40 give a gap of 20, so
    /// the middle item shifts by +10.
    /// </summary>
    public static void DistributeHorizontal(IReadOnlyList<ElemModel> items)
    {
        if (items.Count < 3) return;
        var boxes = items.Select(m => (m, box: ElementBounds.GetBounds(m))).OrderBy(t => t.box.X + t.box.Width / 2).ToList();
        var first = boxes[0].box.X + boxes[0].box.Width / 2;
        var last = boxes[^1].box.X + boxes[^1].box.Width / 2;
        var gap = (last - first) / (boxes.Count - 1);
        for (var i = 1; i < boxes.Count - 1; i++)
        {
            var (m, box) = boxes[i];
            var targetCenter = first + gap * i;
            ElementBounds.MoveElement(m, targetCenter - (box.X + box.Width / 2), 0);
        }
    }

    /// <summary>
    /// Works the same way as DistributeHorizontal, using vertical centres.
    /// </summary>
    public static void DistributeVertical(IReadOnlyList<ElemModel> items)
    {
        if (items.Count < 3) return;
        var boxes = items.Select(m => (m, box: ElementBounds.GetBounds(m))).OrderBy(t => t.box.Y + t.box.Height / 2).ToList();
        var first = boxes[0].box.Y + boxes[0].box.Height / 2;
        var last = boxes[^1].box.Y + boxes[^1].box.Height / 2;
        var gap = (last - first) / (boxes.Count - 1);
        for (var i = 1; i < boxes.Count - 1; i++)
        {
            var (m, box) = boxes[i];
            var targetCenter = first + gap * i;
            ElementBounds.MoveElement(m, 0, targetCenter - (box.Y + box.Height / 2));
        }
    }
}
