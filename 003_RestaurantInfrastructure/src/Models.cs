using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Restaurant.Infrastructure;

// ============================ HUB (SQLite) ============================

public class HubDb : DbContext
{
    public HubDb(DbContextOptions<HubDb> options) : base(options) { }

    public DbSet<LocalFiscalReceipt> FiscalReceipts => Set<LocalFiscalReceipt>();

    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<Session> Sessions => Set<Session>();
    public DbSet<StaffMember> Staff => Set<StaffMember>();
    public DbSet<StaffAuditEntry> StaffAuditLog => Set<StaffAuditEntry>();
    public DbSet<Shift> Shifts => Set<Shift>();
    public DbSet<LocalOrder> Orders => Set<LocalOrder>();
    public DbSet<LocalDeliveryOrder> DeliveryOrders => Set<LocalDeliveryOrder>();
    public DbSet<Outbox> Outbox => Set<Outbox>();
    /// <summary>The Outbox seen as the Cloud sync queue: sale events and delivery operations.</summary>
    public DbSet<Outbox> SyncQueue => Set<Outbox>();
    public DbSet<GroupPaymentOutbox> GroupPaymentOutbox => Set<GroupPaymentOutbox>();
    public DbSet<Command> Commands => Set<Command>();
    public DbSet<HubState> State => Set<HubState>();
    public DbSet<MenuImage> MenuImages => Set<MenuImage>();
    public DbSet<PaymentIntent> PaymentIntents => Set<PaymentIntent>();
    public DbSet<Device> Devices => Set<Device>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Account>().HasIndex(x => x.Username).IsUnique();
        // Session.AccountId is an Account id or, for a staff session, a StaffMember id: no FK to Accounts.
        b.Entity<Outbox>().HasKey(x => x.Sequence);
        // Sequence is assigned by the hub rather than by SQLite, so events keep the order the hub
        // gave them; the caller must pick a value not yet used, or the insert fails on the primary
        // key.
        b.Entity<Outbox>().Property(x => x.Sequence).ValueGeneratedNever();
        // A unique event id means an event added twice is refused rather than sent twice.
        b.Entity<Outbox>().HasIndex(x => x.EventId).IsUnique();
        // One payment command id settles at most one order, so retrying the same payment cannot
        // mark a second order as paid; SQLite allows many nulls under a unique index, so unpaid
        // orders do not collide.
        b.Entity<LocalOrder>().HasIndex(x => x.PaymentCommandId).IsUnique();
        b.Entity<LocalOrder>().HasOne<Shift>().WithMany().HasForeignKey(x => x.ShiftId);
        // Revision is checked on update, and a save made from a stale copy throws a concurrency
        // exception; whoever writes must raise Revision on every change, or two writers can both
        // succeed.
        b.Entity<LocalOrder>().Property(x => x.Revision).IsConcurrencyToken();
        // At most one delivery record per order within a tenant and branch.
        b.Entity<LocalDeliveryOrder>().HasIndex(x => new { x.TenantId, x.BranchId, x.OrderId }).IsUnique();
        b.Entity<MenuImage>().HasKey(x => x.DishId);
        // The payment idempotency key is enforced here as well as by the property's own rule.
        b.Entity<PaymentIntent>().HasIndex(x => x.CommandId).IsUnique();
        b.Entity<PaymentIntent>().HasOne<LocalOrder>().WithMany().HasForeignKey(x => x.OrderId);
        b.Entity<GroupPaymentOutbox>().HasKey(x => x.ClaimId);
        // Supports scanning claims that are not yet acknowledged in the order they were created.
        b.Entity<GroupPaymentOutbox>().HasIndex(x => new { x.Acknowledged, x.CreatedUnix });
        b.Entity<Device>().HasIndex(x => new { x.Role, x.Enabled });
        // Serves lookups of enabled devices by role, with or without a terminal filter.
        b.Entity<Device>().HasIndex(x => new { x.TerminalId, x.Role, x.Enabled });
    }
}

/// <summary>A cashier account pulled from the cloud. A null ValidUntilUnix means no expiry.</summary>
public class Account
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Role { get; set; } = "";
    public long? ValidUntilUnix { get; set; }
}

/// <summary>
/// A sign-in session. Its key is the hash of the token, never the token itself; TokenHash is the
/// same value under the name the login routes use.
/// </summary>
public class Session
{
    public string Id { get; set; } = "";
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public string TokenHash { get => Id; set => Id = value; }
    public Guid AccountId { get; set; }
    public long ExpiresUnix { get; set; }
    public string Role { get; set; } = "";
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
}

