/*
 * An immutable editor segment whose EndOffset is computed once, so (4, 3) ends at 7.
 */
using ICSharpCode.AvalonEdit.Document;

namespace Qualeto.Metadata.Ui.Helpers
{
    internal class Segment : ISegment
    {
        public Segment(int offset, int length)
        {
            Offset = offset;
            Length = length;
            EndOffset = offset + length;
        }

        public int Offset { get; }

        public int Length { get; }

        public int EndOffset { get; }
    }

}
