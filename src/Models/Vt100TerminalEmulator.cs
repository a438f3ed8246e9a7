using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SmartTerminal.Models;

/// <summary>
/// Small VT100/ANSI screen emulator for captured COMMAND terminal output.
/// It models a terminal buffer, cursor movement, scrolling, erase modes and
/// common screen/private modes.
/// </summary>
public sealed class Vt100TerminalEmulator
{
    private const int MaxScrollbackLines = 2000;

    /// <summary>
    /// Each cell holds only a character; colors and attributes in the stream are parsed and then
    /// dropped, so a blank cell is always a space.
    /// </summary>
    private struct Cell
    {
        public char Char;
        public static Cell Blank => new() { Char = ' ' };
    }

    private int _rows;
    private int _cols;
    private Cell[,] _mainBuffer;
    private Cell[,] _altBuffer;
    private int _row;
    private int _col;
    private int _savedRow;
    private int _savedCol;
    private int _scrollTop;
    private int _scrollBottom;
    private bool _inEscape;
    private bool _inCsi;
    private bool _inOsc;
    private bool _oscEscSeen;
    private bool _skipNextChar;
    private readonly List<string> _scrollback = new();
    private bool _wrapMode = true;
    private bool _cursorVisible = true;

    private readonly StringBuilder _csi = new();

    /// <summary>
    /// Creates an emulator with fixed virtual terminal dimensions.
    /// </summary>
    /// <param name="rows">Number of visible terminal rows.</param>
    /// <param name="cols">Number of visible terminal columns.</param>
    public Vt100TerminalEmulator(int rows, int cols)
    {
        Resize(rows, cols);
    }

    /// <summary>
    /// True while an application has switched to the terminal alternate screen
    /// buffer, for example vim, less or top.
    /// </summary>
    public bool IsAlternateScreen { get; private set; }

    /// <summary>
    /// True when terminal applications requested application cursor-key mode.
    /// Arrow keys can then be encoded as ESC O A/B/C/D by the input layer.
    /// </summary>
    public bool ApplicationCursorKeys { get; private set; }

    /// <summary>
    /// True when bracketed paste mode was requested by an application.
    /// </summary>
    public bool BracketedPasteMode { get; private set; }

    /// <summary>
    /// Clears the emulator state and both screen buffers.
    /// </summary>
    public void Reset()
    {
        ClearBuffer(_mainBuffer);
        ClearBuffer(_altBuffer);
        _scrollback.Clear();
        _row = 0;
        _col = 0;
        _savedRow = 0;
        _savedCol = 0;
        _scrollTop = 0;
        _scrollBottom = _rows - 1;
        _wrapMode = true;
        _cursorVisible = true;
        _inEscape = false;
        _inCsi = false;
        _inOsc = false;
        _oscEscSeen = false;
        _skipNextChar = false;
        _csi.Clear();
        IsAlternateScreen = false;
        ApplicationCursorKeys = false;
        BracketedPasteMode = false;
    }

    /// <summary>
    /// Resizes the virtual terminal. Existing visible text is preserved in the
    /// top-left overlapping area.
    /// </summary>
    /// <param name="rows">Number of visible terminal rows.</param>
    /// <param name="cols">Number of visible terminal columns.</param>
    public void Resize(int rows, int cols)
    {
        // The size never goes below 10 rows by 40 columns, so every buffer index used elsewhere
        // has room.
        rows = Math.Max(10, rows);
        cols = Math.Max(40, cols);

        var oldMain = _mainBuffer;
        var oldAlt = _altBuffer;
        var oldRows = _rows;
        var oldCols = _cols;
        _rows = rows;
        _cols = cols;
        _mainBuffer = NewBuffer(rows, cols);
        _altBuffer = NewBuffer(rows, cols);
        CopyBuffer(oldMain, oldRows, oldCols, _mainBuffer);
        CopyBuffer(oldAlt, oldRows, oldCols, _altBuffer);
        // Resize resets the scroll region to the full screen and clamps the cursor and saved
        // cursor into the new bounds. Scrollback lines keep their original widths.
        _row = Math.Clamp(_row, 0, _rows - 1);
        _col = Math.Clamp(_col, 0, _cols - 1);
        _savedRow = Math.Clamp(_savedRow, 0, _rows - 1);
        _savedCol = Math.Clamp(_savedCol, 0, _cols - 1);
        _scrollTop = 0;
        _scrollBottom = _rows - 1;
    }

