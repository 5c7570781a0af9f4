/*
 * Named tag record; Id and Name both default to empty strings.
 */
namespace AlbeDor.MathLib
{
    public sealed class SUSolidTag
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
