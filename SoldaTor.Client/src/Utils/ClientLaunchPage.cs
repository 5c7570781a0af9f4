/*
 * Pages the client can show at launch: the public library or recent projects.
 */
namespace SoldaTor.Client.Utils;

internal enum ClientLaunchPage
{
    PublicLibrary,
    RecentProjects
}