    /// <summary>
    /// Processes captured text, including ANSI/VT escape sequences, and returns
    /// the terminal render after the chunk has been processed.
    /// </summary>
    /// <param name="text">Raw text captured from the COMMAND process.</param>
    public string Process(string text)
    {
        if (string.IsNullOrEmpty(text)) return Render();
        foreach (var ch in text)
            ProcessChar(ch);

        return Render();
    }

    /// <summary>
    /// Renders the active screen buffer into text. The main buffer includes a
    /// local scrollback area; the alternate screen does not.
    /// </summary>
    public string Render()
    {
        var sb = new StringBuilder();
        if (!IsAlternateScreen)
            foreach (var line in _scrollback) sb.AppendLine(line);

        var active = ActiveBuffer;
        // On the main screen, trailing blank rows below both the cursor and the last text are left
        // out, so the scrollback runs straight into the live output. The alternate screen always
        // renders all rows.
        var last = IsAlternateScreen ? _rows : Math.Max(_row, LastNonBlankRow(active)) + 1;
        for (var y = 0; y < last; y++)
            sb.AppendLine(RenderLine(active, y));

        // Trimming drops the line break after the last row, which would otherwise leave an extra
        // empty line in the render.
        return sb.ToString().TrimEnd('\r', '\n');
    }

    /// <summary>
    /// Returns the current visible screen text without scrollback, skipping
    /// blank lines. It is useful for UI logic that reacts to prompt/screen state.
    /// </summary>
    public string GetVisibleText()
    {
        var active = ActiveBuffer;
        var sb = new StringBuilder();
        for (var y = 0; y < _rows; y++)
        {
            var line = RenderLine(active, y).TrimEnd();
            if (line.Length > 0) sb.AppendLine(line);
        }

        return sb.ToString().TrimEnd();
    }

    private Cell[,] ActiveBuffer => IsAlternateScreen ? _altBuffer : _mainBuffer;

    /// <summary>
    /// Handles one character from the captured stream. Escape, CSI and OSC
    /// parsing is performed incrementally so VT traffic can arrive in chunks.
    /// </summary>
    /// <param name="ch">Character to process.</param>
    private void ProcessChar(char ch)
    {
        // Set after an ESC that starts a charset or line-attribute designation (for example ESC (
        // B); the one selector character that follows is dropped so it is not printed.
        if (_skipNextChar)
        {
            _skipNextChar = false;
            return;
        }

        if (_inOsc)
        {
            if (ch == '\a')
            {
                _inOsc = false;
                _oscEscSeen = false;
                return;
            }

            if (_oscEscSeen && ch == '\\')
            {
                _inOsc = false;
                _oscEscSeen = false;
                return;
            }

            // ESC only ends an OSC string when the very next character is a backslash (ST); any
            // other character clears the flag, so a lone ESC inside the string is ignored.
            _oscEscSeen = ch == '\x1b';
            return;
        }

        if (_inCsi)
        {
            // A CSI sequence ends at any final byte from '@' to '~'. Parameter and intermediate
            // bytes collect in _csi, so the sequence may be split across Process calls.
            if (ch >= '@' && ch <= '~')
            {
                ExecuteCsi(ch, _csi.ToString());
                _csi.Clear();
                _inCsi = false;
            }
            else
            {
                _csi.Append(ch);
            }

            return;
        }

        if (_inEscape)
        {
            _inEscape = false;
            switch (ch)
            {
                case '[':
                    _inCsi = true;
                    _csi.Clear();
                    return;
                case ']':
                    _inOsc = true;
                    _oscEscSeen = false;
                    return;
                case 'D':
                    Index();
                    return;
                case 'M':
                    ReverseIndex();
                    return;
                case 'E':
                    _col = 0;
                    Index();
                    return;
                case '7':
                    SaveCursor();
                    return;
                case '8':
                    RestoreCursor();
                    return;
                case 'c':
                    Reset();
                    return;
                case '#':
                case '(':
                case ')':
                case '*':
                case '+':
                case '-':
                case '.':
                case '/':
                    _skipNextChar = true;
                    return;
                default:
                    return;
            }
        }

        switch (ch)
        {
            case '\x1b':
                _inEscape = true;
                return;
            case '\r':
                _col = 0;
                return;
            case '\n' or '\x0b' or '\x0c':
                Index();
                return;
            case '\b':
                _col = Math.Max(0, _col - 1);
                return;
            case '\t':
                // Tab stops are fixed every 8 columns and never reach past the last column. For
                // example, column 13 moves to 16, and column 78 on an 80-column screen moves to
                // 79.
                _col = Math.Min(_cols - 1, (_col / 8 + 1) * 8);
                return;
            case '\a':
                return;
            default:
                if (ch < ' ') return;
                WriteChar(ch);
                return;
        }
    }

