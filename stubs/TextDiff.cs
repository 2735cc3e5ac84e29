// stand-in for the host platform: Kingdee.BOS.TextDiff (line diff, handed on to the DiffPlex package)
using System;
using System.Collections.Generic;
using DiffPlex;
using DiffPlex.Model;

namespace Kingdee.BOS.TextDiff
{
    /// <summary>What a span of the diff report says about its lines.</summary>
    public enum DiffResultSpanStatus
    {
        NoChange,
        Replace,
        DeleteSource,
        AddDestination
    }

    /// <summary>One line of a text.</summary>
    public class TextLine
    {
        public TextLine(string line)
        {
            Line = line ?? string.Empty;
        }

        public string Line { get; private set; }

        public override string ToString()
        {
            return Line;
        }
    }

    /// <summary>A text cut into lines (at \r\n, \n or \r); an empty text has no lines.</summary>
    public class DiffListText
    {
        private readonly List<TextLine> _lines = new List<TextLine>();

        public DiffListText(string text)
        {
            Text = text ?? string.Empty;
            foreach (string line in SplitLines(Text))
            {
                _lines.Add(new TextLine(line));
            }
        }

        /// <summary>The whole text the lines came from.</summary>
        public string Text { get; private set; }

        public int Count
        {
            get { return _lines.Count; }
        }

        /// <summary>The line at an index, a <see cref="TextLine"/>.</summary>
        public object GetByIndex(int index)
        {
            return _lines[index];
        }

        /// <summary>Cuts a text into lines; a line break at the very end does not start another line.</summary>
        internal static string[] SplitLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return new string[0];
            string[] lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            if (lines.Length > 1 && lines[lines.Length - 1].Length == 0 && (text.EndsWith("\n") || text.EndsWith("\r")))
            {
                Array.Resize(ref lines, lines.Length - 1);
            }
            return lines;
        }
    }

    /// <summary>A run of lines with one status: where it starts in the source and the destination, and how many lines.</summary>
    public class DiffResultSpan
    {
        public DiffResultSpan(DiffResultSpanStatus status, int sourceIndex, int destIndex, int length)
        {
            Status = status;
            SourceIndex = sourceIndex;
            DestIndex = destIndex;
            Length = length;
        }

        public DiffResultSpanStatus Status { get; private set; }

        /// <summary>The first source line of the span; -1 when the span has no source lines.</summary>
        public int SourceIndex { get; private set; }

        /// <summary>The first destination line of the span; -1 when the span has no destination lines.</summary>
        public int DestIndex { get; private set; }

        public int Length { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} (source {1}, destination {2}, length {3})", Status, SourceIndex, DestIndex, Length);
        }
    }

    /// <summary>
    /// Compares two texts line by line. The diff itself is DiffPlex's; this turns its change blocks into
    /// spans that cover both texts from start to end, in order.
    /// </summary>
    public class DiffEngine
    {
        private readonly List<DiffResultSpan> _report = new List<DiffResultSpan>();

        public void ProcessDiff(DiffListText source, DiffListText destination)
        {
            _report.Clear();
            if (source == null) throw new ArgumentNullException("source");
            if (destination == null) throw new ArgumentNullException("destination");

            DiffResult result = Differ.Instance.CreateDiffs(source.Text, destination.Text, false, false, LineSplitter.Instance);
            int sourceAt = 0;
            int destAt = 0;
            foreach (DiffBlock block in result.DiffBlocks)
            {
                // Lines before a change block are the same on both sides.
                AddSpan(DiffResultSpanStatus.NoChange, sourceAt, destAt, block.DeleteStartA - sourceAt);
                int paired = Math.Min(block.DeleteCountA, block.InsertCountB);
                AddSpan(DiffResultSpanStatus.Replace, block.DeleteStartA, block.InsertStartB, paired);
                AddSpan(DiffResultSpanStatus.DeleteSource, block.DeleteStartA + paired, -1, block.DeleteCountA - paired);
                AddSpan(DiffResultSpanStatus.AddDestination, -1, block.InsertStartB + paired, block.InsertCountB - paired);
                sourceAt = block.DeleteStartA + block.DeleteCountA;
                destAt = block.InsertStartB + block.InsertCountB;
            }
            AddSpan(DiffResultSpanStatus.NoChange, sourceAt, destAt, source.Count - sourceAt);
        }

        /// <summary>The spans of the last <see cref="ProcessDiff"/>, in text order.</summary>
        public List<DiffResultSpan> DiffReport()
        {
            return new List<DiffResultSpan>(_report);
        }

        private void AddSpan(DiffResultSpanStatus status, int sourceIndex, int destIndex, int length)
        {
            if (length > 0) _report.Add(new DiffResultSpan(status, sourceIndex, destIndex, length));
        }

        /// <summary>Hands DiffPlex the same lines <see cref="DiffListText"/> holds.</summary>
        private class LineSplitter : IChunker
        {
            public static readonly LineSplitter Instance = new LineSplitter();

            public IReadOnlyList<string> Chunk(string text)
            {
                return DiffListText.SplitLines(text);
            }
        }
    }
}
