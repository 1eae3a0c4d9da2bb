/*
 * One product extension value numbered 1; a default-initialized variable holds 0, which matches no
 * named member.
 */
namespace Quest.QP5
{
    public enum ProductExtensions
    {
        Toad = 1
    }
}