    /// <summary>
    /// Executes a complete control sequence introducer command such as cursor
    /// movements, erase commands or private mode changes.
    /// </summary>
    /// <param name="command">Final CSI command byte.</param>
    /// <param name="rawParams">Raw parameter text from the sequence.</param>
    private void ExecuteCsi(char command, string rawParams)
    {
        // Only a leading '?' marks DEC private modes. '>' and '!' prefixes are stripped as well,
        // so those sequences fall through to the ordinary command handling.
        var isPrivate = rawParams.StartsWith("?", StringComparison.Ordinal);
        var p = ParseParams(rawParams.TrimStart('?', '>', '!'));
        switch (command)
        {
            case 'A':
                // Cursor up stops at the top margin even when the cursor starts above the scroll
                // region.
                _row = Math.Max(_scrollTop, _row - ParamOrDefault(p, 0, 1));
                return;
            case 'B':
                // The step is first capped at the row count, so very large parameters cannot
                // overflow when added to _row.
                _row = Math.Min(_scrollBottom, _row + Math.Min(ParamOrDefault(p, 0, 1), _rows));
                return;
            case 'C':
                _col = Math.Min(_cols - 1, _col + Math.Min(ParamOrDefault(p, 0, 1), _cols));
                return;
            case 'D':
                _col = Math.Max(0, _col - ParamOrDefault(p, 0, 1));
                return;
            case 'E':
                _row = Math.Min(_scrollBottom, _row + Math.Min(ParamOrDefault(p, 0, 1), _rows));
                _col = 0;
                return;
            case 'F':
                _row = Math.Max(_scrollTop, _row - ParamOrDefault(p, 0, 1));
                _col = 0;
                return;
            case 'G' or '`':
                _col = Math.Clamp(ParamOrDefault(p, 0, 1) - 1, 0, _cols - 1);
                return;
            case 'H' or 'f':
                MoveCursor(ParamOrDefault(p, 0, 1), ParamOrDefault(p, 1, 1));
                return;
            case 'J':
                EraseDisplay(ParamOrDefault(p, 0, 0));
                return;
            case 'K':
                EraseLine(ParamOrDefault(p, 0, 0));
                return;
            case 'L':
                InsertLines(ParamOrDefault(p, 0, 1));
                return;
            case 'M':
                DeleteLines(ParamOrDefault(p, 0, 1));
                return;
            case 'P':
                DeleteChars(ParamOrDefault(p, 0, 1));
                return;
            case 'S':
                ScrollUp(ActiveBuffer, _scrollTop, _scrollBottom, ParamOrDefault(p, 0, 1));
                return;
            case 'T':
                ScrollDown(ActiveBuffer, _scrollTop, _scrollBottom, ParamOrDefault(p, 0, 1));
                return;
            case 'X':
                EraseChars(ParamOrDefault(p, 0, 1));
                return;
            case 'd':
                _row = Math.Clamp(ParamOrDefault(p, 0, 1) - 1, 0, _rows - 1);
                return;
            // The when clause covers both 'h' and 'l'. Non-private set and reset mode sequences
            // match no case and are ignored.
            case 'h' or 'l' when isPrivate:
                HandlePrivateMode(command == 'h', p);
                return;
            case 'r':
                SetScrollRegion(p);
                return;
            case '@':
                InsertChars(ParamOrDefault(p, 0, 1));
                return;
            case 's':
                SaveCursor();
                return;
            case 'u':
                RestoreCursor();
                return;
        }
    }

