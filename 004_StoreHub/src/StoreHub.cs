using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc; using Restaurant.Infrastructure;
using Microsoft.EntityFrameworkCore; using Restaurant.Devices;
using System.Text.Json; using System.Net.Http.Json;
using System.Text;

var builder=WebApplication.CreateBuilder(args);
var defaultDataDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Restaurant","StoreHub");
Directory.CreateDirectory(defaultDataDir);AppContext.SetData("DataDirectory",builder.Configuration["DataDirectory"]??defaultDataDir);
var configuredStorePort=builder.Configuration["Port"];
string? publicAddress=configuredStorePort is null?null:
    $"http://0.0.0.0:{configuredStorePort}";
LanEndpointNotifier.ConfigureBeforeBuild(builder,publicAddress,
    StoreDiscovery.View((int)TcpPorts.StoreHub,
        HubServerOptions.FromEnvironment()));
builder.WebHost.UseUrls("http://0.0.0.0:0");
builder.Services.AddDbContextFactory<HubDb>(o=>o.UseSqlite($"Data Source={HubDb.Path}").UseSnakeCaseNamingConvention());
builder.Services.AddSingleton<SyncBus>();builder.Services.AddHostedService<LanDiscovery>();builder.Services.AddHostedService<TempRetention>();
builder.Services.AddHttpClient<CafeGateway>(c=>c.Timeout=TimeSpan.FromSeconds(6));builder.Services.AddHttpClient<PayGateway>(c=>c.Timeout=TimeSpan.FromSeconds(8));
builder.Services.AddHttpClient("registry",c=>c.Timeout=TimeSpan.FromSeconds(5));
builder.Services.ConfigureHttpJsonOptions(o=>o.SerializerOptions.PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower);builder.Services.AddCors(o=>o.AddPolicy("t",p=>p.SetIsOriginAllowed(_=>true).AllowAnyHeader().AllowAnyMethod()));
var app=builder.Build();
var startupLog=app.Services.GetRequiredService<ILogger<Program>>();
using(var migrationScope=app.Services.CreateScope())startupLog.LogInformation("StoreHub data directory: {Path}",migrationScope.ServiceProvider.GetRequiredService<HubDb>().Database.GetDbConnection().DataSource);
var storePort=app.Configuration["Port"]
    ??app.Services.GetRequiredService<LanEndpointNotifier>()
        .Endpoint?.Port.ToString()
    ?? throw new InvalidOperationException("StoreHub port is missing.");
app.Lifetime.ApplicationStarted.Register(()=>
    app.Services.GetRequiredService<LanEndpointNotifier>()
       .EndpointChanged(new Uri($"http://0.0.0.0:{storePort}"),
           ServiceEndpoints.StoreHub,storePort));
app.UseCors("t");app.UseExceptionHandler(x=>x.Run(c=>{c.Response.StatusCode=500;return c.Response.WriteAsJsonAsync(new{detail="Операция не выполнена",type=c.Response.HttpContext.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>()?.Error.GetType().Name});}));
app.MapGet("/health",HubService.Health);app.MapGet("/api/health",HubService.Health);app.MapGet("/store/info",(HubDb db)=>new{mode="local-store",store_code=HubService.GetStore(db).Code});app.MapGet("/qr.svg",(HubDb db)=>Results.Text(Qr.Svg($"http://{LanIp.Best()??"127.0.0.1"}:{storePort}/store/join?store_code={HubService.GetStore(db).Code}"),"image/svg+xml",Encoding.UTF8));

