/*
 * Holds the order, GTIN and code list returned for one request, plus an error hierarchy where
 * authentication failures derive from the general error, so callers can catch either.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace SuzIntegration;

// ─────────────────────────────────────────────────────────────────
//  Модели данных
// ─────────────────────────────────────────────────────────────────

public class SuzCodesResult
{
    public string OrderId { get; set; } = "";
    public string Gtin { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, not null, so an empty result iterates without a null check.
    /// </summary>
    public List<string> Codes { get; set; } = new();
}

public class SuzException : Exception
{
    public SuzException(string message) : base(message) { }
    public SuzException(string message, Exception inner) : base(message, inner) { }
}

public class SuzAuthException : SuzException
{
    public SuzAuthException(string message) : base(message) { }
}
