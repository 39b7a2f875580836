/*
 * Kinds of token the Tokenizer emits; two-character operators such as >=, == and != get kinds of
 * their own.
 */
namespace Dortetro.MathExpressions;

public enum TokenType
{
    Number,
    Identifier,
    StringLiteral,
    ColumnRef,
    LParen,
    RParen,
    LBrace,
    RBrace,
    Comma,
    Colon,
    Plus,
    Minus,
    Star,
    Slash,
    Percent,
    Caret,
    Greater,
    Less,
    GreaterEq,
    LessEq,
    Equals,
    NotEquals,
    Dot,
}
