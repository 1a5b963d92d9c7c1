/*
 * Checks MapHelper's geometry and time helpers directly, without a service or phone; each Point is
 * built as (longitude, latitude).
 */
using Microsoft.Maui.Graphics;
using MyStop.Helpers;

namespace MyStop.Tests;

/// <summary>The geometry the arrival estimate rests on.</summary>
public class MapHelperTests
{
    readonly MapHelper helper = new();

    [Fact]
    public void DistancesAreGreatCircleKilometres()
    {
        // One degree of latitude is about 111.1 km; one degree of longitude at 45° is about 111.1
        // × cos 45° ≈ 78.6 km.
        Assert.Equal(111.1, helper.DistanceBetweenPoints(44, -93, 45, -93), 1);
        Assert.Equal(78.6, helper.DistanceBetweenSPoints(new Point(-93, 45), new Point(-92, 45)), 1);
    }

    [Fact]
    public void PointToSegmentDistanceUsesTheFootOfThePerpendicularWithinTheSegment()
    {
        var start = new Point(-93.0, 45.0);
        var end = new Point(-92.99, 45.0);

        // The first point sits 0.001° north of the segment's midpoint, so the foot is the midpoint
        // and the distance is 0.001° of latitude, about 0.111 km. The second point lies past the
        // end, so its foot is clamped to the end.
        var beside = helper.GetLatLongDistance(new Point(-92.995, 45.001), start, end, out var foot);
        var beyond = helper.GetLatLongDistance(new Point(-92.98, 45.0), start, end, out var clamped);

        Assert.Equal(-92.995, foot.X, 6);
        Assert.Equal(45.0, foot.Y, 6);
        Assert.Equal(0.111, beside, 3);
        Assert.Equal(end, clamped);
        Assert.Equal(helper.DistanceBetweenSPoints(new Point(-92.98, 45.0), end), beyond, 6);
    }

    [Fact]
    public void HeadingsRunClockwiseFromNorthWithinAFullCircle()
    {
        Assert.Equal(0, helper.HeadingBetween(-93, 45, -93, 45.01), 1);
        Assert.Equal(90, helper.HeadingBetween(-93, 45, -92.99, 45), 0);
        Assert.Equal(270, helper.HeadingBetween(-93, 45, -93.01, 45), 0);
        Assert.Equal(270, helper.NormalizeAngleDegrees(-90));
        Assert.Equal(90, helper.NormalizeAngleDegrees(450));
    }

    [Fact]
    public void ScheduleTimesShiftByTheDistrictsHours()
    {
        var scheduled = new DateTime(2026, 12, 14, 7, 5, 0);

        Assert.Equal(scheduled.AddHours(-2), helper.GetAdjustedDateTime(scheduled, "-2"));
        Assert.Equal(scheduled, helper.GetAdjustedDateTime(scheduled, ""));
        Assert.Equal("7:05 AM", helper.FormatTime(scheduled));
    }
}