/// <summary>A staff member replicated from the cloud; signs in with e-mail (Username) and password.</summary>
public class StaffMember
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid WorkspaceBranchId { get; set; }
    public string BranchName { get; set; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Role { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Status { get; set; } = "";
    public bool MustChangePassword { get; set; }
}

/// <summary>One staff sign-in event kept on the hub.</summary>
public class StaffAuditEntry
{
    public Guid Id { get; set; }
    public Guid WorkspaceBranchId { get; set; }
    public Guid BranchId { get; set; }
    public Guid StaffId { get; set; }
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Event { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>A cashier shift: who opened it, the opening cash and when it was opened and closed.</summary>
public class Shift
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid? CashierId { get; set; }
    public string CashierName { get; set; } = "";
    /// <summary>
    /// Money is kept in minor units as a whole number, so sums avoid floating-point rounding.
    /// </summary>
    public long OpeningCashMinor { get; set; }
    public long OpenedUnix { get; set; }
    /// <summary>
    /// Null while the shift is still open.
    /// </summary>
    public long? ClosedUnix { get; set; }
    public long Revision { get; set; } = 1;
}

/// <summary>The delivery details of an order: customer, address, courier and delivery status.</summary>
public record LocalDeliveryOrder
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid OrderId { get; set; }
    public string DeliveryType { get; set; } = "Courier";
    public string DetailsJson { get; set; } = "{}";
    public string CustomerName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string Comment { get; set; } = "";
    /// <summary>
    /// Invariant decimal text as the till picked it; null for a pickup or an address with no coordinates.
    /// </summary>
    public string? Latitude { get; set; }
    public string? Longitude { get; set; }
    public long? DeliverAtUnix { get; set; }
    public string Status { get; set; } = "New";
    public string CourierName { get; set; } = "";
    public string CourierPhone { get; set; } = "";
    public bool IsProblem { get; set; }
    public string ProblemComment { get; set; } = "";
    public string CancelReason { get; set; } = "";
    public string StatusTimestampsJson { get; set; } = "{}";
    public long CreatedUnix { get; set; }
    public long UpdatedUnix { get; set; }
    public long Revision { get; set; } = 1;
    // Staged by the delivery draft and the commit (POST /delivery/drafts, /delivery/orders).
    public string? Street { get; set; }
    public string? PickupPoint { get; set; }
    public string? PaymentMethod { get; set; }
    public long? ClosedAtUnix { get; set; }
    /// <summary>The Cloud's order for this delivery once it has one; a delivery with one is no longer a draft.</summary>
    public Guid? CloudOrderId { get; set; }
    public bool? Matched { get; set; }
    // The courier hand-off the till carries: price, dispatch and pickup code, the provider's quote and card.
    public string? YandexOfferId { get; set; }
    public long? CourierPriceMinor { get; set; }
    public string? CourierDispatchId { get; set; }
    public string? CourierPickupCode { get; set; }
    public long? CourierPickupCodeExpiresUnix { get; set; }
    public string? CourierTrackingUrl { get; set; }
    public string? Courier { get; set; }
    public string? CourierExternalRef { get; set; }
    public string? CourierState { get; set; }
    public long? CourierQuotedGross { get; set; }
    public long? CourierQuotedExpiresUnix { get; set; }
    public long? CourierDispatchedGross { get; set; }
    /// <summary>The courier card as a JSON list of label/value pairs.</summary>
    public string? CourierFacts { get; set; }
    public string? CourierReason { get; set; }
}

/// <summary>
/// An order stored on the hub. Lines, status and payments are stored as text/JSON so these mappings stay trivial for EF Core.
/// </summary>
public class LocalOrder
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid ShiftId { get; set; }
    public long MenuVersion { get; set; }
    public string LinesJson { get; set; } = "";
    public long TotalMinor { get; set; }
    public string Status { get; set; } = "Draft";

    public string PaymentMethod { get; set; } = "Cash";

    // Multiple split payments serialized into one payment document.
    public string PaymentsJson { get; set; } = "[]";
    public Guid? PaymentCommandId { get; set; }
    public long? TenderedMinor { get; set; }
    public long? SoldUnix { get; set; }
    /// <summary>
    /// Starts at 0, unlike Shift and LocalDeliveryOrder, which start at 1.
    /// </summary>
    public long Revision { get; set; }

    public long? ReadyAtUnix { get; set; }
    public long? FireAtUnix { get; set; }
    public string? Customer { get; set; }
    public long? KitchenPrintedUnix { get; set; }
    public string KitchenPrintJson { get; set; } = "{}";
    public string? KitchenTicket { get; set; }
    public long? OpenedUnix { get; set; }

    /// <summary>
    /// GroupRevision is the shared revision, and GroupSyncedLocalRevision is the local revision
    /// last pushed to the group; they let the hub tell local edits that still need sending from
    /// ones already sent.
    /// </summary>
    public long GroupRevision { get; set; }
    public long GroupSyncedLocalRevision { get; set; }
    public Guid? GroupSourceTerminalId { get; set; }
    /// <summary>
    /// Set when the local copy and the group copy have diverged.
    /// </summary>
    public bool GroupConflict { get; set; }
}

