using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Restaurant.Infrastructure.Migrations.Hub
{
    /// <summary>The hub tables as they stood before DeferredOrders (its snapshot without the five columns it adds).</summary>
    [DbContext(typeof(HubDb))]
    [Migration("20260901000000_Initial")]
    public class Initial : Migration
    {
        protected override void Up(MigrationBuilder m)
        {
            m.CreateTable("Accounts", t => new
            {
                Id = t.Column<Guid>("TEXT", nullable: false), BranchId = t.Column<Guid>("TEXT", nullable: false),
                PasswordHash = t.Column<string>("TEXT", nullable: false), Role = t.Column<string>("TEXT", nullable: false),
                TenantId = t.Column<Guid>("TEXT", nullable: false), Username = t.Column<string>("TEXT", nullable: false),
                ValidUntilUnix = t.Column<long>("INTEGER", nullable: true)
            }, constraints: t => t.PrimaryKey("PK_Accounts", x => x.Id));
            m.CreateTable("Commands", t => new
            {
                Id = t.Column<Guid>("TEXT", nullable: false), Hash = t.Column<string>("TEXT", nullable: false),
                Kind = t.Column<string>("TEXT", nullable: false), ResourceId = t.Column<Guid>("TEXT", nullable: false)
            }, constraints: t => t.PrimaryKey("PK_Commands", x => x.Id));
            m.CreateTable("MenuImages", t => new
            {
                DishId = t.Column<Guid>("TEXT", nullable: false), Bytes = t.Column<byte[]>("BLOB", nullable: false),
                ContentType = t.Column<string>("TEXT", nullable: false), Hash = t.Column<string>("TEXT", nullable: false)
            }, constraints: t => t.PrimaryKey("PK_MenuImages", x => x.DishId));
            m.CreateTable("Outbox", t => new
            {
                Sequence = t.Column<long>("INTEGER", nullable: false), Acknowledged = t.Column<bool>("INTEGER", nullable: false),
                EventId = t.Column<Guid>("TEXT", nullable: false), Json = t.Column<string>("TEXT", nullable: false)
            }, constraints: t => t.PrimaryKey("PK_Outbox", x => x.Sequence));
            m.CreateTable("Shifts", t => new
            {
                Id = t.Column<Guid>("TEXT", nullable: false), BranchId = t.Column<Guid>("TEXT", nullable: false),
                ClosedUnix = t.Column<long>("INTEGER", nullable: true), OpenedUnix = t.Column<long>("INTEGER", nullable: false),
                TenantId = t.Column<Guid>("TEXT", nullable: false)
            }, constraints: t => t.PrimaryKey("PK_Shifts", x => x.Id));
            m.CreateTable("State", t => new
            {
                Id = t.Column<int>("INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                BranchId = t.Column<Guid>("TEXT", nullable: false), LastSyncUnix = t.Column<long>("INTEGER", nullable: false),
                MenuJson = t.Column<string>("TEXT", nullable: false), MenuVersion = t.Column<long>("INTEGER", nullable: false),
                SyncError = t.Column<string>("TEXT", nullable: false), TenantId = t.Column<Guid>("TEXT", nullable: false)
            }, constraints: t => t.PrimaryKey("PK_State", x => x.Id));
            m.CreateTable("Sessions", t => new
            {
                Id = t.Column<string>("TEXT", nullable: false), AccountId = t.Column<Guid>("TEXT", nullable: false),
                ExpiresUnix = t.Column<long>("INTEGER", nullable: false)
            }, constraints: t =>
            {
                t.PrimaryKey("PK_Sessions", x => x.Id);
                t.ForeignKey("FK_Sessions_Accounts_AccountId", x => x.AccountId, "Accounts", "Id", onDelete: ReferentialAction.Cascade);
            });
            m.CreateTable("Orders", t => new
            {
                Id = t.Column<Guid>("TEXT", nullable: false), BranchId = t.Column<Guid>("TEXT", nullable: false),
                LinesJson = t.Column<string>("TEXT", nullable: false), MenuVersion = t.Column<long>("INTEGER", nullable: false),
                PaymentCommandId = t.Column<Guid>("TEXT", nullable: true), PaymentMethod = t.Column<string>("TEXT", nullable: false),
                Revision = t.Column<long>("INTEGER", nullable: false), ShiftId = t.Column<Guid>("TEXT", nullable: false),
                SoldUnix = t.Column<long>("INTEGER", nullable: true), Status = t.Column<string>("TEXT", nullable: false),
                TenantId = t.Column<Guid>("TEXT", nullable: false), TenderedMinor = t.Column<long>("INTEGER", nullable: true),
                TotalMinor = t.Column<long>("INTEGER", nullable: false)
            }, constraints: t =>
            {
                t.PrimaryKey("PK_Orders", x => x.Id);
                t.ForeignKey("FK_Orders_Shifts_ShiftId", x => x.ShiftId, "Shifts", "Id", onDelete: ReferentialAction.Cascade);
            });
            m.CreateTable("PaymentIntents", t => new
            {
                Id = t.Column<Guid>("TEXT", nullable: false), AmountMinor = t.Column<long>("INTEGER", nullable: false),
                AuthCode = t.Column<string>("TEXT", nullable: true), Code = t.Column<string>("TEXT", nullable: true),
                CommandId = t.Column<Guid>("TEXT", nullable: false), CreatedUnix = t.Column<long>("INTEGER", nullable: false),
                OrderId = t.Column<Guid>("TEXT", nullable: false), ResolvedUnix = t.Column<long>("INTEGER", nullable: true),
                Rrn = t.Column<string>("TEXT", nullable: true), Slip = t.Column<string>("TEXT", nullable: true),
                Status = t.Column<string>("TEXT", nullable: false), Terminal = t.Column<string>("TEXT", nullable: false)
            }, constraints: t =>
            {
                t.PrimaryKey("PK_PaymentIntents", x => x.Id);
                t.ForeignKey("FK_PaymentIntents_Orders_OrderId", x => x.OrderId, "Orders", "Id", onDelete: ReferentialAction.Cascade);
            });
            m.CreateIndex("IX_Accounts_Username", "Accounts", "Username", unique: true);
            m.CreateIndex("IX_Orders_PaymentCommandId", "Orders", "PaymentCommandId", unique: true);
            m.CreateIndex("IX_Orders_ShiftId", "Orders", "ShiftId");
            m.CreateIndex("IX_Outbox_EventId", "Outbox", "EventId", unique: true);
            m.CreateIndex("IX_PaymentIntents_CommandId", "PaymentIntents", "CommandId", unique: true);
            m.CreateIndex("IX_PaymentIntents_OrderId", "PaymentIntents", "OrderId");
            m.CreateIndex("IX_Sessions_AccountId", "Sessions", "AccountId");
        }

        protected override void Down(MigrationBuilder m)
        {
            foreach (var table in new[] { "PaymentIntents", "Orders", "Sessions", "State", "Shifts", "Outbox", "MenuImages", "Commands", "Accounts" })
                m.DropTable(table);
        }
    }
}
