/*
 * A value record pairing an Id and a Name string; two instances with equal fields compare equal.
 */
namespace AlbeDor.Runtime
{
    public record MaterilIdNameVair(string Id, string Name);
}
