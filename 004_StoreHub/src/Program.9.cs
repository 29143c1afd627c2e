/*
 * Starts the local store hub. It resolves the enrollment and database paths, handles the enroll
 * and service-mode flags before the web host is built, and overlays the enrollment values onto
 * configuration. It then registers the hub services and background workers and serves on loopback
 * behind a middleware pipeline.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Restaurant.Domain;
using Restaurant.Infrastructure;
using Restaurant.StoreHub;

var builder = WebApplication.CreateBuilder(args);
var enrollmentPath = Path.GetFullPath(builder.Configuration["StoreHub:EnrollmentFile"] ?? Path.Combine(builder.Environment.ContentRootPath, "hub-enrollment.json"));
// Enrollment is handled before Load so an unenrolled machine can enroll; without this flag, Load
// returning null throws on the next line.
if (args.Contains("--enroll")) { await Enrollment.Run(args); return; }
var enrollment = Enrollment.Load(enrollmentPath) ?? throw new InvalidOperationException("Касса не подключена. Запустите: StoreHub.exe --enroll <код> --cloud https://test.hub-cloud.example");
var dbPath = Path.GetFullPath(builder.Configuration["StoreHub:ConnectionString"] ?? builder.Configuration.GetConnectionString("Hub") ?? "Data Source=storehub.db");
// Runs only when the setting is exactly "1"; a missing or unparseable ParentPid is passed as 0.
if (builder.Configuration["StoreHub:SkipPendingUpdate"] == "1") UpdateApplier.ApplyPending(Path.GetDirectoryName(dbPath)!, Path.GetDirectoryName(enrollmentPath)!, int.TryParse(builder.Configuration["StoreHub:ParentPid"], out var parentPid) ? parentPid : 0);
// These service-mode flags return before any web host services are registered.
if (args.Contains("--update-window") || args.Contains("--health") || args.Contains("--diagnostic-log")) { await HubWindowsService.Run(args); return; }
builder.Configuration.AddEnvironmentVariables("Hub_");
// Added after the environment variables, so these enrollment values override same-named Hub_
// variables.
builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["Hub:CloudSyncUrl"] = enrollment.CloudUrl, ["Hub:HubKey"] = enrollment.HubKey, ["Hub:BranchId"] = enrollment.BranchId, ["Hub:InternalApiKey"] = enrollment.TerminalKey, ["StoreHub:ConnectionString"] = dbPath });
builder.WebHost.UseUrls("http://127.0.0.1:8081");
builder.Services.AddHubCore(Path.GetDirectoryName(dbPath));
builder.Services.AddHttpClient();
builder.Services.AddHostedService<CloudHeartbeatWorker>();
builder.Services.AddHostedService<Restaurant.StoreHub.Printing.PrintEventWorker>();
builder.Services.AddHostedService<UpdateWorker>();
var app = builder.Build();
var scopes = app.Services.GetRequiredService<IServiceScopeFactory>();
var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(Program));
void Alert(string m) { log.LogWarning("Printer: {Message}", m); }
var provider = new FileExtensionContentTypeProvider { Mappings = { [".js"] = "application/javascript; charset=utf-8" } };
app.UseHttpsRedirection().UseDefaultFiles().UseStaticFiles(new StaticFileOptions { ContentTypeProvider = provider });
// PrinterTargets.Load is passed as a delegate, so the guards can create a scope and load targets
// only when they call it.
app.UseApiResponseEnvelope().UseNoisyLogCollector().UseIdempotency().UseHubCursorHeaders().UseStoreHubOperationalGuards(() => PrinterTargets.Load(scopes)).UseCors(o => o.WithOrigins("app://store")).UseStoreHubContract();
app.Run();

