/*
 * Maps a skin to its layer asset names, a light or dark flag, and a Chinese display phrase; any
 * skin without its own case falls back to the graphite phrase.
 */
namespace Ixnotor.Core.Robot;

/// <summary>机器人皮肤：图层资源名、明暗与显示名称。</summary>
public static class RobotSkins
{
    /// <summary>只有这些图层有按皮肤区分的资源，其余图层各皮肤共用。</summary>
    private static readonly HashSet<string> Skinned =
    [
        "RobotConsole",
        "RobotConsoleKey",
        "RobotConsoleBay",
        "RobotBody",
        "RobotBrush",
        "RobotStation",
    ];

    /// <summary>
    /// Graphite and unlisted layers keep the plain layer name; Snow with "RobotBody" gives
    /// "RobotBody-snow".
    /// </summary>
    public static string Asset(this RobotSkin skin, string layer) =>
        skin == RobotSkin.Graphite || !Skinned.Contains(layer) ? layer : $"{layer}-{skin.ToString().ToLowerInvariant()}";

    public static bool IsLight(this RobotSkin skin) =>
        skin is RobotSkin.Snow or RobotSkin.Retro or RobotSkin.Sakura or RobotSkin.Mint;

    public static string NamePhrase(this RobotSkin skin) => skin switch
    {
        RobotSkin.Snow => "雪白",
        RobotSkin.Retro => "复古米色",
        RobotSkin.Midnight => "午夜蓝",
        RobotSkin.Mint => "薄荷",
        RobotSkin.Sakura => "樱粉",
        _ => "石墨",
    };
}
