/*
 * Checks that a quoted field keeps its semicolons as one column, and that the next line parses as
 * its own row.
 */
using Xunit;

namespace GalneNo.Tests;

public class CSVHelperTests
{
    [Fact]
    public void QuotedFieldWithTheSeparatorStaysOneColumn()
    {
        var csv = new CSVHelper("code;\"milk; 3,2%\";5\n1;2;3");

        Assert.Equal(new[] { "code", "milk; 3,2%", "5" }, csv[0]);
        Assert.Equal(new[] { "1", "2", "3" }, csv[1]);
    }
}
