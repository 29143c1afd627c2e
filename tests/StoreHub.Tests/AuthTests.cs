/*
 * Tests of the hub's sign-in and request guard. SignIn gives the tests database access through a
 * fresh DI scope and a client that has signed in with the demo cashier's PIN. AuthTests share one
 * HubApp fixture in the "hub" collection, so each test adds its own accounts with unique
 * usernames. The tests check that requests without a valid token are refused, that five wrong PINs
 * lock an account, that ended access and expired sessions cut a client off, and that staff e-mail
 * login works only for this branch and is audited.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Restaurant.Infrastructure;

namespace StoreHub.Tests;

/// <summary>Helpers for hub tests: the hub database, and a client signed in as the Development demo cashier.</summary>
public static class SignIn
{
    /// <summary>Runs <paramref name="use"/> on the hub database of a started program and saves.</summary>
    public static async Task Db(this HubApp hub, Action<HubDb> use)
    {
        // HubDb is taken from a new scope on each call, so changes made by use are saved once
        // after it returns, and the context is disposed with the scope.
        using var scope = hub.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<HubDb>();
        use(db);
        await db.SaveChangesAsync();
    }

    /// <summary>A client whose requests carry the token of a PIN login as "test-cashier" (PIN HubApp.Pin).</summary>
    public static async Task<HttpClient> SignedInClient(this HubApp hub)
    {
        var http = hub.CreateClient();
        var cashiers = await http.GetFromJsonAsync<JsonElement>("/auth/cashiers");
        // First throws unless the fixture seeded an account named test-cashier, so the failure
        // points to the seed rather than to the login.
        var id = cashiers.EnumerateArray().First(x => x.GetProperty("username").GetString() == "test-cashier").GetProperty("id").GetGuid();
        // The token goes into the default headers, so every later request from this client carries
        // the session.
        http.DefaultRequestHeaders.Authorization = new("Bearer", await Token(http, "/auth/pin-login", new { accountId = id, password = HubApp.Pin }));
        return http;
    }

    public static async Task<string> Token(HttpClient http, string route, object body)
    {
        var reply = await http.PostAsJsonAsync(route, body);
        // A refused login fails here on the status code instead of later, when the token property
        // would be missing from the reply.
        Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
        return (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }
}

[Collection("hub")]
public class AuthTests(HubApp hub) : IClassFixture<HubApp>
{
    /// <summary>
    /// A null token sends no Authorization header at all. This lets a test check a missing token
    /// separately from an unknown one.
    /// </summary>
    static HttpRequestMessage Get(string path, string? token) =>
        new(HttpMethod.Get, path) { Headers = { Authorization = token is null ? null : new("Bearer", token) } };

    async Task<Account> Cashier(string password, long? validUntil = null)
    {
        // Each call gets a random username so that accounts from tests sharing the fixture never
        // collide.
        var account = new Account { Id = Guid.NewGuid(), TenantId = Security.TenantA, BranchId = Security.BranchA, Username = $"c-{Guid.NewGuid():N}",
            Role = "Cashier", PasswordHash = Security.Password(password), ValidUntilUnix = validUntil };
        await hub.Db(db => db.Accounts.Add(account));
        return account;
    }

    [Fact]
    public async Task Pin_login_opens_the_guard_and_logout_closes_it()
    {
        var http = hub.CreateClient();
        // Both a missing token and an unknown token must give 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(Get("/devices/models", null))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(Get("/devices/models", "made-up"))).StatusCode);
        // What an <img> or the launcher calls stays open.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/menu/images/{Guid.NewGuid()}")).StatusCode);
        var signedIn = await hub.SignedInClient();
        Assert.Equal(HttpStatusCode.OK, (await signedIn.GetAsync("/devices/models")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await signedIn.PostAsync("/auth/logout", null)).StatusCode);
        // After logout the same token is refused, so logout ends the session on the hub and not
        // only on the client.
        Assert.Equal(HttpStatusCode.Unauthorized, (await signedIn.GetAsync("/devices/models")).StatusCode);
        // /auth/quick answers without any token.
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("/auth/quick", null)).StatusCode);
    }

    [Fact]
    public async Task Login_refuses_a_wrong_password_and_locks_the_account_after_five_failures()
    {
        var http = hub.CreateClient();
        var a = await Cashier("secret");
        // The first login proves the password works. The five failures then go through pin-login,
        // yet the lock shows on /auth/login, so failures count for the account across both routes.
        // A locked account gives 400 with a message naming five minutes.
        await SignIn.Token(http, "/auth/login", new { accountId = a.Id, password = "secret" });
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/auth/pin-login", new { accountId = a.Id, password = "wrong" })).StatusCode);
        var locked = await http.PostAsJsonAsync("/auth/login", new { accountId = a.Id, password = "secret" });
        Assert.Equal(HttpStatusCode.BadRequest, locked.StatusCode);
        Assert.Contains("5 минут", await locked.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Expired_account_and_expired_session_are_refused()
    {
        var http = hub.CreateClient();
        // Access that ended one minute ago is refused at login with 401.
        var expired = await Cashier("old", DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds());
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/auth/login", new { accountId = expired.Id, password = "old" })).StatusCode);
        var a = await Cashier("pass", DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds());
        var token = await SignIn.Token(http, "/auth/login", new { accountId = a.Id, password = "pass" });
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(Get("/devices/models", token))).StatusCode);
        // Access that ends after sign-in cuts the session off; so does the session's own expiry.
        await hub.Db(db => db.Accounts.Find(a.Id)!.ValidUntilUnix = 1);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(Get("/devices/models", token))).StatusCode);
        // Clearing ValidUntilUnix rules out the 403 case, so the 401 that follows comes only from
        // the session's own expiry. Sessions are found by the hash of the token.
        await hub.Db(db => { db.Accounts.Find(a.Id)!.ValidUntilUnix = null; db.Sessions.Find(Security.Hash(token))!.ExpiresUnix = 1; });
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(Get("/devices/models", token))).StatusCode);
    }

    [Fact]
    public async Task Staff_login_by_email_for_this_branch_only_passes_the_guard_and_is_audited()
    {
        var http = hub.CreateClient();
        // All three members are in TenantA and BranchA and differ only in BranchName and Status,
        // so any refusal comes from the branch name or the status.
        StaffMember Staff(string email, string status, string branch) => new() { Id = Guid.NewGuid(), TenantId = Security.TenantA, BranchId = Security.BranchA,
            WorkspaceBranchId = Security.BranchA, BranchName = branch, Username = email, DisplayName = email, Role = "Cashier",
            PasswordHash = Security.Password("pw"), Status = status, MustChangePassword = true };
        // No branch config pulled yet: the hub's branch name is the default restaurant name.
        var m = Staff("anna@cafe.example", "Active", "Ресторан");
        await hub.Db(db => db.Staff.AddRange(m, Staff("other@cafe.example", "Active", "Другой филиал"), Staff("blocked@cafe.example", "Blocked", "Ресторан")));
        // A member of another branch gets 400. A blocked member and a wrong password both get 401.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("/auth/staff-login", new { username = "other@cafe.example", password = "pw" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/auth/staff-login", new { username = "blocked@cafe.example", password = "pw" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsJsonAsync("/auth/staff-login", new { username = "anna@cafe.example", password = "no" })).StatusCode);
        // The username has spaces around it and different letter case, yet it still signs in, so
        // the lookup trims it and ignores case.
        http.DefaultRequestHeaders.Authorization = new("Bearer", await SignIn.Token(http, "/auth/staff-login", new { username = " Anna@Cafe.example ", password = "pw" }));
        // The staff member is the signed-in account of the handlers behind the guard.
        var shift = await http.PostAsJsonAsync("/shifts/open", new { commandId = Guid.NewGuid(), openingCashMinor = 0 });
        Assert.Equal(HttpStatusCode.OK, shift.StatusCode);
        // The shift's cashierId is the staff member's id, so the guard treats the staff member as
        // the signed-in account.
        Assert.Equal(m.Id, (await shift.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("cashierId").GetGuid());
        // Single requires exactly one LoginSuccess row for this member. The earlier wrong-password
        // attempt must not have been logged as a success.
        await hub.Db(db => Assert.Single(db.StaffAuditLog, x => x.StaffId == m.Id && x.Event == "LoginSuccess"));
    }
}