    /// <summary>
    /// Applies DEC private modes requested by terminal applications.
    /// </summary>
    /// <param name="enabled">True for <c>h</c>, false for <c>l</c>.</param>
    /// <param name="p">Decoded numeric mode parameters.</param>
    private void HandlePrivateMode(bool enabled, int[] p)
    {
        foreach (var mode in p)
        {
            switch (mode)
            {
                case 1:
                    ApplicationCursorKeys = enabled;
                    break;
                case 7:
                    _wrapMode = enabled;
                    break;
                case 25:
                    _cursorVisible = enabled;
                    break;
                case 47 or 1047 or 1049:
                    // Modes 1047 and 1049 clear the alternate screen when it is entered, while 47
                    // keeps its old contents. All three save the cursor when entering and restore
                    // it when leaving.
                    SetAlternateScreen(enabled, mode is 1049 or 1047);
                    break;
                case 2004:
                    BracketedPasteMode = enabled;
                    break;
            }
        }
    }

    /// <summary>
    /// Enables or disables the alternate screen buffer. Vim, less and full-screen
    /// terminal applications depend on this behavior.
    /// </summary>
    /// <param name="enabled">True to enter alternate screen.</param>
    /// <param name="clear">True to clear the alternate screen while entering.</param>
    private void SetAlternateScreen(bool enabled, bool clear)
    {
        if (enabled)
        {
            // The cursor is saved before moving to home so that leaving the alternate screen can
            // put it back where it was on the main screen.
            SaveCursor();
            IsAlternateScreen = true;
            if (clear) ClearBuffer(_altBuffer);
            _row = 0;
            _col = 0;
            _scrollTop = 0;
            _scrollBottom = _rows - 1;
            return;
        }

        // Leaving the alternate screen keeps its contents, so a later mode 47 entry shows them
        // again.
        IsAlternateScreen = false;
        RestoreCursor();
        _scrollTop = 0;
        _scrollBottom = _rows - 1;
    }

    /// <summary>
    /// Applies a DECSTBM scroll region and moves the cursor to the top-left of
    /// the active region.
    /// </summary>
    /// <param name="p">Decoded numeric parameters.</param>
    private void SetScrollRegion(int[] p)
    {
        _scrollTop = Math.Clamp(ParamOrDefault(p, 0, 1) - 1, 0, _rows - 1);
        _scrollBottom = Math.Clamp(ParamOrDefault(p, 1, _rows) - 1, 0, _rows - 1);
        // A region with a bottom at or above its top is invalid and falls back to the whole
        // screen. For example, "5;5r" gives the full height.
        if (_scrollBottom <= _scrollTop)
        {
            _scrollTop = 0;
            _scrollBottom = _rows - 1;
        }

        _row = _scrollTop;
        _col = 0;
    }

    private void MoveCursor(int row, int col)
    {
        _row = Math.Clamp(row - 1, 0, _rows - 1);
        _col = Math.Clamp(col - 1, 0, _cols - 1);
    }

    private void SaveCursor()
    {
        _savedRow = _row;
        _savedCol = _col;
    }

    private void RestoreCursor()
    {
        _row = Math.Clamp(_savedRow, 0, _rows - 1);
        _col = Math.Clamp(_savedCol, 0, _cols - 1);
    }

    private void WriteChar(char ch)
    {
        var buffer = ActiveBuffer;
        buffer[_row, _col].Char = ch;

        // At the last column the character is written and the cursor stays put unless wrap mode is
        // on; with wrap off, later characters overwrite that same cell.
        if (_col == _cols - 1)
        {
            if (_wrapMode)
            {
                _col = 0;
                Index();
            }
        }
        else
        {
            _col++;
        }
    }

    /// <summary>
    /// Moves to the next line, scrolling the active scroll region when the
    /// cursor is on its bottom margin.
    /// </summary>
    private void Index()
    {
        // The cursor only scrolls when it sits exactly on the bottom margin. Below the region it
        // moves down until it reaches the last row and then stays there.
        if (_row == _scrollBottom)
            ScrollUp(ActiveBuffer, _scrollTop, _scrollBottom, 1);
        else
            _row = Math.Min(_rows - 1, _row + 1);
    }

    /// <summary>
    /// Moves to the previous line, scrolling down when the cursor is on the top
    /// margin.
    /// </summary>
    private void ReverseIndex()
    {
        if (_row == _scrollTop)
            ScrollDown(ActiveBuffer, _scrollTop, _scrollBottom, 1);
        else
            _row = Math.Max(0, _row - 1);
    }

