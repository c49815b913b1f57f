using Antlr4.Runtime;

namespace Torlatro.Ingestion.Core.Provider.Providers.Airflow.Parsing.Generated;

/// <summary>
/// Base of the generated <see cref="Python3Lexer"/>: gives the token stream Python's line
/// structure. A line break ends a logical line (NEWLINE) unless brackets are open or the next
/// line is blank or a comment; a change of indentation gives INDENT or DEDENTs against a stack of
/// levels; at the end of input the open line is closed and every level is dedented.
/// </summary>
public abstract class Python3LexerBase : Lexer
{
    private readonly Queue<IToken> _pending = new();
    private readonly Stack<int> _indents = new();
    private int _openBrackets;
    private int _lastType = TokenConstants.InvalidType;

    protected Python3LexerBase(ICharStream input)
        : base(input)
    {
    }

    protected Python3LexerBase(ICharStream input, TextWriter output, TextWriter errorOutput)
        : base(input, output, errorOutput)
    {
    }

    public override IToken NextToken()
    {
        while (_pending.Count == 0)
        {
            var token = base.NextToken();
            switch (token.Type)
            {
                case Python3Lexer.OPEN_PAREN or Python3Lexer.OPEN_BRACK or Python3Lexer.OPEN_BRACE:
                    _openBrackets++;
                    Enqueue(token);
                    break;
                case Python3Lexer.CLOSE_PAREN or Python3Lexer.CLOSE_BRACK or Python3Lexer.CLOSE_BRACE:
                    if (_openBrackets > 0) _openBrackets--;
                    Enqueue(token);
                    break;
                case Python3Lexer.NEWLINE:
                    OnLineBreak(token);
                    break;
                case TokenConstants.EOF:
                    OnEnd(token);
                    break;
                default:
                    Enqueue(token);
                    break;
            }
        }
        return _pending.Dequeue();
    }

    public override void Reset()
    {
        _pending.Clear();
        _indents.Clear();
        _openBrackets = 0;
        _lastType = TokenConstants.InvalidType;
        base.Reset();
    }

    private void OnLineBreak(IToken newline)
    {
        // Inside brackets lines join implicitly; a blank or comment-only line ends nothing.
        var next = InputStream.LA(1);
        if (_openBrackets > 0 || next is '\r' or '\n' or '#' || next == IntStreamConstants.EOF)
            return;
        // Nothing to end before the first statement.
        if (_lastType == TokenConstants.InvalidType)
            return;

        Enqueue(newline);
        var indent = IndentWidth(newline.Text);
        var current = _indents.Count > 0 ? _indents.Peek() : 0;
        if (indent > current)
        {
            _indents.Push(indent);
            Enqueue(Synthetic(Python3Lexer.INDENT, "<INDENT>", newline));
            return;
        }
        while (_indents.Count > 0 && _indents.Peek() > indent)
        {
            _indents.Pop();
            Enqueue(Synthetic(Python3Lexer.DEDENT, "<DEDENT>", newline));
        }
    }

    private void OnEnd(IToken eof)
    {
        if (_lastType == TokenConstants.EOF)
        {
            Enqueue(eof);
            return;
        }
        if (_lastType is not (TokenConstants.InvalidType or Python3Lexer.NEWLINE or Python3Lexer.DEDENT))
            Enqueue(Synthetic(Python3Lexer.NEWLINE, "\n", eof));
        while (_indents.Count > 0)
        {
            _indents.Pop();
            Enqueue(Synthetic(Python3Lexer.DEDENT, "<DEDENT>", eof));
        }
        Enqueue(eof);
    }

    // Columns of the whitespace after the line break: a tab goes to the next multiple of 8 and a
    // form feed starts the count again, as the reference says (2.1.8).
    private static int IndentWidth(string text)
    {
        var width = 0;
        foreach (var c in text)
        {
            switch (c)
            {
                case ' ': width++; break;
                case '\t': width = (width / 8 + 1) * 8; break;
                case '\f': width = 0; break;
            }
        }
        return width;
    }

    private IToken Synthetic(int type, string text, IToken at)
    {
        // Zero-width token placed at the end of the token it follows.
        return new CommonToken(Tuple.Create((ITokenSource)this, (ICharStream)InputStream), type, DefaultTokenChannel, at.StopIndex + 1, at.StopIndex)
        {
            Text = text,
            Line = at.Line,
            Column = at.Column
        };
    }

    private void Enqueue(IToken token)
    {
        _pending.Enqueue(token);
        _lastType = token.Type;
    }
}
