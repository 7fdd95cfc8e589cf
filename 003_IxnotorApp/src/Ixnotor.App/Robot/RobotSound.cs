namespace Ixnotor.App.Robot;

/// The robot's sound cues.
internal enum RobotSound { Start, Land, Scan, Pickup, Confused, Dock, Empty, Done, Detect0, Detect1, Detect2, Detect3, Detect4 }
