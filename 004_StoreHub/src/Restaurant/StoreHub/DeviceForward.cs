/*
 * Forwards device create, update and delete requests to the cloud through the named "cloud"
 * HttpClient, then mirrors the cloud's answer into the local Devices table. The local database
 * changes only after the cloud accepts the change, so the cloud copy stays authoritative. Network
 * errors and timeouts become a 503 with an offline message. Other non-success cloud replies are
 * passed back with their original body and status.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Restaurant.Infrastructure;

namespace Restaurant.StoreHub;

public static class DeviceForward
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, so the cloud's
    /// JSON binds to CloudDevice.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private static IResult Offline() => Results.Json(
        new { error = "Нет связи с облаком. Оборудование сохраняется в панели управления — повторите, когда связь появится. Уже настроенные принтеры продолжают печатать." },
        statusCode: StatusCodes.Status503ServiceUnavailable);

    public static async Task<IResult> Save(HubDb db, IHttpClientFactory clients, HttpMethod method, string path, DeviceInput input, CancellationToken ct)
    {
        string body;
        HttpStatusCode status;
        try
        {
            using var request = new HttpRequestMessage(method, path)
            {
                Content = JsonContent.Create(input)
            };
            using var response = await clients.CreateClient("cloud").SendAsync(request, ct);
            body = await response.Content.ReadAsStringAsync(ct);
            status = response.StatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return Offline(); }
        // A rejected change, such as a 409 from the cloud, is returned unchanged and the local row
        // is left as it was.
        if ((int)status is < 200 or > 299) return Results.Content(body, "application/json", statusCode: (int)status);
        var saved = JsonSerializer.Deserialize<CloudDevice>(body, Web);
        if (saved is null) return Results.Json(new { error = "Облако вернуло пустой ответ" }, statusCode: StatusCodes.Status502BadGateway);
        // Upsert keyed by the id the cloud returned: a new row starts from that Id and
        // SyncWorker.Copy fills it, while an existing row is overwritten.
        var local = await db.Devices.FindAsync([saved.Id], ct);
        if (local is null)
        {
            local = SyncWorker.Copy(new Device { Id = saved.Id }, saved);
            db.Devices.Add(local);
        }
        else SyncWorker.Copy(local, saved);
        await db.SaveChangesAsync(ct);
        return Results.Ok(local);
    }

    public static async Task<IResult> Remove(HubDb db, IHttpClientFactory clients, Guid id, CancellationToken ct)
    {
        string body;
        HttpStatusCode status;
        try
        {
            using var response = await clients.CreateClient("cloud").DeleteAsync($"/sync/devices/{id}", ct);
            body = await response.Content.ReadAsStringAsync(ct);
            status = response.StatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { return Offline(); }
        // Pattern `and` binds tighter than `or`, so this reads as below 200, or above 299 but not
        // 404. A 404 counts as success, meaning the device is already gone from the cloud and the
        // local copy is still removed.
        if ((int)status is < 200 or > 299 and not 404) return Results.Content(body, "application/json", statusCode: (int)status);
        var found = await db.Devices.FindAsync([id], ct);
        // A missing local row is not an error, and the id is still echoed back as deleted.
        if (found is not null) { db.Devices.Remove(found); await db.SaveChangesAsync(ct); }
        return Results.Ok(new { id });
    }
}
