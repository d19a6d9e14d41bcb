/*
 * Converts between YPackInstallLevel and the lowercase level strings of the Lua side. Any unknown
 * value, including null, maps to User.
 */
namespace YScript.YEditor.Services.YPack;

static class YPackInstallLevelExtensions
{
    public static string ToLuaLevel(this YPackInstallLevel level) => level switch
    {
        YPackInstallLevel.Current => "current",
        YPackInstallLevel.Global => "global",
        _ => "user"
    };

    public static YPackInstallLevel ParseLuaLevel(this string? level) => level switch
    {
        "current" => YPackInstallLevel.Current,
        "global" => YPackInstallLevel.Global,
        _ => YPackInstallLevel.User
    };
}
