using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

var builder = WebApplication.CreateBuilder(args);
var enrollmentPath = Path.GetFullPath(builder.Configuration["StoreHub:EnrollmentFile"] ?? Path.Combine(builder.Environment.ContentRootPath, "hub-enrollment.json"));
// Enrollment is handled before the file is loaded, so a till with no enrollment file can still
// enroll. It writes to --output, resolved against the current directory.
if (args.Contains("--enroll")) { await Enrollment.Run(args); return; }
var enrollment = Enrollment.Load(enrollmentPath) ?? throw new InvalidOperationException("Касса не подключена. Запустите: StoreHub.exe --enroll <код> --cloud https://test.hub-cloud.example");
var dbPath = Path.GetFullPath(builder.Configuration["StoreHub:ConnectionString"] ?? builder.Configuration.GetConnectionString("Hub") ?? "Data Source=storehub.db");
// ParentPid is 0 when it is absent or not an integer.
if (builder.Configuration["StoreHub:SkipPendingUpdate"] == "1") UpdateApplier.ApplyPending(Path.GetDirectoryName(dbPath)!, Path.GetDirectoryName(enrollmentPath)!, int.TryParse(builder.Configuration["StoreHub:ParentPid"], out var parentPid) ? parentPid : 0);
if (args.Contains("--update-window") || args.Contains("--health") || args.Contains("--diagnostic-log")) { await HubWindowsService.Run(args); return; }
builder.Configuration.AddEnvironmentVariables("Hub_");
// This source is added last, so enrollment values override any Hub_ environment variables for the
// same keys. The locally generated TerminalKey becomes the internal API key.
builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["Hub:CloudSyncUrl"] = enrollment.CloudUrl, ["Hub:HubKey"] = enrollment.HubKey, ["Hub:BranchId"] = enrollment.BranchId, ["Hub:InternalApiKey"] = enrollment.TerminalKey, ["StoreHub:ConnectionString"] = dbPath });
// The service listens on loopback only, so it is reachable only from this machine.
builder.WebHost.UseUrls("http://127.0.0.1:8081");
builder.Services.AddHubCore(Path.GetDirectoryName(dbPath));
builder.Services.AddHttpClient();
builder.Services.AddHostedService<CloudHeartbeatWorker>();
builder.Services.AddHostedService<Restaurant.StoreHub.Printing.PrintEventWorker>();
builder.Services.AddHostedService<UpdateWorker>();
var app = builder.Build();
var scopes = app.Services.GetRequiredService<IServiceScopeFactory>();
var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(Program));
Restaurant.Devices.PrinterTarget? Printer()
{
    // Each lookup opens its own scope, so the HubDb context is disposed once the printer is
    // chosen.
    using var scope = scopes.CreateScope(); var db = scope.ServiceProvider.GetRequiredService<HubDb>();
    var terminalId = TerminalDeviceScope.Current(db);
    // A printer bound to this terminal sorts ahead of shared printers (TerminalId null), with ties
    // broken by lowest Id. When the terminal is unknown, only shared printers can match.
    var d = db.Devices.AsNoTracking().Where(x => x.Enabled && x.Kind == "escpos" && x.Role == "kitchen" && (x.TerminalId == null || (terminalId != null && x.TerminalId == terminalId))).OrderByDescending(x => x.TerminalId != null).ThenBy(x => x.Id).FirstOrDefault();
    return d == null ? null : new(d.Transport, d.Host, d.Port, d.CodePage, d.Columns, d.ModelCode);
}
void Alert(string m) { log.LogWarning("Printer: {Message}", m); }
var provider = new FileExtensionContentTypeProvider { Mappings = { [".js"] = "application/javascript; charset=utf-8" } };
app.UseHttpsRedirection().UseDefaultFiles().UseStaticFiles(new StaticFileOptions { ContentTypeProvider = provider });
app.UseApiResponseEnvelope().UseNoisyLogCollector().UseIdempotency().UseHubCursorHeaders().UseStoreHubOperationalGuards(Printer).UseCors(o => o.WithOrigins("app://store")).UseStoreHubContract();
app.Run();

static class Enrollment
{
    public static HubEnrollment? Load(string path)
    {
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<HubEnrollment>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }

