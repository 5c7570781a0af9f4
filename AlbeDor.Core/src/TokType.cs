/*
 * Expression token kinds; Eof, value 8, marks the end of the token stream.
 */
namespace AlbeDor.Core
{
    /// <summary>
    /// 表达式词法单元类型
    /// </summary>
    public enum TokType
    {
        Num = 0,
        Ident = 1,
        If = 2,
        SizeLookup = 3,
        Comma = 4,
        LParen = 5,
        RParen = 6,
        Op = 7,
        Eof = 8,
    }
}
