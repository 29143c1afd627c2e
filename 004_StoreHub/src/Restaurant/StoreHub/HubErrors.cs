/*
 * Writes error codes to daily JSON-lines log files and returns matching JSON error replies,
 * linking each reply to its log line through a shared reference.
 */
using System.Text.Json;

namespace Restaurant.StoreHub;

public static class HubErrors
{
    public static string DirectoryPath { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "logs");

    private static readonly object LogLock = new();

    /// <summary>
    /// The request's trace identifier becomes the reference, so a reply shown to a user can be
    /// found in the log.
    /// </summary>
    public static IResult Reply(HttpContext context, int status, string code, string message, string action)
    {
        var reference = Record(code, context.TraceIdentifier);
        return Results.Json(new
        {
            code,
            message,
            action,
            supportName = "Касса / локальная служба Dorravo",
            reference
        }, statusCode: status);
    }

    /// <summary>
    /// Without a reference a 12-character hex one is generated. A process-wide lock serializes
    /// writes. A day's file of 5,000,000 bytes or more takes no more lines, files last written over
    /// 14 days ago are deleted, and IO or access errors are swallowed so logging never fails the
    /// caller.
    /// </summary>
    public static string Record(string code, string? reference = null)
    {
        reference ??= Guid.NewGuid().ToString("N")[..12];
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(DirectoryPath);
                var now = DateTimeOffset.UtcNow;
                var path = Path.Combine(DirectoryPath, $"hub-{now:yyyyMMdd}.jsonl");
                if (!File.Exists(path) || new FileInfo(path).Length < 5_000_000)
                    File.AppendAllText(path, JsonSerializer.Serialize(new { at = now, code, reference }) + Environment.NewLine);
                foreach (var file in Directory.EnumerateFiles(DirectoryPath, "hub-*.jsonl"))
                    if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-14)) File.Delete(file);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return reference;
    }
}
