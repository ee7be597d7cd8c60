// Stand-in for Microsoft Word and its interop assembly (Microsoft.Office.Interop.Word).
// Word is a host program these machines lack, and the interop package is not served here, so
// this assembly plays both parts: it keeps a document in memory and does on it the work the
// callers ask of Word, so the core's jobs (finding terms, sentence ranges, highlighting, tracked
// diffs) run here. It has only the members the callers use. On Windows, Office's real interop
// assembly replaces it.
//
// Text model, as Word's Range.Text shows it: "\r" ends each paragraph, the last one included, and
// "\a" is a cell end. Positions are character offsets; Content is [0, length].
//
// Live ranges: every Range, and the bookmarks, revisions, paragraphs and selection built on
// ranges, is held by its document as a weak reference and moved on each edit. For an edit that
// replaces [s,e) with n characters, a position of any other range at or before s stays, one
// inside (s,e) goes to s, and one at or after e moves by n-(e-s). For a pure insert at p
// (s == e), Start moves when Start >= p and End when End > p, then End = max(End, Start). The
// range that makes the edit covers its new text afterwards.

using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word;

public enum WdColorIndex
{
    wdByAuthor = -1,
    wdAuto = 0,
    wdNoHighlight = 0,
    wdBlack = 1,
    wdBlue = 2,
    wdTurquoise = 3,
    wdBrightGreen = 4,
    wdPink = 5,
    wdRed = 6,
    wdYellow = 7,
    wdWhite = 8,
    wdDarkBlue = 9,
    wdTeal = 10,
    wdGreen = 11,
    wdViolet = 12,
    wdDarkRed = 13,
    wdDarkYellow = 14,
    wdGray50 = 15,
    wdGray25 = 16,
    wdUndefined = 9999999,
}

public enum WdFindWrap { wdFindStop = 0, wdFindContinue = 1, wdFindAsk = 2 }

public enum WdListType { wdListNoNumbering = 0 }

public enum WdStoryType { wdMainTextStory = 1 }

public enum WdProtectionType { wdNoProtection = -1 }

public enum WdSaveFormat { wdFormatDocument = 0, wdFormatXMLDocument = 12, wdFormatXMLDocumentMacroEnabled = 13 }

public enum WdViewType { wdPrintView = 3 }

public enum WdWindowState { wdWindowStateNormal = 0, wdWindowStateMaximize = 1, wdWindowStateMinimize = 2 }

public enum WdSelectionType { wdSelectionIP = 1, wdSelectionNormal = 2 }

public enum WdRevisionType { wdRevisionInsert = 1, wdRevisionDelete = 2 }

/// <summary>The Word program: one window, holding the document that created it.</summary>
public class Application
{
    internal Application(Document document)
    {
        ActiveDocument = document;
        Documents = new Documents(document);
        Selection = new Selection(document);
        ActiveWindow = new Window(Selection);
    }

    public Document ActiveDocument { get; internal set; }
    public Documents Documents { get; }
    public Window ActiveWindow { get; }
    public Selection Selection { get; }

    public void Activate() { }
}

/// <summary>The open documents; like the interop collection, enumerable but not generic.</summary>
public class Documents : IEnumerable
{
    private readonly List<Document> _items;

    internal Documents(Document document) => _items = new List<Document> { document };

    public int Count => _items.Count;

    public Document this[int Index] =>
        Index >= 1 && Index <= _items.Count ? _items[Index - 1] : throw Errors.NoMember();

    public IEnumerator GetEnumerator() => _items.ToArray().GetEnumerator();
}

public class Window
{
    internal Window(Selection selection) => Selection = selection;

    public View View { get; } = new();
    public WdWindowState WindowState { get; set; } = WdWindowState.wdWindowStateNormal;
    public int Hwnd => 0;
    public Selection Selection { get; }

    // There is no screen to scroll; the core passes Start by reference, the app by value.
    public void ScrollIntoView(object obj, ref object Start) { }
    public void ScrollIntoView(object obj, object Start) { }
}

public class View
{
    internal View() { }

    public WdViewType Type { get; set; } = WdViewType.wdPrintView;
    public bool DisplayPageBoundaries { get; set; } = true;
    public Zoom Zoom { get; } = new();
}

