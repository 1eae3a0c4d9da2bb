/*
 * Two syntax-colored output styles, HTML and RTF, numbered from 1, so zero matches no named
 * member.
 */
namespace Quest.QP5
{
    public enum SqlTaggingStyle
    {
        SyntaxColoredHtml = 1,
        SyntaxColoredRTF = 2
    }
}