    /// <summary>
    /// Inserts blank cells at the cursor and shifts the rest of the row right.
    /// </summary>
    /// <param name="count">Number of cells to insert.</param>
    private void InsertChars(int count)
    {
        // The count is limited to the cells from the cursor to the right edge, so a zero or
        // oversized count never shifts cells past the end of the row.
        count = Math.Clamp(count, 1, _cols - _col);
        var buffer = ActiveBuffer;
        for (var col = _cols - 1; col >= _col + count; col--)
            buffer[_row, col] = buffer[_row, col - count];
        for (var col = _col; col < _col + count; col++)
            buffer[_row, col] = Cell.Blank;
    }

    /// <summary>
    /// Deletes cells at the cursor and shifts the rest of the row left.
    /// </summary>
    /// <param name="count">Number of cells to delete.</param>
    private void DeleteChars(int count)
    {
        count = Math.Clamp(count, 1, _cols - _col);
        var buffer = ActiveBuffer;
        for (var col = _col; col < _cols - count; col++)
            buffer[_row, col] = buffer[_row, col + count];
        for (var col = _cols - count; col < _cols; col++)
            buffer[_row, col] = Cell.Blank;
    }

    /// <summary>
    /// Erases cells from the cursor rightward without moving remaining text.
    /// </summary>
    /// <param name="count">Number of cells to erase.</param>
    private void EraseChars(int count)
    {
        count = Math.Clamp(count, 1, _cols - _col);
        var buffer = ActiveBuffer;
        for (var col = _col; col < _col + count; col++)
            buffer[_row, col] = Cell.Blank;
    }

    /// <summary>
    /// Inserts blank lines inside the scroll region, starting at the cursor row.
    /// </summary>
    /// <param name="count">Number of lines to insert.</param>
    private void InsertLines(int count)
    {
        // Insert and delete line do nothing when the cursor is outside the scroll region, and they
        // only shift rows between the cursor and the bottom margin.
        if (_row < _scrollTop || _row > _scrollBottom) return;
        ScrollDown(ActiveBuffer, _row, _scrollBottom, count);
    }

    /// <summary>
    /// Deletes lines inside the scroll region, starting at the cursor row.
    /// </summary>
    /// <param name="count">Number of lines to delete.</param>
    private void DeleteLines(int count)
    {
        if (_row < _scrollTop || _row > _scrollBottom) return;
        ScrollUp(ActiveBuffer, _row, _scrollBottom, count);
    }

    /// <summary>
    /// Executes erase-in-display modes: cursor-to-end, start-to-cursor or whole
    /// display clear. Mode 3 additionally clears the scrollback.
    /// </summary>
    /// <param name="mode">VT erase-in-display mode.</param>
    private void EraseDisplay(int mode)
    {
        var buffer = ActiveBuffer;
        switch (mode)
        {
            case 1:
                for (var row = 0; row <= _row; row++)
                {
                    // Mode 1 erases up to and including the cursor cell. The default mode erases
                    // from the cursor cell to the end of the screen.
                    var limit = row == _row ? _col : _cols - 1;
                    for (var col = 0; col <= limit; col++)
                        buffer[row, col] = Cell.Blank;
                }
                return;
            case 2 or 3:
                ClearBuffer(buffer);
                // Mode 3 also clears the scrollback, but only when it is applied to the main
                // buffer's screen. It still homes the cursor, the same as mode 2.
                if (mode == 3) _scrollback.Clear();
                _row = 0;
                _col = 0;
                return;
            default:
                for (var row = _row; row < _rows; row++)
                {
                    var start = row == _row ? _col : 0;
                    for (var col = start; col < _cols; col++)
                        buffer[row, col] = Cell.Blank;
                }
                return;
        }
    }

    private void EraseLine(int mode)
    {
        var buffer = ActiveBuffer;
        // Mode 0 erases from the cursor to the end of the line, mode 1 from the start of the line
        // to the cursor, and mode 2 the whole line. Any other value erases just the cursor cell.
        var start = mode == 1 ? 0 : _col;
        var end = mode == 0 ? _cols - 1 : _col;
        if (mode == 2)
        {
            start = 0;
            end = _cols - 1;
        }

        for (var col = start; col <= end; col++)
            buffer[_row, col] = Cell.Blank;
    }

