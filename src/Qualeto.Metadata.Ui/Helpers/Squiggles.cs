/*
 * Draws a red zigzag underline below one text segment in an AvalonEdit view. SetSegment chooses
 * the segment, and the editor calls Draw with its view and context when it renders the background
 * layer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace Qualeto.Metadata.Ui.Helpers
{
    internal class Squiggles : IBackgroundRenderer
    {
        private ISegment _segment;

        public KnownLayer Layer => KnownLayer.Background;

        public void SetSegment(ISegment segment)
        {
            _segment = segment;
        }

        public void Draw()
        {
            Draw(null, null);
        }


        /// <summary>
        /// Each point is offset pixels right of the last, and every third is raised by offset,
        /// giving a flat, flat, up pattern.
        /// </summary>
        private static IEnumerable<Point> CreatePoints(Point start, double offset, int count)
        {
            for (var i = 0; i < count; i++)
                yield return new Point(start.X + i * offset, start.Y - ((i + 1) % 3 == 0 ? offset : 0));
        }

        public void Draw(TextView textView, DrawingContext drawingContext)
        {
            // No segment set means nothing is drawn.
            if (_segment == null)
                return;
            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, _segment))
            {
                var start = rect.BottomLeft;
                var end = rect.BottomRight;

                var pen = new Pen(new SolidColorBrush(Colors.Red), 1);

                // One point per 2.5 pixels plus the start, so a 10-pixel-wide rectangle gives 5
                // points.
                var count = (int)((end.X - start.X) / 2.5) + 1;
                var geometry = new StreamGeometry();

                start.Y += 2;
                using (var ctx = geometry.Open())
                {
                    ctx.BeginFigure(start, false, false);
                    ctx.PolyLineTo(CreatePoints(start, 2.5, count).ToArray(), true, false);
                }

                geometry.Freeze();
                drawingContext.DrawGeometry(Brushes.Transparent, pen, geometry);

                // Only the first rectangle is drawn, so a segment wrapping across lines is
                // underlined on its first line only.
                break;
            }
        }
    }


}
