/*
 * Search options where StatementCompare is zero and thus the default, and IgnoreComments is 1.
 */
namespace Quest.QP5
{
    public enum SqlSearchFlag
    {
        IgnoreComments = 1,
        StatementCompare = 0
    }
}