    private void ScrollUp(Cell[,] buffer, int top, int bottom, int count)
    {
        // The count is kept to at least 1 and at most the region height, so a huge parameter
        // clears the region without looping past its size. For example, 500 on a 24-row region
        // runs 24 times.
        count = Math.Clamp(count, 1, bottom - top + 1);
        for (var i = 0; i < count; i++)
        {
            // Only a full-screen scroll on the main buffer feeds the scrollback. Scrolls inside a
            // region, line deletes and anything on the alternate screen discard the top row.
            if (!IsAlternateScreen && top == 0 && bottom == _rows - 1)
                AddScrollbackLine(RenderLine(buffer, 0, includeCursor: false).TrimEnd());

            for (var row = top; row < bottom; row++)
                CopyRow(buffer, row + 1, row);
            ClearRow(buffer, bottom);
        }
    }

    private void ScrollDown(Cell[,] buffer, int top, int bottom, int count)
    {
        count = Math.Clamp(count, 1, bottom - top + 1);
        for (var i = 0; i < count; i++)
        {
            for (var row = bottom; row > top; row--)
                CopyRow(buffer, row - 1, row);
            ClearRow(buffer, top);
        }
    }

    private void AddScrollbackLine(string line)
    {
        // The history keeps at most MaxScrollbackLines entries; when it grows past that, the
        // oldest entries are dropped first.
        _scrollback.Add(line);
        while (_scrollback.Count > MaxScrollbackLines) _scrollback.RemoveAt(0);
    }

    private void CopyRow(Cell[,] buffer, int source, int target)
    {
        for (var col = 0; col < _cols; col++)
            buffer[target, col] = buffer[source, col];
    }

    private void ClearRow(Cell[,] buffer, int row)
    {
        for (var col = 0; col < _cols; col++)
            buffer[row, col] = Cell.Blank;
    }

    private string RenderLine(Cell[,] buffer, int row, bool includeCursor = true)
    {
        var chars = new char[_cols];
        for (var col = 0; col < _cols; col++)
            chars[col] = buffer[row, col].Char;

        if (includeCursor && _cursorVisible && row == _row)
            chars[_col] = chars[_col] == ' ' ? '_' : chars[_col];

        return new string(chars);
    }

    private int LastNonBlankRow(Cell[,] buffer)
    {
        for (var row = _rows - 1; row >= 0; row--)
            for (var col = 0; col < _cols; col++)
                if (buffer[row, col].Char != ' ') return row;

        // An all-blank screen reports row 0, so Render still outputs at least one line.
        return 0;
    }

    private static Cell[,] NewBuffer(int rows, int cols)
    {
        var buffer = new Cell[rows, cols];
        for (var row = 0; row < rows; row++)
            for (var col = 0; col < cols; col++)
                buffer[row, col] = Cell.Blank;

        return buffer;
    }

    private static void ClearBuffer(Cell[,] buffer)
    {
        for (var row = 0; row < buffer.GetLength(0); row++)
            for (var col = 0; col < buffer.GetLength(1); col++)
                buffer[row, col] = Cell.Blank;
    }

    private static void CopyBuffer(Cell[,] source, int sourceRows, int sourceCols, Cell[,] target)
    {
        // Null or zero size happens on the first call from the constructor, when there is no
        // previous buffer to copy.
        if (source == null || sourceRows == 0 || sourceCols == 0) return;
        var rows = Math.Min(sourceRows, target.GetLength(0));
        var cols = Math.Min(sourceCols, target.GetLength(1));
        for (var row = 0; row < rows; row++)
            for (var col = 0; col < cols; col++)
                target[row, col] = source[row, col];
    }

    private static int[] ParseParams(string paramText)
    {
        if (string.IsNullOrEmpty(paramText)) return Array.Empty<int>();
        var parts = paramText.Split(';');
        var result = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            result[i] = int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;
        return result;
    }

    private static int ParamOrDefault(int[] p, int index, int defaultValue)
    {
        if (index >= p.Length) return defaultValue;
        // A value of 0 means the parameter was omitted, so "0A" moves the cursor by 1, the same as
        // a bare "A".
        return p[index] == 0 ? defaultValue : p[index];
    }
}