public class Zoom
{
    internal Zoom() { }

    public int Percentage { get; set; } = 100;
}

/// <summary>The insertion point or selected span; a new document has it collapsed at 0.</summary>
public class Selection
{
    private readonly Range _range;

    internal Selection(Document document) => _range = new Range(document, 0, 0);

    public Range Range => _range.Duplicate;
    public int Start => _range.Start;
    public int End => _range.End;
    public WdSelectionType Type => Start == End ? WdSelectionType.wdSelectionIP : WdSelectionType.wdSelectionNormal;

    internal void Set(Range range) => _range.SetRange(range.Start, range.End);
}

/// <summary>
/// A document's text with per-character highlight, its live ranges and its revisions. The
/// public constructor is the host's part: it stands for a document opened in Word.
/// </summary>
public class Document
{
    private readonly List<WeakReference<Range>> _live = new();
    private int _pruneAt = 1024;
    private readonly List<Revision> _revisions = new();

    public Document(string text, string? fullName = null)
    {
        text = (text ?? "").Replace("\r\n", "\r").Replace('\n', '\r');
        if (!text.EndsWith('\r')) text += "\r";
        Story = text;
        Highlight = Enumerable.Repeat(WdColorIndex.wdAuto, text.Length).ToList();
        FullName = fullName ?? "Document1";
        Bookmarks = new Bookmarks(this);
        Application = new Application(this);
    }

    public Application Application { get; }
    public string FullName { get; }
    public string Name => FullName[(FullName.LastIndexOfAny(new[] { '\\', '/' }) + 1)..];
    public int SaveFormat => (int)WdSaveFormat.wdFormatXMLDocument;
    public WdProtectionType ProtectionType => WdProtectionType.wdNoProtection;
    public bool TrackRevisions { get; set; }
    public Bookmarks Bookmarks { get; }
    public Characters Characters => new(this);

    /// <summary>A new range over the whole story on each call.</summary>
    public Range Content => new(this, 0, Story.Length);

    public Range Range(int Start, int End)
    {
        if (Start < 0 || Start > End || End > Story.Length) throw Errors.OutOfRange();
        return new Range(this, Start, End);
    }

    public void Activate() => Application.ActiveDocument = this;

    // ---- the host's side ----------------------------------------------------------------

    internal string Story { get; private set; }
    internal List<WdColorIndex> Highlight { get; }

    internal void Register(Range range)
    {
        if (_live.Count >= _pruneAt)
        {
            _live.RemoveAll(w => !w.TryGetTarget(out _));
            _pruneAt = Math.Max(1024, _live.Count * 2);
        }
        _live.Add(new WeakReference<Range>(range));
    }

    /// <summary>
    /// Replaces [s,e) with text, moves every live range but <paramref name="self"/> (the caller
    /// places that one) and records revisions while tracking is on. Word never deletes the
    /// document's final paragraph mark, and the story always ends with one. Returns the number
    /// of characters removed.
    /// </summary>
    internal int Replace(int s, int e, string text, Range self)
    {
        if (e > s && e == Story.Length) e--;
        int n = text.Length;
        if (s == e && n == 0) return 0;

        Story = string.Concat(Story.AsSpan(0, s), text, Story.AsSpan(e));
        Highlight.RemoveRange(s, e - s);
        Highlight.InsertRange(s, Enumerable.Repeat(WdColorIndex.wdAuto, n));
        if (!Story.EndsWith('\r'))
        {
            Story += "\r";
            Highlight.Add(WdColorIndex.wdAuto);
        }

        foreach (var weak in _live)
            if (weak.TryGetTarget(out var range) && !ReferenceEquals(range, self))
                range.Shift(s, e, n);

        if (TrackRevisions)
        {
            // Deleted text leaves the story; its revision is a point where it was.
            if (e > s) _revisions.Add(new Revision(new Range(this, s, s), WdRevisionType.wdRevisionDelete));
            if (n > 0) _revisions.Add(new Revision(new Range(this, s, s + n), WdRevisionType.wdRevisionInsert));
        }
        return e - s;
    }

    internal List<Revision> RevisionsTouching(int start, int end) => _revisions.FindAll(r => Touches(r.Range, start, end));

