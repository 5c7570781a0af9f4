/*
 * Plain holder for a name and a value, both settable strings.
 */
namespace AlbeDor.Core.Filters
{
    class AxisNumOrderingRule
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