    public static async Task Run(string[] args)
    {
        try
        {
            var code = Value(args, "--enroll") ?? throw new ArgumentException("После --enroll укажите код подключения");
            // In .NET, \d also matches non-ASCII Unicode digits.
            if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^\\d{6}$")) throw new ArgumentException("Код подключения должен содержать ровно 6 цифр.");
            // The cloud URL comes first from --cloud, then the CloudUrl environment variable, then
            // localhost:5100.
            var cloud = Value(args, "--cloud") ?? Environment.GetEnvironmentVariable("CloudUrl") ?? "http://localhost:5100";
            var name = Value(args, "--name") ?? "Касса";
            var output = Value(args, "--output") ?? "hub-enrollment.json";
            // A timeout surfaces as TaskCanceledException and is reported as ENROLL_TIMEOUT. A
            // malformed URL throws UriFormatException, which falls to ENROLL_INTERNAL.
            using var http = new HttpClient { BaseAddress = new Uri(cloud), Timeout = TimeSpan.FromSeconds(15) };
            using var response = await http.PostAsJsonAsync("/auth/enroll", new { code, name });
            var raw = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var message = (int)response.StatusCode switch { 401 => "Код подключения неверный, уже использован или истёк.", 404 => "Сервер Dorravo не нашёл маршрут подключения кассы.", >= 500 => "Сервер Dorravo временно не смог принять код подключения.", _ => "Сервер Dorravo отклонил код подключения." };
                throw new EnrollmentException($"ENROLL_HTTP_{(int)response.StatusCode}", message, "Создайте новый код в панели управления: Оборудование → Создать код подключения.");
            }
            var result = JsonSerializer.Deserialize<EnrollmentResponse>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new EnrollmentException("ENROLL_EMPTY_RESPONSE", "Сервер Dorravo вернул пустой ответ.", "Создайте новый код и повторите подключение.");
            // TerminalKey comes from Security.Token() on this machine, not from the cloud
            // response. A trailing slash is trimmed from the cloud URL.
            var data = new HubEnrollment(result.TenantId.ToString(), result.BranchId.ToString(), result.HubKey, cloud.TrimEnd('/'), Security.Token());
            var p = Path.GetFullPath(output); Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            // Any existing file at this path is overwritten.
            File.WriteAllText(p, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine(JsonSerializer.Serialize(new { ok = true, terminalId = result.TerminalId, file = p }));
        }
        catch (TaskCanceledException) { Fail("ENROLL_TIMEOUT", "Сервер Dorravo не ответил на подключение за 15 секунд.", "Проверьте интернет на кассе и доступ к api.hub-cloud.example, затем создайте новый код."); }
        catch (HttpRequestException) { Fail("ENROLL_NETWORK", "Касса не смогла связаться с сервером Dorravo.", "Проверьте интернет, DNS и доступ к api.hub-cloud.example."); }
        catch (EnrollmentException error) { Fail(error.Code, error.Message, error.Action); }
        catch (ArgumentException error) { Fail("ENROLL_INPUT", error.Message, "Введите код из панели управления без пробелов и повторите подключение."); }
        catch { Fail("ENROLL_INTERNAL", "Не удалось завершить подключение кассы.", "Повторите подключение. Если ошибка повторяется, передайте код поддержки администратору."); }
    }

    static void Fail(string code, string error, string action)
    {
        // The method returns normally, so the process exit code is the only failure signal for
        // calling scripts.
        Environment.ExitCode = 1;
        var reference = HubErrors.Record(code);
        Console.Error.WriteLine(JsonSerializer.Serialize(new { code, error, action, area = "Первое подключение кассы Dorravo", reference }));
    }

    /// <summary>
    /// Keys match case-insensitively. The result is null when the key is the last argument.
    /// </summary>
    static string? Value(string[] args, string key) { var i = Array.FindIndex(args, x => x.Equals(key, StringComparison.OrdinalIgnoreCase)); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
    sealed class EnrollmentException(string code, string message, string action) : Exception(message) { public string Code { get; } = code; public string Action { get; } = action; }
}
public sealed record HubEnrollment(string TenantId, string BranchId, string HubKey, string CloudUrl, string TerminalKey);
public sealed record EnrollmentResponse(Guid TerminalId, Guid TenantId, Guid BranchId, string HubKey);
public sealed record UpdateManifest(string Version, string Channel, string Platform, string PackageUrl, string Sha256, string Signature, long SizeBytes, bool Mandatory, long CreatedUnix);