    internal void AcceptRevisions(int start, int end) => _revisions.RemoveAll(r => Touches(r.Range, start, end));

    private static bool Touches(Range r, int start, int end) => r.Start <= end && r.End >= start;

    /// <summary>The paragraph holding pos: up to and including its "\r" and a "\a" right after it.</summary>
    internal (int Start, int End) ParagraphAt(int pos)
    {
        string t = Story;
        pos = Math.Clamp(pos, 0, t.Length - 1);
        if (t[pos] == '\a' && pos > 0 && t[pos - 1] == '\r') pos--;
        int mark = t.IndexOf('\r', pos);
        int end = mark + 1 < t.Length && t[mark + 1] == '\a' ? mark + 2 : mark + 1;
        int prev = pos > 0 ? t.LastIndexOf('\r', pos - 1) : -1;
        int start = prev >= 0 && t[prev + 1] == '\a' ? prev + 2 : prev + 1;
        return (start, end);
    }

    /// <summary>
    /// The sentence holding pos. A sentence ends after ".", "!" or "?" (and any closing quotes or
    /// brackets) and the spaces that follow, or at its paragraph's mark, which belongs to the
    /// sentence it ends.
    /// </summary>
    internal (int Start, int End) SentenceAt(int pos)
    {
        var (ps, pe) = ParagraphAt(pos);
        string t = Story;
        int start = ps;
        for (int i = ps; i < pe; i++)
        {
            if (!IsStop(t[i])) continue;
            int j = i + 1;
            while (j < pe && (IsStop(t[j]) || "\"'”’)]".Contains(t[j]))) j++;
            int k = j;
            while (k < pe && t[k] == ' ') k++;
            // No space after the stop ("3.5"), or only spaces before the mark: no break here.
            if (k == j || t[k] == '\r' || t[k] == '\a')
            {
                i = j - 1;
                continue;
            }
            if (pos < k) return (start, k);
            start = k;
            i = k - 1;
        }
        return (start, pe);

        static bool IsStop(char c) => c == '.' || c == '!' || c == '?';
    }

    /// <summary>The whole units (by <paramref name="unitAt"/>) that [start,end) touches.</summary>
    internal List<(int Start, int End)> Spans(int start, int end, Func<int, (int Start, int End)> unitAt)
    {
        var last = unitAt(Math.Max(start, end - 1));
        var list = new List<(int Start, int End)> { unitAt(start) };
        while (list[^1].End < last.End) list.Add(unitAt(list[^1].End));
        return list;
    }
}

/// <summary>The characters of the main story, final paragraph mark included.</summary>
public class Characters
{
    private readonly Document _document;

    internal Characters(Document document) => _document = document;

    public int Count => _document.Story.Length;
}

/// <summary>A live span of a document's text.</summary>
public class Range
{
    private int _start;
    private int _end;
    private Find? _find;

    internal Range(Document document, int start, int end)
    {
        Doc = document;
        _start = start;
        _end = end;
        document.Register(this);
    }

    internal Document Doc { get; }

    public int Start
    {
        get => _start;
        set
        {
            _start = Clamp(value);
            if (_end < _start) _end = _start;
        }
    }

    public int End
    {
        get => _end;
        set
        {
            _end = Clamp(value);
            if (_start > _end) _start = _end;
        }
    }

    public void SetRange(int Start, int End)
    {
        _start = Clamp(Start);
        _end = Math.Max(_start, Clamp(End));
    }

    public Range Duplicate => new(Doc, _start, _end);

    public string Text
    {
        get => Doc.Story[_start.._end];
        set
        {
            string text = value ?? "";
            Doc.Replace(_start, _end, text, this);
            _end = _start + text.Length;
        }
    }

    /// <summary>Removes the span (a collapsed range deletes nothing here) and returns the count.</summary>
    public int Delete()
    {
        if (_start == _end) return 0;
        int removed = Doc.Replace(_start, _end, "", this);
        _end = _start;
        return removed;
    }

    public void InsertAfter(string Text)
    {
        int at = _end;
        Doc.Replace(at, at, Text ?? "", this);
        _end = at + (Text ?? "").Length;
    }

