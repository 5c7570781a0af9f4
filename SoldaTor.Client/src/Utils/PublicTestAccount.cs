/*
 * Fixed login credentials for a public test account, held as compile-time constants.
 */
namespace SoldaTor.Client.Utils;

internal static class PublicTestAccount
{
    public const string Account = "test-user01@mail.example";
    public const string Password = "<TEST_ACCOUNT_PASSWORD>";
}
