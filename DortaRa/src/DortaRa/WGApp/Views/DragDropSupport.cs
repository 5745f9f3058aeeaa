using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DortaRa.StdEx;
using PInvoke;

namespace DortaRa.WGApp.Views
{
    /// <summary>
    /// What dropping on a tree item would do: nothing, insert at the path, or assign to the item
    /// at the path.
    /// </summary>
    public enum DragOverTreeViewItemEffect
    {
        None,
        Insert,
        Assign,
    }

    /// <summary>
    /// Decides the effect of dropping over dest, whose index path in the tree is path; the returned
    /// path says where the effect applies.
    /// </summary>
    public delegate (DragOverTreeViewItemEffect, SmallStack<int>) DragOverTreeViewItemHandler(DragEventArgs e, TreeViewItem dest, SmallStack<int> path);

    public static class DataObjectExt
    {
        /// <summary>
        /// The first data of the object that is a T, whatever format it was stored under; null
        /// when there is none.
        /// </summary>
        public static T? GetDataPolymorphic<T>(this IDataObject data) where T : class
        {
            foreach (var format in data.GetFormats(false))
            {
                if (data.GetData(format, false) is T found)
                    return found;
            }

            return null;
        }
    }

    /// <summary>
    /// Drag and drop whose cursor carries a picture of the dragged element.
    /// </summary>
    public static class DragDropWithThumbnail
    {
        /// <summary>
        /// Blocks until the drop ends, like DragDrop.DoDragDrop. The picture is taken from the
        /// source's content, so it shows even while the source itself is hidden.
        /// </summary>
        public static DragDropEffects DoDragDrop(FrameworkElement source, object data, DragDropEffects allowedEffects)
        {
            var root = Window.GetWindow(source)?.Content as UIElement;
            var layer = root == null ? null : AdornerLayer.GetAdornerLayer(root);
            var content = VisualTreeHelper.GetChildrenCount(source) > 0 ? (Visual)VisualTreeHelper.GetChild(source, 0) : source;
            var thumbnail = layer == null ? null : new ThumbnailAdorner(root!, new VisualBrush(content), source.RenderSize);

            GiveFeedbackEventHandler follow = (o, e) =>
            {
                var cursor = User32.GetCursorPos();
                thumbnail?.MoveTo(layer!.PointFromScreen(new Point(cursor.x, cursor.y)));
            };
            source.GiveFeedback += follow;
            if (thumbnail != null)
                layer!.Add(thumbnail);
            try
            {
                return DragDrop.DoDragDrop(source, data, allowedEffects);
            }
            finally
            {
                source.GiveFeedback -= follow;
                if (thumbnail != null)
                    layer!.Remove(thumbnail);
            }
        }

        class ThumbnailAdorner : Adorner
        {
            readonly Brush _brush;
            readonly Size _size;
            Point _pos;

            public ThumbnailAdorner(UIElement adornedElement, Brush brush, Size size) : base(adornedElement)
            {
                _brush = brush;
                _size = size;
                IsHitTestVisible = false;
                Opacity = 0.7;
            }

            public void MoveTo(Point pos)
            {
                _pos = pos;
                InvalidateVisual();
            }

            protected override void OnRender(DrawingContext dc)
            {
                dc.DrawRectangle(_brush, null, new Rect(_pos, _size));
            }
        }
    }
}
