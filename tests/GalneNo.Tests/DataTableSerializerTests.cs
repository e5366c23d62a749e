/*
 * Round-trips a DataTable through DataTableSerializer.Serialize and Deserialize. It checks that
 * Guid, TimeSpan, byte[] and DateTime values come back equal to what went in.
 */
using System.Data;
using GalneNo.windows;
using Xunit;

namespace GalneNo.Tests;

public class DataTableSerializerTests
{
    [Fact]
    public void GuidTimeSpanAndBytesComeBack()
    {
        var table = new DataTable();
        table.Columns.Add("id", typeof(Guid));
        table.Columns.Add("span", typeof(TimeSpan));
        table.Columns.Add("bytes", typeof(byte[]));
        var id = Guid.NewGuid();
        table.Rows.Add(id, TimeSpan.FromMinutes(90.5), new byte[] { 1, 2, 255 });

        var row = DataTableSerializer.Deserialize(DataTableSerializer.Serialize(table)).Rows[0];

        // Comparing as object also fails if the value came back as another type, such as its text.
        Assert.Equal((object)id, row["id"]);
        Assert.Equal((object)TimeSpan.FromMinutes(90.5), row["span"]);
        Assert.Equal(new byte[] { 1, 2, 255 }, (byte[])row["bytes"]);
    }

    [Fact]
    public void DateTimeKeepsItsMilliseconds()
    {
        var table = new DataTable();
        table.Columns.Add("at", typeof(DateTime));
        // The 123 ms would be lost by a format that keeps only whole seconds.
        var at = new DateTime(2026, 12, 13, 22, 15, 30, 123);
        table.Rows.Add(at);

        var back = DataTableSerializer.Deserialize(DataTableSerializer.Serialize(table)).Rows[0]["at"];

        Assert.Equal((object)at, back);
    }
}
