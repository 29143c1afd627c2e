/*
 * Starts a local-store web host on a SQLite database, registers background services and typed HTTP
 * clients, and maps health, store-join, login, order, shift, payment and sync-stream endpoints.
 * Most endpoints delegate to HubService, and many order and event routes are mapped twice, under a
 * bare path and under /api. The listening port comes from the "Port" setting when present;
 * otherwise the host binds to port 0 and the port reported by LanEndpointNotifier is used. Sync
 * events from SyncBus are written as Server-Sent Events, with a ping every 25 seconds and a close
 * event carrying the termination message.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc; using Restaurant.Infrastructure;
using Microsoft.EntityFrameworkCore; using Restaurant.Devices;
using System.Text.Json; using System.Net.Http.Json;
using System.Text;

var builder=WebApplication.CreateBuilder(args);
var defaultDataDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Restaurant","StoreHub");
// The default folder is created even when configuration supplies DataDirectory, and the chosen
// value is stored in AppContext under the "DataDirectory" key.
Directory.CreateDirectory(defaultDataDir);AppContext.SetData("DataDirectory",builder.Configuration["DataDirectory"]??defaultDataDir);
var configuredStorePort=builder.Configuration["Port"];
// publicAddress stays null when no Port is configured, so the notifier is given no fixed address.
string? publicAddress=configuredStorePort is null?null:
    $"http://0.0.0.0:{configuredStorePort}";
LanEndpointNotifier.ConfigureBeforeBuild(builder,publicAddress,
    StoreDiscovery.View((int)TcpPorts.StoreHub,
        HubServerOptions.FromEnvironment()));
// Port 0 lets the operating system choose a free port; the real value is resolved into storePort
// after Build.
builder.WebHost.UseUrls("http://0.0.0.0:0");
builder.Services.AddDbContextFactory<HubDb>(o=>o.UseSqlite($"Data Source={HubDb.Path}").UseSnakeCaseNamingConvention());
builder.Services.AddSingleton<SyncBus>();builder.Services.AddHostedService<LanDiscovery>();builder.Services.AddHostedService<TempRetention>();
builder.Services.AddHttpClient<CafeGateway>(c=>c.Timeout=TimeSpan.FromSeconds(6));builder.Services.AddHttpClient<PayGateway>(c=>c.Timeout=TimeSpan.FromSeconds(8));
builder.Services.AddHttpClient("registry",c=>c.Timeout=TimeSpan.FromSeconds(5));
// Snake-case JSON turns a property such as TotalMinor into total_minor; CORS policy "t" accepts
// any origin, header and method.
builder.Services.ConfigureHttpJsonOptions(o=>o.SerializerOptions.PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower);builder.Services.AddCors(o=>o.AddPolicy("t",p=>p.SetIsOriginAllowed(_=>true).AllowAnyHeader().AllowAnyMethod()));
var app=builder.Build();
var startupLog=app.Services.GetRequiredService<ILogger<Program>>();
// The scope exists only to resolve a HubDb and log its SQLite data source; disposing the scope
// disposes that context.
using(var migrationScope=app.Services.CreateScope())startupLog.LogInformation("StoreHub data directory: {Path}",migrationScope.ServiceProvider.GetRequiredService<HubDb>().Database.GetDbConnection().DataSource);
// Precedence: the configured Port, then the notifier's endpoint port, and otherwise startup fails
// with InvalidOperationException.
var storePort=app.Configuration["Port"]
    ??app.Services.GetRequiredService<LanEndpointNotifier>()
        .Endpoint?.Port.ToString()
    ?? throw new InvalidOperationException("StoreHub port is missing.");
// Once the host has started, the notifier is told the StoreHub endpoint using the resolved
// storePort.
app.Lifetime.ApplicationStarted.Register(()=>
    app.Services.GetRequiredService<LanEndpointNotifier>()
       .EndpointChanged(new Uri($"http://0.0.0.0:{storePort}"),
           ServiceEndpoints.StoreHub,storePort));
// Any unhandled exception becomes a 500 JSON body with a fixed detail text and the exception's
// class name, e.g. "HubException", as type.
app.UseCors("t");app.UseExceptionHandler(x=>x.Run(c=>{c.Response.StatusCode=500;return c.Response.WriteAsJsonAsync(new{detail="Операция не выполнена",type=c.Response.HttpContext.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>()?.Error.GetType().Name});}));
app.MapGet("/health",HubService.Health);app.MapGet("/api/health",HubService.Health);app.MapGet("/store/info",(HubDb db)=>new{mode="local-store",store_code=HubService.GetStore(db).Code});app.MapGet("/qr.svg",(HubDb db)=>Results.Text(Qr.Svg($"http://{LanIp.Best()??"127.0.0.1"}:{storePort}/store/join?store_code={HubService.GetStore(db).Code}"),"image/svg+xml",Encoding.UTF8));

// Any exception in the 6-second registry call or in reading its body is answered with 404.
app.MapGet("/store/join",async(string store_code)=>{using var h=new HttpClient{Timeout=TimeSpan.FromSeconds(6)};try{var r=await h.PostAsJsonAsync(RegistryAddress!.BaseUri+"api/registry/get-store",new{store_code});return Results.Ok(new{store=await r.Content.ReadFromJsonAsync<object>()});}catch{return Results.NotFound(new{detail="Ресторан не найден в сети"});}});
// The final flag is true unless the restaurant mode equals "cluster", compared case-insensitively.
app.MapPost("/auth/login",async(StoreHub.BarcodeDto data,HubDb db,RegistryReplicator r)=>HubService.Login(data.barcode,db,app.Configuration,!string.Equals(r.Lifecycle.RestaurantMode,"cluster",StringComparison.OrdinalIgnoreCase),RegistryAddress!));
// converted_sale_id takes the sale with the highest SoldUnix for the order.
app.MapGet("/orders/current",(HttpRequest r,HubDb db)=>HubService.Account(r,db)!=null?HubService.CurrentOrders(db):null);app.MapPost("/orders",HubService.CreateOrder);app.MapPost("/orders/{id:guid}/items",HubService.AddItem);app.MapDelete("/orders/{id:guid}/items/{itemId:guid}",HubService.DeleteItem);app.MapPost("/orders/{id:guid}/status",HubService.Status);app.MapGet("/orders/{id:guid}",(HubDb db,Guid id)=>db.Orders.AsNoTracking().Include(x=>x.Items).Where(x=>x.Id==id).Select(o=>new{id=o.Id,status=o.Status,table_label=o.TableLabel,customer_name=o.CustomerName??"",total_minor=o.TotalMinor,items=o.Items.Select(i=>new{id=i.Id,menu_item_id=i.MenuItemId,name=i.Name,quantity=i.Quantity,price_minor=i.PriceMinor,amount_minor=i.AmountMinor}),converted_sale_id=db.Sales.Where(s=>s.OrderId==o.Id).OrderByDescending(s=>s.SoldUnix).Select(s=>(Guid?)s.Id).First()}).FirstOrDefault()??throw new HubException("Заказ не найден"));
static async Task StreamSyncEvents(HttpContext ctx,SyncBus bus,CancellationToken ct)
{
    // Set headers before enabling the stream state. Any exception that happened
    // after this point can only result in an aborted HTTP stream and must not try
    // to mutate the already committed response.
    ctx.Response.StatusCode=200;
    ctx.Response.ContentType="text/event-stream";
    ctx.Response.Headers.CacheControl="no-cache";
    ctx.Response.Headers.Connection="keep-alive";
    await ctx.Response.StartAsync(ct);

    // Disposing the registration when the method returns removes this client from the bus.
    await using var registration=bus.Register(out var events,out var terminal);
    // A non-null terminal means the bus had already ended before this client joined.
    HubException? terminated=terminal;
    try
    {
        while(true)
        {
            // Queued messages are drained before the termination check so pending events reach the
            // client ahead of the close event.
            while(events.TryRead(out var message))
            {
                await ctx.Response.WriteAsync($"data: {message}\n\n",ct);
                await ctx.Response.Body.FlushAsync(ct);
            }
            if(terminated!=null){await WriteStreamStatusAsync(ctx,terminated,ct);return;}
            // The wait for data races a 25-second heartbeat; whichever finishes first decides the
            // loop's next step.
            var waitForEvent=events.WaitToReadAsync(ct).AsTask();
            var heartbeat=Task.Delay(TimeSpan.FromSeconds(25),ct);
            var completed=await Task.WhenAny(waitForEvent,heartbeat);
            if(completed==waitForEvent)
            {
                // A false result means the channel was completed, so the bus's termination reason
                // is taken.
                if(!await waitForEvent)terminated=bus.Terminated;
                continue;
            }
            // The abandoned wait task's fault is observed so it is not left unobserved; the next
            // loop pass starts a new wait.
            _=waitForEvent.ContinueWith(
                static task=>_=task.Exception,
                TaskContinuationOptions.OnlyOnFaulted|
                    TaskContinuationOptions.ExecuteSynchronously);
            await ctx.Response.WriteAsync("event: ping\ndata: {}\n\n",ct);
            await ctx.Response.Body.FlushAsync(ct);
        }
    }
    catch(OperationCanceledException) when(!ct.IsCancellationRequested)
    {
        // Cancellation not caused by the request token still gets a final status, written without
        // a token.
        await WriteStreamStatusAsync(ctx,terminated,CancellationToken.None);
    }
    catch(OperationCanceledException)
    {
        // With the request cancelled the client is probably gone, so a failed write is ignored.
        try{await WriteStreamStatusAsync(ctx,terminated,CancellationToken.None);}catch{}
    }
    catch when(ct.IsCancellationRequested)
    {
    }
    catch(HubException ex)
    {
        // A HubException during streaming is reported as a close event, since the committed
        // response cannot become an error page.
        try{await WriteStreamStatusAsync(ctx,ex,CancellationToken.None);}catch{}
    }
}

static async Task WriteStreamStatusAsync(
    HttpContext ctx,HubException? ex,CancellationToken ct)
{
    // Only double quotes are escaped: a message a"b yields data: {"detail":"a\"b"}.
    await ctx.Response.WriteAsync(ex==null?
        "event: ping\ndata: {}\n\n":
        $"event: close\ndata: {{\"detail\":\"{ex.Message.Replace("\"","\\\"")}\"}}\n\n",ct);
    await ctx.Response.Body.FlushAsync(ct);
}

app.MapGet("/events",async(HubDb db,SyncBus bus,HttpContext ctx,CancellationToken ct)=>
{
    // The guard runs before the login check; both throw HubException before headers are sent, so
    // the exception handler answers 500.
    var guardError=new SyncStreamGuard().CanStart(
        HubService.LocalAccount(ctx),"/events");
    if(guardError!=null)throw new HubException(guardError);
    if(HubService.Account(ctx,db)==null)throw new HubException("Нужен вход");
    await StreamSyncEvents(ctx,bus,ct);
});
// Same checks and stream as /events under the /api prefix.
app.MapGet("/api/events",async(HubDb db,SyncBus bus,HttpContext ctx,CancellationToken ct)=>
{
    var guardError=new SyncStreamGuard().CanStart(
        HubService.LocalAccount(ctx),"/api/events");
    if(guardError!=null)throw new HubException(guardError);
    if(HubService.Account(ctx,db)==null)throw new HubException("Нужен вход");
    await StreamSyncEvents(ctx,bus,ct);
});
// Shift read, open and close all delegate to HubService.
app.MapGet("/api/shift",HubService.Shift);app.MapPost("/api/shift/open",HubService.CashOpen);app.MapPost("/api/shift/close",HubService.CashClose);
// Returns open orders only when HubService.Account finds an account for the request.
app.MapGet("/api/orders/open",(HttpRequest r,HubDb db)=>HubService.Account(r,db)!=null?HubService.Open(db):null);app.MapPost("/api/orders",HubService.CreateOrder);
app.MapGet("/api/orders/{id:guid}",(HubDb db,Guid id)=>db.Orders.AsNoTracking().Include(x=>x.Items).Where(x=>x.Id==id).Select(o=>new{id=o.Id,status=o.Status,table_label=o.TableLabel,customer_name=o.CustomerName??"",total_minor=o.TotalMinor,items=o.Items.Select(i=>new{id=i.Id,menu_item_id=i.MenuItemId,name=i.Name,quantity=i.Quantity,price_minor=i.PriceMinor,amount_minor=i.AmountMinor}),converted_sale_id=db.Sales.Where(s=>s.OrderId==o.Id).OrderByDescending(s=>s.SoldUnix).Select(s=>(Guid?)s.Id).First()}).FirstOrDefault()??throw new HubException("Заказ не найден"));
app.MapPost("/api/orders/{id:guid}/items",HubService.AddItem);app.MapDelete("/api/orders/{id:guid}/items/{itemId:guid}",HubService.DeleteItem);app.MapPost("/api/orders/{id:guid}/status",HubService.Status);
// Payment lookup and payment share a route and differ by HTTP method.
app.MapGet("/api/orders/{id:guid}/payment",HubService.Payment);app.MapPost("/api/orders/{id:guid}/payment",HubService.Pay);app.MapPost("/api/shift/cancel",HubService.CancelReport);

// Declaring Program public partial lets other assemblies refer to the host's entry-point class.
app.Run();public partial class Program;