app.MapGet("/store/join",async(string store_code)=>{using var h=new HttpClient{Timeout=TimeSpan.FromSeconds(6)};try{var r=await h.PostAsJsonAsync(RegistryAddress!.BaseUri+"api/registry/get-store",new{store_code});return Results.Ok(new{store=await r.Content.ReadFromJsonAsync<object>()});}catch{return Results.NotFound(new{detail="Ресторан не найден в сети"});}});
app.MapPost("/auth/login",async(StoreHub.BarcodeDto data,HubDb db,RegistryReplicator r)=>HubService.Login(data.barcode,db,app.Configuration,!string.Equals(r.Lifecycle.RestaurantMode,"cluster",StringComparison.OrdinalIgnoreCase),RegistryAddress!));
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

    await using var registration=bus.Register(out var events,out var terminal);
    HubException? terminated=terminal;
    try
    {
        while(true)
        {
            while(events.TryRead(out var message))
            {
                await ctx.Response.WriteAsync($"data: {message}\n\n",ct);
                await ctx.Response.Body.FlushAsync(ct);
            }
            if(terminated!=null){await WriteStreamStatusAsync(ctx,terminated,ct);return;}
            var waitForEvent=events.WaitToReadAsync(ct).AsTask();
            var heartbeat=Task.Delay(TimeSpan.FromSeconds(25),ct);
            var completed=await Task.WhenAny(waitForEvent,heartbeat);
            if(completed==waitForEvent)
            {
                if(!await waitForEvent)terminated=bus.Terminated;
                continue;
            }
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
        await WriteStreamStatusAsync(ctx,terminated,CancellationToken.None);
    }
    catch(OperationCanceledException)
    {
        try{await WriteStreamStatusAsync(ctx,terminated,CancellationToken.None);}catch{}
    }
    catch when(ct.IsCancellationRequested)
    {
    }
    catch(HubException ex)
    {
        try{await WriteStreamStatusAsync(ctx,ex,CancellationToken.None);}catch{}
    }
}

static async Task WriteStreamStatusAsync(
    HttpContext ctx,HubException? ex,CancellationToken ct)
{
    await ctx.Response.WriteAsync(ex==null?
        "event: ping\ndata: {}\n\n":
        $"event: close\ndata: {{\"detail\":\"{ex.Message.Replace("\"","\\\"")}\"}}\n\n",ct);
    await ctx.Response.Body.FlushAsync(ct);
}

app.MapGet("/events",async(HubDb db,SyncBus bus,HttpContext ctx,CancellationToken ct)=>
{
    var guardError=new SyncStreamGuard().CanStart(
        HubService.LocalAccount(ctx),"/events");
    if(guardError!=null)throw new HubException(guardError);
    if(HubService.Account(ctx,db)==null)throw new HubException("Нужен вход");
    await StreamSyncEvents(ctx,bus,ct);
});
app.MapGet("/api/events",async(HubDb db,SyncBus bus,HttpContext ctx,CancellationToken ct)=>
{
    var guardError=new SyncStreamGuard().CanStart(
        HubService.LocalAccount(ctx),"/api/events");
    if(guardError!=null)throw new HubException(guardError);
    if(HubService.Account(ctx,db)==null)throw new HubException("Нужен вход");
    await StreamSyncEvents(ctx,bus,ct);
});
app.MapGet("/api/shift",HubService.Shift);app.MapPost("/api/shift/open",HubService.CashOpen);app.MapPost("/api/shift/close",HubService.CashClose);
app.MapGet("/api/orders/open",(HttpRequest r,HubDb db)=>HubService.Account(r,db)!=null?HubService.Open(db):null);app.MapPost("/api/orders",HubService.CreateOrder);
app.MapGet("/api/orders/{id:guid}",(HubDb db,Guid id)=>db.Orders.AsNoTracking().Include(x=>x.Items).Where(x=>x.Id==id).Select(o=>new{id=o.Id,status=o.Status,table_label=o.TableLabel,customer_name=o.CustomerName??"",total_minor=o.TotalMinor,items=o.Items.Select(i=>new{id=i.Id,menu_item_id=i.MenuItemId,name=i.Name,quantity=i.Quantity,price_minor=i.PriceMinor,amount_minor=i.AmountMinor}),converted_sale_id=db.Sales.Where(s=>s.OrderId==o.Id).OrderByDescending(s=>s.SoldUnix).Select(s=>(Guid?)s.Id).First()}).FirstOrDefault()??throw new HubException("Заказ не найден"));
app.MapPost("/api/orders/{id:guid}/items",HubService.AddItem);app.MapDelete("/api/orders/{id:guid}/items/{itemId:guid}",HubService.DeleteItem);app.MapPost("/api/orders/{id:guid}/status",HubService.Status);
app.MapGet("/api/orders/{id:guid}/payment",HubService.Payment);app.MapPost("/api/orders/{id:guid}/payment",HubService.Pay);app.MapPost("/api/shift/cancel",HubService.CancelReport);

