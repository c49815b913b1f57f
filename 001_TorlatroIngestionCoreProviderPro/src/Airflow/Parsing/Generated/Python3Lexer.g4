// Tokens of Python 3 source, after chapter 2 (lexical analysis) of the Python language reference.
// The lexer itself only marks line breaks; Python3LexerBase turns them into NEWLINE, INDENT and
// DEDENT as the reference's line structure rules describe. Soft keywords (match, case, _) are
// tokens of their own, and the parser's `name` rule takes them back as names.

lexer grammar Python3Lexer;

options {
    superClass = Python3LexerBase;
}

tokens {
    INDENT,
    DEDENT
}

// Keywords (reference 2.3.1) and the soft keywords of the match statement (2.3.2).
FALSE       : 'False';
NONE        : 'None';
TRUE        : 'True';
AND         : 'and';
AS          : 'as';
ASSERT      : 'assert';
ASYNC       : 'async';
AWAIT       : 'await';
BREAK       : 'break';
CASE        : 'case';
CLASS       : 'class';
CONTINUE    : 'continue';
DEF         : 'def';
DEL         : 'del';
ELIF        : 'elif';
ELSE        : 'else';
EXCEPT      : 'except';
FINALLY     : 'finally';
FOR         : 'for';
FROM        : 'from';
GLOBAL      : 'global';
IF          : 'if';
IMPORT      : 'import';
IN          : 'in';
IS          : 'is';
LAMBDA      : 'lambda';
MATCH       : 'match';
NONLOCAL    : 'nonlocal';
NOT         : 'not';
OR          : 'or';
PASS        : 'pass';
RAISE       : 'raise';
RETURN      : 'return';
TRY         : 'try';
UNDERSCORE  : '_';
WHILE       : 'while';
WITH        : 'with';
YIELD       : 'yield';

// A logical line ends here unless brackets are open; the indentation of the next line is part of
// the token so the base class can measure it.
NEWLINE     : ('\r'? '\n' | '\r') [ \t\f]*;

// Literals (2.4).
NUMBER      : INTEGER | FLOAT_NUMBER | IMAG_NUMBER;
STRING      : STRING_PREFIX? (LONG_STRING | SHORT_STRING);

// Identifiers (2.3): the categories the reference lists for the first and the following characters.
NAME        : ID_START ID_CONTINUE*;

// Operators and delimiters (2.5, 2.6).
ELLIPSIS            : '...';
DOT                 : '.';
STAR                : '*';
OPEN_PAREN          : '(';
CLOSE_PAREN         : ')';
COMMA               : ',';
COLON               : ':';
SEMI_COLON          : ';';
POWER               : '**';
ASSIGN              : '=';
OPEN_BRACK          : '[';
CLOSE_BRACK         : ']';
OR_OP               : '|';
XOR                 : '^';
AND_OP              : '&';
LEFT_SHIFT          : '<<';
RIGHT_SHIFT         : '>>';
ADD                 : '+';
MINUS               : '-';
DIV                 : '/';
MOD                 : '%';
IDIV                : '//';
NOT_OP              : '~';
OPEN_BRACE          : '{';
CLOSE_BRACE         : '}';
LESS_THAN           : '<';
GREATER_THAN        : '>';
EQUALS              : '==';
GT_EQ               : '>=';
LT_EQ               : '<=';
NOT_EQ              : '!=';
AT                  : '@';
ARROW               : '->';
WALRUS              : ':=';
ADD_ASSIGN          : '+=';
SUB_ASSIGN          : '-=';
MULT_ASSIGN         : '*=';
AT_ASSIGN           : '@=';
DIV_ASSIGN          : '/=';
MOD_ASSIGN          : '%=';
AND_ASSIGN          : '&=';
OR_ASSIGN           : '|=';
XOR_ASSIGN          : '^=';
LEFT_SHIFT_ASSIGN   : '<<=';
RIGHT_SHIFT_ASSIGN  : '>>=';
POWER_ASSIGN        : '**=';
IDIV_ASSIGN         : '//=';

// Blanks between tokens, explicit line joining with a backslash (2.1.5) and comments (2.1.3).
WHITESPACE          : [ \t\f]+ -> skip;
LINE_JOINING        : '\\' ('\r'? '\n' | '\r') -> skip;
COMMENT             : '#' ~[\r\n]* -> skip;

fragment INTEGER        : DEC_INTEGER | BIN_INTEGER | OCT_INTEGER | HEX_INTEGER;
fragment DEC_INTEGER    : [1-9] ('_'? [0-9])* | '0'+ ('_'? '0')*;
fragment BIN_INTEGER    : '0' [bB] ('_'? [01])+;
fragment OCT_INTEGER    : '0' [oO] ('_'? [0-7])+;
fragment HEX_INTEGER    : '0' [xX] ('_'? [0-9a-fA-F])+;
fragment DIGIT_PART     : [0-9] ('_'? [0-9])*;
fragment FRACTION       : '.' DIGIT_PART;
fragment EXPONENT       : [eE] [+-]? DIGIT_PART;
fragment POINT_FLOAT    : DIGIT_PART? FRACTION | DIGIT_PART '.';
fragment EXPONENT_FLOAT : (DIGIT_PART | POINT_FLOAT) EXPONENT;
fragment FLOAT_NUMBER   : POINT_FLOAT | EXPONENT_FLOAT;
fragment IMAG_NUMBER    : (FLOAT_NUMBER | DIGIT_PART) [jJ];

// String and bytes prefixes in any letter case; f-strings stay one token.
fragment STRING_PREFIX  : [rRuUfFbB] | [fFbB] [rR] | [rR] [fFbB];
fragment SHORT_STRING   : '\'' (STRING_ESCAPE | ~[\\\r\n'])* '\''
                        | '"' (STRING_ESCAPE | ~[\\\r\n"])* '"';
fragment LONG_STRING    : '\'\'\'' (STRING_ESCAPE | ~'\\')*? '\'\'\''
                        | '"""' (STRING_ESCAPE | ~'\\')*? '"""';
fragment STRING_ESCAPE  : '\\' ('\r\n' | .);

fragment ID_START       : [_\p{Lu}\p{Ll}\p{Lt}\p{Lm}\p{Lo}\p{Nl}];
fragment ID_CONTINUE    : ID_START | [\p{Mn}\p{Mc}\p{Nd}\p{Pc}];