/// <summary>
/// A payment that has been initiated but not yet resolved.
/// </summary>
public class PaymentIntent
{
    public Guid Id { get; set; }

    /// <summary>The idempotency key of the payment; unique per intent.</summary>
    public Guid CommandId { get; set; }

    public Guid OrderId { get; set; }

    public long AmountMinor { get; set; }

    /// <summary>
    /// Set only when the payment belongs to a group claim.
    /// </summary>
    public Guid? GroupClaimId { get; set; }

    /// <summary>The payment type as JSON, taken when the attempt began.</summary>
    public string? TypeJson { get; set; }

    public string? Code { get; set; }

    public string Status { get; set; } = "Pending";

    public string? Rrn { get; set; }

    public string? AuthCode { get; set; }

    public string? Slip { get; set; }

    public string Terminal { get; set; } = "";
    public long CreatedUnix { get; set; }
    public long? ResolvedUnix { get; set; }
    /// <summary>How the intent pays: an intent is always a card payment (cash is booked on the order).</summary>
    public string Method { get; set; } = "Card";
}

/// <summary>One outbound event awaiting acknowledgement by the cloud.</summary>
public class Outbox
{
    public long Sequence { get; set; }
    public Guid EventId { get; set; }
    public string Json { get; set; } = "";
    public bool Acknowledged { get; set; }
    /// <summary>
    /// Set for a delivery operation (the LocalDeliveryOrder id): it is pushed again whenever the delivery changes,
    /// while Attempts and NextAttemptUnix allow; LastError keeps the last refusal. Null for a sale event.
    /// </summary>
    public Guid? ResourceId { get; set; }
    public int Attempts { get; set; }
    public long NextAttemptUnix { get; set; }
    public string? LastError { get; set; }
}

/// <summary>A group payment claim kept on the hub until the cloud acknowledges it.</summary>
public class GroupPaymentOutbox
{
    public Guid ClaimId { get; set; }
    public Guid OrderId { get; set; }
    public string Method { get; set; } = "";
    public long AmountMinor { get; set; }
    public long TenderedMinor { get; set; }
    public string? Rrn { get; set; }
    public string Status { get; set; } = "Commit";
    public long CreatedUnix { get; set; }
    public long LocalRevision { get; set; }
    public bool Acknowledged { get; set; }
}

/// <summary>
/// Keyed by id with a hash and a kind, so a replayed command can be matched to the resource it
/// already produced.
/// </summary>
public class Command
{
    public Guid Id { get; set; }
    public Guid ResourceId { get; set; }
    public string Hash { get; set; } = "";
    public string Kind { get; set; } = "";
}

