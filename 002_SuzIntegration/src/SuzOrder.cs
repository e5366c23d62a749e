/*
 * Plain records that GetOrdersAsync fills from the order list, one SuzOrder per entry with its
 * per-GTIN buffers.
 */
namespace SuzIntegration;

public class SuzOrder
{
    public string OrderId { get; set; } = "";
    public string OrderStatus { get; set; } = "";
    public string ProductGroup { get; set; } = "";
    public long CreatedTimestamp { get; set; }
    public List<SuzOrderBuffer> Buffers { get; set; } = new();

    /// <summary>
    /// CreatedTimestamp is read as Unix milliseconds and shown in the machine's local time zone.
    /// </summary>
    public DateTime CreatedDate =>
        DateTimeOffset.FromUnixTimeMilliseconds(CreatedTimestamp).LocalDateTime;
}

public class SuzOrderBuffer
{
    public string Gtin { get; set; } = "";
    public int TotalCodes { get; set; }
    public int LeftInBuffer { get; set; }
    public string BufferStatus { get; set; } = "";
    public int TemplateId { get; set; }
}
