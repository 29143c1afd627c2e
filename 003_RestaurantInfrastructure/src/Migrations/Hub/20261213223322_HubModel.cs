/*
 * Moves the hub schema forward. Up removes the key from Sessions to Accounts, adds columns to
 * State, Shifts, Sessions, PaymentIntents, Outbox and Orders, and creates six tables with their
 * indexes. Down drops those tables and columns and puts the Sessions index and key back. The
 * column types are SQLite types: Guids, strings and DateTimeOffset are stored as TEXT, and numbers
 * and booleans as INTEGER. Each new non-null column has a default, so it can be added to a table
 * that already holds rows.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Restaurant.Infrastructure.Migrations.Hub
{
    /// <inheritdoc />
    public partial class HubModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Removes the database link from Sessions.AccountId to Accounts.Id, and its cascade
            // delete with it. The AccountId column stays, so existing sessions keep their value,
            // but deleting an account no longer deletes them.
            migrationBuilder.DropForeignKey(
                name: "FK_Sessions_Accounts_AccountId",
                table: "Sessions");

            // The index behind that key is dropped second. Down rebuilds the two in reverse order,
            // index first and then the key.
            migrationBuilder.DropIndex(
                name: "IX_Sessions_AccountId",
                table: "Sessions");

            // Non-null with an empty-string default. Every State row that exists when this runs
            // gets an empty string, not null, until a config is written to it.
            migrationBuilder.AddColumn<string>(
                name: "ConfigJson",
                table: "State",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Revision counters start at 0 on existing rows. ConfigRevision and
            // PaymentTypesRevision are separate columns, so each document has its own revision.
            migrationBuilder.AddColumn<long>(
                name: "ConfigRevision",
                table: "State",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Unlike ConfigJson this column is nullable. An existing row holds null here, so
            // readers must handle a missing payment types document.
            migrationBuilder.AddColumn<string>(
                name: "PaymentTypesJson",
                table: "State",
                type: "TEXT",
                nullable: true);

            // Gets the same 0 default as ConfigRevision, even though the document it counts may
            // still be null.
            migrationBuilder.AddColumn<long>(
                name: "PaymentTypesRevision",
                table: "State",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Nullable text with no default, so existing rows hold null.
            migrationBuilder.AddColumn<string>(
                name: "TerminalGroupJson",
                table: "State",
                type: "TEXT",
                nullable: true);

            // A Guid stored as nullable TEXT, so a State row can exist before any terminal id is
            // stored in it.
            migrationBuilder.AddColumn<Guid>(
                name: "TerminalId",
                table: "State",
                type: "TEXT",
                nullable: true);

            // CashierId may be null, while CashierName is non-null with an empty default. A shift
            // stored before this migration has no cashier id and an empty name.
            migrationBuilder.AddColumn<Guid>(
                name: "CashierId",
                table: "Shifts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "CashierName",
                table: "Shifts",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Opening cash is an integer in minor units. With a two-decimal currency, 2 500.00 is
            // stored as 250000. Existing shifts start from 0.
            migrationBuilder.AddColumn<long>(
                name: "OpeningCashMinor",
                table: "Shifts",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Shifts get their own revision counter, which starts at 0 for rows already present.
            migrationBuilder.AddColumn<long>(
                name: "Revision",
                table: "Shifts",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // BranchId, Role and TenantId are added to Sessions as non-null columns. The fixed
            // defaults are there only so the columns can be added to a table that already has
            // rows, and those rows keep the defaults until they are rewritten.
            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "Sessions",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Role on an existing session becomes an empty string.
            migrationBuilder.AddColumn<string>(
                name: "Role",
                table: "Sessions",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // TenantId is filled in the same way as BranchId for sessions already stored.
            migrationBuilder.AddColumn<Guid>(
                name: "TenantId",
                table: "Sessions",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // A nullable Guid with no foreign key declared, so the schema does not tie its value
            // to GroupPaymentOutbox.ClaimId or to any other column.
            migrationBuilder.AddColumn<Guid>(
                name: "GroupClaimId",
                table: "PaymentIntents",
                type: "TEXT",
                nullable: true);

            // Method is required text, and intents that already exist get an empty string.
            migrationBuilder.AddColumn<string>(
                name: "Method",
                table: "PaymentIntents",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // TypeJson is optional and stays null on existing intents.
            migrationBuilder.AddColumn<string>(
                name: "TypeJson",
                table: "PaymentIntents",
                type: "TEXT",
                nullable: true);

            // Attempts, LastError and NextAttemptUnix hold an Outbox row's retry state. Existing
            // rows start with 0 attempts and no error.
            migrationBuilder.AddColumn<int>(
                name: "Attempts",
                table: "Outbox",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Null means no error has been stored for the row.
            migrationBuilder.AddColumn<string>(
                name: "LastError",
                table: "Outbox",
                type: "TEXT",
                nullable: true);

            // A NextAttemptUnix of 0 is the Unix epoch, so compared with the current Unix time it
            // is always in the past.
            migrationBuilder.AddColumn<long>(
                name: "NextAttemptUnix",
                table: "Outbox",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // ResourceId is optional and has no foreign key.
            migrationBuilder.AddColumn<Guid>(
                name: "ResourceId",
                table: "Outbox",
                type: "TEXT",
                nullable: true);

            // The bool is stored as INTEGER 0 or 1, and existing orders start with 0 (no
            // conflict).
            migrationBuilder.AddColumn<bool>(
                name: "GroupConflict",
                table: "Orders",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // GroupRevision and GroupSyncedLocalRevision both default to 0, so on an existing
            // order the two are equal until one of them changes.
            migrationBuilder.AddColumn<long>(
                name: "GroupRevision",
                table: "Orders",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Nullable, so an order with no source terminal keeps null here.
            migrationBuilder.AddColumn<Guid>(
                name: "GroupSourceTerminalId",
                table: "Orders",
                type: "TEXT",
                nullable: true);

            // Starts at 0, the same value GroupRevision gets on existing orders.
            migrationBuilder.AddColumn<long>(
                name: "GroupSyncedLocalRevision",
                table: "Orders",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // KitchenPrintJson and PaymentsJson are required JSON text with an empty-string
            // default. An existing order holds an empty string in both, not a JSON value.
            migrationBuilder.AddColumn<string>(
                name: "KitchenPrintJson",
                table: "Orders",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // OpenedUnix is nullable, so orders created earlier have no opening time.
            migrationBuilder.AddColumn<long>(
                name: "OpenedUnix",
                table: "Orders",
                type: "INTEGER",
                nullable: true);

            // Same empty-string default as KitchenPrintJson.
            migrationBuilder.AddColumn<string>(
                name: "PaymentsJson",
                table: "Orders",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Holds one row per delivery; the unique index on TenantId, BranchId and OrderId
            // created below allows at most one per order within a branch. There is no foreign key
            // to Orders, so deleting an order leaves its delivery row in place. Coordinates are
            // stored as text, courier amounts as integer minor units, and times as Unix integers.
            migrationBuilder.CreateTable(
                name: "DeliveryOrders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TenantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrderId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeliveryType = table.Column<string>(type: "TEXT", nullable: false),
                    DetailsJson = table.Column<string>(type: "TEXT", nullable: false),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: false),
                    Phone = table.Column<string>(type: "TEXT", nullable: false),
                    Address = table.Column<string>(type: "TEXT", nullable: false),
                    City = table.Column<string>(type: "TEXT", nullable: false),
                    Comment = table.Column<string>(type: "TEXT", nullable: false),
                    Latitude = table.Column<string>(type: "TEXT", nullable: true),
                    Longitude = table.Column<string>(type: "TEXT", nullable: true),
                    DeliverAtUnix = table.Column<long>(type: "INTEGER", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    CourierName = table.Column<string>(type: "TEXT", nullable: false),
                    CourierPhone = table.Column<string>(type: "TEXT", nullable: false),
                    IsProblem = table.Column<bool>(type: "INTEGER", nullable: false),
                    ProblemComment = table.Column<string>(type: "TEXT", nullable: false),
                    CancelReason = table.Column<string>(type: "TEXT", nullable: false),
                    StatusTimestampsJson = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUnix = table.Column<long>(type: "INTEGER", nullable: false),
                    UpdatedUnix = table.Column<long>(type: "INTEGER", nullable: false),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false),
                    Street = table.Column<string>(type: "TEXT", nullable: true),
                    PickupPoint = table.Column<string>(type: "TEXT", nullable: true),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: true),
                    ClosedAtUnix = table.Column<long>(type: "INTEGER", nullable: true),
                    CloudOrderId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Matched = table.Column<bool>(type: "INTEGER", nullable: true),
                    YandexOfferId = table.Column<string>(type: "TEXT", nullable: true),
                    CourierPriceMinor = table.Column<long>(type: "INTEGER", nullable: true),
                    CourierDispatchId = table.Column<string>(type: "TEXT", nullable: true),
                    CourierPickupCode = table.Column<string>(type: "TEXT", nullable: true),
                    CourierPickupCodeExpiresUnix = table.Column<long>(type: "INTEGER", nullable: true),
                    CourierTrackingUrl = table.Column<string>(type: "TEXT", nullable: true),
                    Courier = table.Column<string>(type: "TEXT", nullable: true),
                    CourierExternalRef = table.Column<string>(type: "TEXT", nullable: true),
                    CourierState = table.Column<string>(type: "TEXT", nullable: true),
                    CourierQuotedGross = table.Column<long>(type: "INTEGER", nullable: true),
                    CourierQuotedExpiresUnix = table.Column<long>(type: "INTEGER", nullable: true),
                    CourierDispatchedGross = table.Column<long>(type: "INTEGER", nullable: true),
                    CourierFacts = table.Column<string>(type: "TEXT", nullable: true),
                    CourierReason = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is Id alone; a separate index keeps the tenant, branch and
                    // order triple unique.
                    table.PrimaryKey("PK_DeliveryOrders", x => x.Id);
                });

            // Every column except TerminalId, CheckedUnix and LastError is required. A device with
            // a null TerminalId is not bound to any terminal, and Enabled is a 0 or 1 INTEGER that
            // both device indexes include.
            migrationBuilder.CreateTable(
                name: "Devices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    Transport = table.Column<string>(type: "TEXT", nullable: false),
                    Host = table.Column<string>(type: "TEXT", nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    CodePage = table.Column<string>(type: "TEXT", nullable: false),
                    Columns = table.Column<int>(type: "INTEGER", nullable: false),
                    ModelCode = table.Column<string>(type: "TEXT", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    CheckedUnix = table.Column<long>(type: "INTEGER", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key is Id alone; no uniqueness is set on Name or Host.
                    table.PrimaryKey("PK_Devices", x => x.Id);
                });

            // The unique index on OrderId below allows at most one receipt per order. The foreign
            // key with cascade means that deleting an Orders row also deletes its receipt.
            // RequestJson is required, while ResultJson and the attempt and completion times stay
            // null until they are set.
            migrationBuilder.CreateTable(
                name: "FiscalReceipts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrderId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TenantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TerminalId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Adapter = table.Column<string>(type: "TEXT", nullable: false),
                    Target = table.Column<string>(type: "TEXT", nullable: false),
                    RequestJson = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    ResultJson = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUnix = table.Column<long>(type: "INTEGER", nullable: false),
                    AttemptedUnix = table.Column<long>(type: "INTEGER", nullable: true),
                    CompletedUnix = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FiscalReceipts", x => x.Id);
                    // This key needs the Orders table to exist already, as the AddColumn calls on
                    // Orders above also do.
                    table.ForeignKey(
                        name: "FK_FiscalReceipts_Orders_OrderId",
                        column: x => x.OrderId,
                        principalTable: "Orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Keyed by ClaimId alone, so a claim id can appear only once across all orders, and
            // OrderId has no foreign key. AmountMinor and TenderedMinor are separate minor-unit
            // amounts, and Rrn is optional.
            migrationBuilder.CreateTable(
                name: "GroupPaymentOutbox",
                columns: table => new
                {
                    ClaimId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OrderId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Method = table.Column<string>(type: "TEXT", nullable: false),
                    AmountMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    TenderedMinor = table.Column<long>(type: "INTEGER", nullable: false),
                    Rrn = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUnix = table.Column<long>(type: "INTEGER", nullable: false),
                    LocalRevision = table.Column<long>(type: "INTEGER", nullable: false),
                    Acknowledged = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // ClaimId is the only key; the Acknowledged and CreatedUnix index below is not
                    // unique.
                    table.PrimaryKey("PK_GroupPaymentOutbox", x => x.ClaimId);
                });

            // Each staff row has a password hash and records both BranchId and WorkspaceBranchId.
            // Status and MustChangePassword are required.
            migrationBuilder.CreateTable(
                name: "Staff",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TenantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkspaceBranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BranchName = table.Column<string>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    Role = table.Column<string>(type: "TEXT", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    MustChangePassword = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Staff", x => x.Id);
                });

            // Audit entries store their own copies of Username and DisplayName, and StaffId has no
            // foreign key, so removing a Staff row neither removes nor changes its entries. At is
            // a DateTimeOffset stored as TEXT, unlike the Unix integers used elsewhere here.
            migrationBuilder.CreateTable(
                name: "StaffAuditLog",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    WorkspaceBranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BranchId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StaffId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    Event = table.Column<string>(type: "TEXT", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StaffAuditLog", x => x.Id);
                });

            // Unique, so the database rejects a second delivery row for the same tenant, branch
            // and order.
            migrationBuilder.CreateIndex(
                name: "IX_DeliveryOrders_TenantId_BranchId_OrderId",
                table: "DeliveryOrders",
                columns: new[] { "TenantId", "BranchId", "OrderId" },
                unique: true);

            // Looks devices up by role and enabled flag across all terminals.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_Role_Enabled",
                table: "Devices",
                columns: new[] { "Role", "Enabled" });

            // Same columns with TerminalId first, for lookups limited to one terminal.
            migrationBuilder.CreateIndex(
                name: "IX_Devices_TerminalId_Role_Enabled",
                table: "Devices",
                columns: new[] { "TerminalId", "Role", "Enabled" });

            // Unique on OrderId. Together with the cascade key, this gives each order at most one
            // receipt.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalReceipts_OrderId",
                table: "FiscalReceipts",
                column: "OrderId",
                unique: true);

            // Starts with Status and then CreatedUnix, so rows of one status can be read in the
            // order they were created.
            migrationBuilder.CreateIndex(
                name: "IX_FiscalReceipts_Status_CreatedUnix",
                table: "FiscalReceipts",
                columns: new[] { "Status", "CreatedUnix" });

            // Same shape for the group payment outbox: rows are ordered by acknowledged flag and
            // then by creation time.
            migrationBuilder.CreateIndex(
                name: "IX_GroupPaymentOutbox_Acknowledged_CreatedUnix",
                table: "GroupPaymentOutbox",
                columns: new[] { "Acknowledged", "CreatedUnix" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the six tables first, along with all their rows. Dropping FiscalReceipts
            // also removes its key to Orders, before the Orders columns are removed further down.
            migrationBuilder.DropTable(
                name: "DeliveryOrders");

            // Device settings stored in this table are lost.
            migrationBuilder.DropTable(
                name: "Devices");

            // Receipts go here along with their key to Orders; the Orders table itself stays.
            migrationBuilder.DropTable(
                name: "FiscalReceipts");

            // Any unacknowledged group payments still in the table are discarded.
            migrationBuilder.DropTable(
                name: "GroupPaymentOutbox");

            // Staff rows, including their password hashes, are removed.
            migrationBuilder.DropTable(
                name: "Staff");

            // The audit trail goes too, since it depends on no other table.
            migrationBuilder.DropTable(
                name: "StaffAuditLog");

            // Dropping a column discards the data it holds. None of the columns dropped below has
            // an index or key in this migration, so their order among themselves does not matter.
            migrationBuilder.DropColumn(
                name: "ConfigJson",
                table: "State");

            migrationBuilder.DropColumn(
                name: "ConfigRevision",
                table: "State");

            migrationBuilder.DropColumn(
                name: "PaymentTypesJson",
                table: "State");

            migrationBuilder.DropColumn(
                name: "PaymentTypesRevision",
                table: "State");

            migrationBuilder.DropColumn(
                name: "TerminalGroupJson",
                table: "State");

            migrationBuilder.DropColumn(
                name: "TerminalId",
                table: "State");

            // Shifts lose the cashier, opening cash and revision columns.
            migrationBuilder.DropColumn(
                name: "CashierId",
                table: "Shifts");

            migrationBuilder.DropColumn(
                name: "CashierName",
                table: "Shifts");

            migrationBuilder.DropColumn(
                name: "OpeningCashMinor",
                table: "Shifts");

            migrationBuilder.DropColumn(
                name: "Revision",
                table: "Shifts");

            // Sessions lose BranchId, Role and TenantId, keeping only the columns that Up did not
            // add.
            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "Sessions");

            migrationBuilder.DropColumn(
                name: "Role",
                table: "Sessions");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "Sessions");

            // PaymentIntents lose GroupClaimId, Method and TypeJson.
            migrationBuilder.DropColumn(
                name: "GroupClaimId",
                table: "PaymentIntents");

            migrationBuilder.DropColumn(
                name: "Method",
                table: "PaymentIntents");

            migrationBuilder.DropColumn(
                name: "TypeJson",
                table: "PaymentIntents");

            // Outbox rows lose their retry state.
            migrationBuilder.DropColumn(
                name: "Attempts",
                table: "Outbox");

            migrationBuilder.DropColumn(
                name: "LastError",
                table: "Outbox");

            migrationBuilder.DropColumn(
                name: "NextAttemptUnix",
                table: "Outbox");

            migrationBuilder.DropColumn(
                name: "ResourceId",
                table: "Outbox");

            // Orders lose the group, kitchen print, opening time and payments columns.
            migrationBuilder.DropColumn(
                name: "GroupConflict",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "GroupRevision",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "GroupSourceTerminalId",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "GroupSyncedLocalRevision",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "KitchenPrintJson",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "OpenedUnix",
                table: "Orders");

            migrationBuilder.DropColumn(
                name: "PaymentsJson",
                table: "Orders");

            // The index is created before the key is added back, the reverse of the order in Up.
            migrationBuilder.CreateIndex(
                name: "IX_Sessions_AccountId",
                table: "Sessions",
                column: "AccountId");

            // Restores the cascade delete: removing an Accounts row then removes the Sessions rows
            // whose AccountId matches it.
            migrationBuilder.AddForeignKey(
                name: "FK_Sessions_Accounts_AccountId",
                table: "Sessions",
                column: "AccountId",
                principalTable: "Accounts",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
