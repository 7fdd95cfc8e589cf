/*
 * Checks RobotDelivery in two parts: HoldingFolder, which finds the folder directly under the
 * desktop that a destination falls inside, and the arc that Lift and Position describe.
 */
using Ixnotor.Core.Robot;
using Xunit;

namespace Ixnotor.Tests.Robot;

// Where a carried file is thrown: onto the desktop folder it went into, and along an arc that lands there.
public class DeliveryTests
{
    private const string Desktop = @"C:\Users\me\Desktop";

    /// <summary>
    /// The nested year folder still maps to Screenshots, and Desktop2 gives null, so only whole
    /// path segments count.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Users\me\Desktop\Screenshots\2026\a.png", @"C:\Users\me\Desktop\Screenshots")]
    [InlineData(@"c:\users\ME\desktop\Invoices\a.pdf", @"C:\Users\me\Desktop\Invoices")]
    [InlineData(@"C:\Users\me\Desktop\a.pdf", null)]
    [InlineData(@"C:\Users\me\Desktop2\Invoices\a.pdf", null)]
    [InlineData(@"C:\Users\me\Documents\Invoices\a.pdf", null)]
    public void A_file_filed_under_a_desktop_folder_is_thrown_onto_that_folder(string destination, string? folder)
    {
        Assert.Equal(folder, RobotDelivery.HoldingFolder(destination, Desktop), StringComparer.OrdinalIgnoreCase);
    }

    [Fact]
    public void The_arc_leaves_from_the_robot_rises_and_lands_on_the_target()
    {
        Point2 from = new(100, 500), to = new(900, 500);
        var lift = RobotDelivery.Lift(800);

        Assert.Equal(from, RobotDelivery.Position(from, to, lift, 0));
        Assert.Equal(to, RobotDelivery.Position(from, to, lift, 1));
        // The midpoint must sit more than half the lift above the start, since a smaller Y is
        // higher.
        Assert.True(RobotDelivery.Position(from, to, lift, 0.5).Y < from.Y - lift / 2);
        Assert.InRange(lift, 50, 150);
    }
}
