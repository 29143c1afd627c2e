using System.Text.Json;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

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
            var data = new HubEnrollment(result.TenantId.ToString(), result.BranchId.ToString(), result.HubKey, cloud.TrimEnd('/'), Security.Token(), result.BranchId.ToString());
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
/// <summary>The enrolment file; HubKey is the Bearer token the hub sends to the Cloud.</summary>
public sealed record HubEnrollment(string TenantId, string BranchId, string HubKey, string CloudUrl, string TerminalKey, string? WorkspaceBranchId = null) { public string HubToken => HubKey; }
public sealed record EnrollmentResponse(Guid TerminalId, Guid TenantId, Guid BranchId, string HubKey);
public sealed record UpdateManifest(string Version, string Channel, string Platform, string PackageUrl, string Sha256, string Signature, long SizeBytes, bool Mandatory, long CreatedUnix);
