/*
 * Turns a speed setting into travel timings: straight-line duration, the fraction spent ramping
 * speed, and the turn time. Normal speed takes its values from RobotMotion.
 */
namespace Ixnotor.Core.Robot;

/// <summary>机器人的行进配速：巡航速度、转身角速度与升降速时间。</summary>
public readonly record struct RobotPace(double Cruise, double TurnRate, double RampTime)
{
    public static RobotPace Of(RobotSpeed speed) => speed switch
    {
        RobotSpeed.Slow => new RobotPace(200, 150, 0.45),
        RobotSpeed.Fast => new RobotPace(900, 620, 0.15),
        _ => new RobotPace(RobotMotion.Cruise, RobotMotion.TurnRate, RobotMotion.RampTime),
    };

    /// <summary>
    /// Max(Cruise, 1) avoids dividing by zero; at Fast, 450 units take 0.5 + 0.15 = 0.65 s.
    /// </summary>
    public double Duration(double distance) => Math.Max(0.12, distance / Math.Max(Cruise, 1) + RampTime);

    /// <summary>升降速占整段时长的比例，限在 8% 至 45% 之间。</summary>
    public double Ramp(double duration) => Math.Clamp(RampTime / Math.Max(duration, 0.01), 0.08, 0.45);

    /// <summary>
    /// At Slow, a 90° turn takes 0.6 s, and no turn is shorter than 0.1 s.
    /// </summary>
    public double TurnDuration(double degrees) => Math.Max(0.1, Math.Abs(degrees) / TurnRate);
}