    public void InsertParagraphBefore()
    {
        Doc.Replace(_start, _start, "\r", this);
        _end++;
    }

    public void Select() => Doc.Application.Selection.Set(this);

    /// <summary>
    /// Kept per character. Reading gives wdUndefined when the characters differ; a collapsed
    /// range reads the character before it.
    /// </summary>
    public WdColorIndex HighlightColorIndex
    {
        get
        {
            var marks = Doc.Highlight;
            if (_start == _end) return _start > 0 ? marks[_start - 1] : WdColorIndex.wdAuto;
            for (int i = _start + 1; i < _end; i++)
                if (marks[i] != marks[_start]) return WdColorIndex.wdUndefined;
            return marks[_start];
        }
        set
        {
            for (int i = _start; i < _end; i++) Doc.Highlight[i] = value;
        }
    }

    public Sentences Sentences => new(this);
    public Paragraphs Paragraphs => new(this);
    public Tables Tables => new(this);
    public Revisions Revisions => new(this);
    public ListFormat ListFormat => new();
    public WdStoryType StoryType => WdStoryType.wdMainTextStory;
    public bool ShowAll { get; set; }
    public Find Find => _find ??= new Find(this);

    internal void Shift(int s, int e, int n)
    {
        int start = Move(_start, true);
        int end = Move(_end, false);
        _start = start;
        _end = Math.Max(start, end);

        int Move(int pos, bool isStart)
        {
            if (s == e) return (isStart ? pos >= s : pos > s) ? pos + n : pos;
            if (pos <= s) return pos;
            return pos < e ? s : pos + n - (e - s);
        }
    }

    private int Clamp(int pos) => Math.Clamp(pos, 0, Doc.Story.Length);
}

/// <summary>The sentences a range touches, worked out afresh on each call; 1-based.</summary>
public class Sentences
{
    private readonly Range _owner;

    internal Sentences(Range owner) => _owner = owner;

    public int Count => Spans().Count;
    public Range First => this[1];

    public Range this[int Index]
    {
        get
        {
            var spans = Spans();
            if (Index < 1 || Index > spans.Count) throw Errors.NoMember();
            return new Range(_owner.Doc, spans[Index - 1].Start, spans[Index - 1].End);
        }
    }

    private List<(int Start, int End)> Spans() => _owner.Doc.Spans(_owner.Start, _owner.End, _owner.Doc.SentenceAt);
}

/// <summary>The paragraphs a range touches, worked out afresh on each call; 1-based.</summary>
public class Paragraphs
{
    private readonly Range _owner;

    internal Paragraphs(Range owner) => _owner = owner;

    public int Count => Spans().Count;
    public Paragraph First => this[1];

    public Paragraph this[int Index]
    {
        get
        {
            var spans = Spans();
            if (Index < 1 || Index > spans.Count) throw Errors.NoMember();
            return new Paragraph(_owner.Doc, _owner.Doc.Story.LastIndexOf('\r', spans[Index - 1].End - 1));
        }
    }

    private List<(int Start, int End)> Spans() => _owner.Doc.Spans(_owner.Start, _owner.End, _owner.Doc.ParagraphAt);
}

/// <summary>
/// A paragraph, known by a live point on its mark, so it stays the same paragraph when text
/// is rewritten in it or paragraphs are inserted before it.
/// </summary>
public class Paragraph
{
    private readonly Range _mark;

    internal Paragraph(Document document, int mark) => _mark = new Range(document, mark, mark);

    public Range Range
    {
        get
        {
            var (start, end) = _mark.Doc.ParagraphAt(_mark.Start);
            return new Range(_mark.Doc, start, end);
        }
    }
}

/// <summary>Tables touching a range: 1 when its paragraphs hold a cell end ("\a"), else 0.</summary>
public class Tables
{
    private readonly Range _owner;

    internal Tables(Range owner) => _owner = owner;

    public int Count
    {
        get
        {
            var doc = _owner.Doc;
            int start = doc.ParagraphAt(_owner.Start).Start;
            int end = doc.ParagraphAt(Math.Max(_owner.Start, _owner.End - 1)).End;
            return doc.Story.IndexOf('\a', start, end - start) >= 0 ? 1 : 0;
        }
    }
}