/// <summary>
/// A dish photo cached on the hub, keyed by the dish, with its hash and content type.
/// </summary>
public class MenuImage
{
    public Guid DishId { get; set; }
    public string Hash { get; set; } = "";
    public string ContentType { get; set; } = "";
    public byte[] Bytes { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// A single-row table: Id defaults to 1, so every install reads and writes the same row.
/// </summary>
public class HubState
{
    public int Id { get; set; } = 1;
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string MenuJson { get; set; } = "";
    public long MenuVersion { get; set; }
    public long LastSyncUnix { get; set; }
    public string SyncError { get; set; } = "";
    /// <summary>The pulled branch config document as JSON, and its revision.</summary>
    public string ConfigJson { get; set; } = "{}";
    public long ConfigRevision { get; set; }
    /// <summary>The pulled payment-type catalogue document as JSON, and its revision.</summary>
    public string? PaymentTypesJson { get; set; }
    public long PaymentTypesRevision { get; set; }
    /// <summary>
    /// This branch's terminal group as JSON.
    /// </summary>
    public string? TerminalGroupJson { get; set; } = "null";
    public Guid? TerminalId { get; set; }
    /// <summary>The hub's single state row.</summary>
    public static HubState Current(HubDb db) => db.State.Single();
    /// <summary>
    /// The state document read through HubDb.LoadStateAsync: the branch config, which carries the
    /// address directory ("directory": [{city, street}]) and its DaData key ("directoryToken").
    /// </summary>
    public string Data => ConfigJson;
}

// ============================ CLOUD (Postgres) ============================

public class BranchConfig
{
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string Json { get; set; } = "{}";

    /// <summary>Optimistic-concurrency counter, so two saves at once cannot overwrite each other.</summary>
    [ConcurrencyCheck]
    public long Revision { get; set; } = 1;
}

public class PaymentCatalog
{
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public long Revision { get; set; }
    public string Json { get; set; } = "[]";
}

/// <summary>
/// The modifier groups as a JSON snapshot keyed by revision.
/// </summary>
public class ModifierCatalog
{
    public Guid TenantId { get; set; }
    public long Revision { get; set; }
    public string Json { get; set; } = "{}";
}

public class CloudDevice
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid? TerminalId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Kept as a string, so new device families need no migration.
    /// </summary>
    public string Kind { get; set; } = "escpos";          // string, not enum: new families without migrations
    public string Role { get; set; } = "kitchen";
    public string Transport { get; set; } = "network";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 9100;
    public string CodePage { get; set; } = "cp866";
    /// <summary>
    /// 32 columns for 58mm paper and 48 for 80mm.
    /// </summary>
    public int Columns { get; set; } = 48;                // paper width: 58mm=32, 80mm=48
    public string ModelCode { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public long Revision { get; set; } = 1;
}

public class CloudTerminal
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public Guid? GroupId { get; set; }
    public string? EnrollmentCodeHash { get; set; }
    public long? EnrollmentExpiresUnix { get; set; }
    public string? HubKeyHash { get; set; }
    public long CreatedUnix { get; set; }
    public long? LastSeenUnix { get; set; }
    public Guid? ContinuedFromTerminalId { get; set; }
}

public class CloudTerminalGroup
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string Name { get; set; } = "";
    public string ServiceMode { get; set; } = "Restaurant";
    public Guid? MainTerminalId { get; set; }
    public string StandbyTerminalIdsJson { get; set; } = "[]";
    /// <summary>
    /// The epoch is meant to increase each time leadership passes to another terminal, so a
    /// terminal holding an older epoch can be told apart; the lease end is in Unix seconds.
    /// </summary>
    public long LeaderEpoch { get; set; } = 1;
    public long LeaderLeaseUntilUnix { get; set; }
    public long CreatedUnix { get; set; }
    public long UpdatedUnix { get; set; }
}

public class CloudGroupOrder
{
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid GroupId { get; set; }
    public Guid OrderId { get; set; }
    /// <summary>
    /// The Revision and SourceTerminalId of the last accepted write of the shared order.
    /// </summary>
    public long Revision { get; set; }
    public string Json { get; set; } = "";
    public Guid SourceTerminalId { get; set; }
    public long UpdatedUnix { get; set; }
    /// <summary>
    /// Marks which claim, and from which terminal, is paying the order; it is null when no payment
    /// is in progress.
    /// </summary>
    public Guid? PaymentClaimId { get; set; }
    public Guid? PaymentClaimTerminalId { get; set; }
}

public class CloudGroupPayment
{
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid GroupId { get; set; }
    public Guid ClaimId { get; set; }
    public Guid OrderId { get; set; }
    public Guid TerminalId { get; set; }
    public string Method { get; set; } = "";
    public string? TypeJson { get; set; }
    public long AmountMinor { get; set; }
    public long TenderedMinor { get; set; }
    public string? Rrn { get; set; }
    public string Status { get; set; } = "Pending";
    public long CreatedUnix { get; set; }
    public long? ResolvedUnix { get; set; }
}

/// <summary>
/// One sale event received from a hub, keyed by its EventId. Sequence counts per terminal, so it
/// repeats across the terminals of a branch.
/// </summary>
public class Sale
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid? TerminalId { get; set; }
    public long Sequence { get; set; }
    public Guid OrderId { get; set; }
    public Guid ShiftId { get; set; }
    public long TotalMinor { get; set; }
    public long SoldUnix { get; set; }
    public string Json { get; set; } = "";
}

/// <summary>
/// One published release: channel, platform, version, package location, hash and signature.
/// </summary>
public class UpdateRelease
{
    public Guid Id { get; set; }
    public string Channel { get; set; } = "stable";
    public string Platform { get; set; } = "win-x64";
    public string Version { get; set; } = "";
    public long SizeBytes { get; set; }
    public string PackageUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Signature { get; set; } = "";
    public long CreatedUnix { get; set; }
    public bool Mandatory { get; set; }
    public bool Enabled { get; set; } = true;
}

// ============================ HUB (SQLite) ============================

/// <summary>A printer or other device known to the hub.</summary>
public class Device
{
    public Guid Id { get; set; }
    public Guid? TerminalId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Mirrors CloudDevice, with the same defaults, plus the result of the last check.
    /// </summary>
    public string Kind { get; set; } = "escpos";
    public string Role { get; set; } = "kitchen";
    public string Transport { get; set; } = "network";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 9100;
    public string CodePage { get; set; } = "cp866";
    public int Columns { get; set; } = 48;
    public string ModelCode { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public long? CheckedUnix { get; set; }
    public string? LastError { get; set; }
    public long Revision { get; set; } = 1;
}
