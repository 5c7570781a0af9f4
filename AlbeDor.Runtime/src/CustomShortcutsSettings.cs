/*
 * Declares an empty public settings class that has no members.
 */
namespace AlbeDor.Runtime
{
    public class CustomShortcutsSettings
    {
    }
}
