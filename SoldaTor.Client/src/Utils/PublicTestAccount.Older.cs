/*
 * Exposes a fixed test account and its password as string constants.
 */
namespace SoldaTor.Client.Utils;

internal static class PublicTestAccount
{
    public const string Account = "test-account01@mail.example";
    public const string Password = "<PASSWORD>";
}