/// <summary>The tracked revisions that intersect or touch a range.</summary>
public class Revisions : IEnumerable
{
    private readonly Range _owner;

    internal Revisions(Range owner) => _owner = owner;

    public int Count => _owner.Doc.RevisionsTouching(_owner.Start, _owner.End).Count;

    public void AcceptAll() => _owner.Doc.AcceptRevisions(_owner.Start, _owner.End);

    public IEnumerator GetEnumerator() => _owner.Doc.RevisionsTouching(_owner.Start, _owner.End).GetEnumerator();
}

/// <summary>
/// One tracked change. Deleted text leaves the story here, so a deletion's range is the point
/// where it was.
/// </summary>
public class Revision
{
    internal Revision(Range range, WdRevisionType type) => (Range, Type) = (range, type);

    public Range Range { get; }
    public WdRevisionType Type { get; }
}

/// <summary>Plain text carries no list numbering.</summary>
public class ListFormat
{
    internal ListFormat() { }

    public WdListType ListType => WdListType.wdListNoNumbering;
    public string ListString => "";
}

/// <summary>
/// Plain-text search inside its range's [Start,End) only (wildcards and wrapping are not
/// served). A match moves the range onto it.
/// </summary>
public class Find
{
    private readonly Range _range;

    internal Find(Range range) => _range = range;

    public string Text { get; set; } = "";
    public bool MatchCase { get; set; }
    public bool MatchWholeWord { get; set; }
    public bool MatchWildcards { get; set; }
    public bool Forward { get; set; } = true;
    public WdFindWrap Wrap { get; set; } = WdFindWrap.wdFindStop;

    public void ClearFormatting() { }

    public bool Execute()
    {
        string story = _range.Doc.Story;
        string what = Text ?? "";
        int s = _range.Start, e = _range.End, n = what.Length;
        if (n == 0 || e - s < n) return false;

        var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        for (int k = 0; k <= e - s - n; k++)
        {
            int i = Forward ? s + k : e - n - k;
            if (!story.AsSpan(i, n).Equals(what, comparison)) continue;
            if (MatchWholeWord && (i > 0 && char.IsLetterOrDigit(story[i - 1])
                                   || i + n < story.Length && char.IsLetterOrDigit(story[i + n])))
                continue;
            _range.SetRange(i, i + n);
            return true;
        }
        return false;
    }
}

/// <summary>A document's bookmarks; names compare ignoring case, as in Word.</summary>
public class Bookmarks : IEnumerable
{
    private readonly Document _document;
    private readonly List<Bookmark> _items = new();

    internal Bookmarks(Document document) => _document = document;

    public int Count => _items.Count;

    public bool Exists(string Name) => _items.Any(b => Same(b.Name, Name));

    public Bookmark this[string Name] => _items.FirstOrDefault(b => Same(b.Name, Name)) ?? throw Errors.NoMember();

    /// <summary>Adds or moves the named bookmark to Range (a Range; the selection if null).</summary>
    public Bookmark Add(string Name, object? Range = null)
    {
        var at = Range as Range ?? _document.Application.Selection.Range;
        _items.RemoveAll(b => Same(b.Name, Name));
        var bookmark = new Bookmark(this, Name, at);
        _items.Add(bookmark);
        return bookmark;
    }

    // A snapshot, so bookmarks can be deleted while the caller walks them.
    public IEnumerator GetEnumerator() => _items.ToArray().GetEnumerator();

    internal void Remove(Bookmark bookmark) => _items.Remove(bookmark);

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

public class Bookmark
{
    private readonly Bookmarks _owner;
    private readonly Range _range;

    internal Bookmark(Bookmarks owner, string name, Range range)
    {
        _owner = owner;
        Name = name;
        _range = range.Duplicate;
    }

    public string Name { get; }
    public Range Range => _range.Duplicate;

    public void Delete() => _owner.Remove(this);
}

internal static class Errors
{
    private const int InvalidArgument = unchecked((int)0x80070057);

    internal static COMException OutOfRange() => new("Value out of range.", InvalidArgument);

    internal static COMException NoMember() => new("The requested member of the collection does not exist.", InvalidArgument);
}