app.MapGet("/api/tillreports/{code}",async(HubDb db,HttpContext c,string code)=>{
 switch(code=code.Trim().ToUpperInvariant()){
 case "036":case "041":case "043":case "048":
 if(c.Items["account"] is not Account cashier)throw new HubException("Нужен вход");
 var shift=await db.Shifts.AsNoTracking().Where(x=>x.CashierId==cashier.Id).OrderByDescending(x=>x.ClosedUnix==null).ThenByDescending(x=>x.OpenedUnix).FirstOrDefaultAsync();if(shift==null)return Results.Ok(TillReports.Empty(code));
 var orders=await db.Orders.AsNoTracking().Where(x=>x.ShiftId==shift.Id&&x.Status=="Paid").OrderBy(x=>x.SoldUnix).ToListAsync();
 var payments=orders.SelectMany(o=>TillReports.PaymentRows(o)).ToList();var methodRows=payments.GroupBy(x=>x.Method).OrderBy(x=>x.Key).Select(g=>new{method=g.Key,payment_count=g.Select(x=>x.OrderId).Distinct().Count(),total_minor=g.Sum(x=>x.AmountMinor)}).ToList();
 var itemRows=orders.SelectMany(o=>TillReports.Lines(o)).GroupBy(x=>new{x.Name,x.Unit}).OrderByDescending(g=>g.Sum(x=>x.AmountMinor)).Select(g=>new{name=g.Key.Name,unit=g.Key.Unit,quantity=g.Sum(x=>x.Quantity),weight_grams=g.Key.Unit is "gram" or "kg"?g.Sum(x=>x.WeightGrams):0L,total_minor=g.Sum(x=>x.AmountMinor)}).ToList();
 var open=await db.Orders.AsNoTracking().Where(x=>x.ShiftId==shift.Id&&x.Status=="Draft").ToListAsync();var deferred=await db.Orders.AsNoTracking().Where(x=>x.Status=="Deferred").ToListAsync();
 var pending=await db.PaymentIntents.AsNoTracking().Where(x=>(x.Status=="Unknown"||x.Status=="Pending")&&db.Orders.Any(o=>o.Id==x.OrderId&&o.ShiftId==shift.Id)).CountAsync();
 var model=new{code,generated_unix=DateTimeOffset.UtcNow.ToUnixTimeSeconds(),shift=new{id=shift.Id,opened_unix=shift.OpenedUnix,closed_unix=shift.ClosedUnix},order_count=orders.Count,total_minor=orders.Sum(x=>x.TotalMinor)};
 if(code=="041")return Results.Ok(new{model.code,model.generated_unix,model.shift,model.order_count,model.total_minor,payment_rows=methodRows,note="Операционный отчёт по сохранённым продажам кассовой смены. Налоговые ставки в текущем демо-контуре не заведены."});
 if(code=="043")return Results.Ok(new{model.code,model.generated_unix,model.shift,model.order_count,model.total_minor,rows=itemRows,note="Продажи сгруппированы по фактически сохранённым строкам оплаченных заказов."});
 if(code=="036")return Results.Ok(new{model.code,model.generated_unix,model.shift,model.order_count,model.total_minor,total_discount_minor=0L,total_surcharge_minor=0L,discount_rows=Array.Empty<object>(),surcharge_rows=Array.Empty<object>(),unknown_calculation=false,note="Модель продаж пока не хранит скидки и надбавки, поэтому цифры для этого отчёта не выдумываются."});
 return Results.Ok(new{model.code,model.generated_unix,model.shift,model.order_count,model.total_minor,payment_rows=methodRows,open_order_count=open.Count,open_order_total_minor=open.Sum(x=>x.TotalMinor),deferred_order_count=deferred.Count,deferred_order_total_minor=deferred.Sum(x=>x.TotalMinor),pending_fiscal_count=pending,opening_cash_minor=(long?)null,cash_in_minor=(long?)null,cash_out_minor=(long?)null,note="Продажи и платежи сохранены. Отложенные заказы, перенесённые из предыдущей смены, остаются в сумме открытых заказов до оплаты. Начальный остаток смены и операции внесения или изъятия наличных пока не ведутся в модели кассы."});
 default:return Results.NotFound(new{detail="Неизвестный отчёт"});
 }
});
app.Run();public partial class Program;
