// Stand-in for the Xbox sign-in service, which is not rebuilt here. It knows no Xbox names,
// so the name read from Minecraft's options.txt stands.
namespace Coastal;

internal static class AccountIdentity
{
    internal static Task Refresh(string xuid) => Task.CompletedTask;

    internal static string NameFor(string xuid, bool running) => "";
}
