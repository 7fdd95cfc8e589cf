/*
 * Enums for Robot settings: how desktop icons are arranged, which days it works, its look and its
 * speed. All are written to JSON as member names, so renaming a member stops earlier saved values
 * from being read.
 */
using System.Text.Json.Serialization;

namespace Ixnotor.Core.Robot;

/// <summary>桌面图标的排列依据。</summary>
[JsonConverter(typeof(JsonStringEnumConverter<DesktopArrangeKey>))]
public enum DesktopArrangeKey
{
    Kind,
    Name,
    DateModified,
    DateAdded
}

/// <summary>Robot 工作的日子。</summary>
[JsonConverter(typeof(JsonStringEnumConverter<RobotDays>))]
public enum RobotDays
{
    EveryDay,
    Weekdays,
    Weekends
}

/// <summary>Robot 的外观。</summary>
[JsonConverter(typeof(JsonStringEnumConverter<RobotSkin>))]
public enum RobotSkin
{
    Graphite,
    Snow,
    Retro,
    Midnight,
    Mint,
    Sakura
}

/// <summary>Robot 的动作速度。</summary>
[JsonConverter(typeof(JsonStringEnumConverter<RobotSpeed>))]
public enum RobotSpeed
{
    Slow,
    Normal,
    Fast
}
