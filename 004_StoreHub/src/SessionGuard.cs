using Microsoft.EntityFrameworkCore;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

// SessionGuard: всё, кроме входа, проверки живости и описания API, требует токен сеанса кассира этой кассы.
static class SessionGuard
{
    public static async Task Check(HttpContext c, Func<Task> next, Guid tenant, Guid branch)
    {
    // PathString equality ignores case. Only these exact paths skip the guard, plus anything under
    // /openapi and /menu/images (<img> tags send no token); /updates/status is the launcher's.
    if (c.Request.Path == "/health" || c.Request.Path == "/auth/login" || c.Request.Path == "/auth/staff-login"
        || c.Request.Path == "/auth/pin-login" || c.Request.Path == "/auth/cashiers" || c.Request.Path == "/auth/quick"
        || c.Request.Path.StartsWithSegments("/openapi") || c.Request.Path.StartsWithSegments("/menu/images")
        || c.Request.Path == "/updates/status")
    {
        await next();
        return;
    }
    var db = c.RequestServices.GetRequiredService<HubDb>();
    string authorization = c.Request.Headers.Authorization.ToString();
    // Sessions are keyed by the hash of the token, never the token itself. A header without the
    // "Bearer " prefix is looked up as if no token was sent.
    var id = Security.Hash(authorization.StartsWith("Bearer ") ? authorization.Substring(7) : "");
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // Expired rows are skipped here but not deleted.
    var session = await db.Sessions.SingleOrDefaultAsync(x => x.Id == id && x.ExpiresUnix > now);
    if (session is null)
    {
        await HubErrors.Reply(c, 401, "SESSION_EXPIRED", "Сеанс сотрудника завершён.",
            "Выйдите из кассы и войдите снова с именем сотрудника и PIN.").ExecuteAsync(c);
        return;
    }
    var account = await db.Accounts.SingleOrDefaultAsync(x => x.Id == session.AccountId);
    // A staff session (staff-login) holds the id of an active StaffMember; the handlers read Id and Username.
    if (account is null && await db.Staff.SingleOrDefaultAsync(x => x.Id == session.AccountId && x.Status == "Active") is { } staff)
    {
        c.Items["account"] = new Account { Id = staff.Id, TenantId = staff.TenantId, BranchId = session.BranchId, Username = staff.Username, Role = staff.Role };
        await next();
        return;
    }
    // The account is re-checked on every request. A cashier whose role, branch or validity changes
    // after sync is cut off before the 12-hour session ends.
    if (account is null || account.TenantId != tenant || account.BranchId != branch || account.Role != "Cashier"
        || account.ValidUntilUnix <= now)
    {
        await HubErrors.Reply(c, 403, "ACCESS_REVOKED", "Доступ сотрудника к этой кассе закрыт.",
            "Попросите администратора проверить сотрудника в разделе «Персонал».").ExecuteAsync(c);
        return;
    }
    // Handlers behind the guard read the signed-in account from here.
    c.Items["account"] = account;
    await next();
    }
}
