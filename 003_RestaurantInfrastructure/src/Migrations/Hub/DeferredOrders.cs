/*
 * An Entity Framework Core migration for HubDb that adds five nullable columns to the Orders
 * table: Customer and KitchenTicket as TEXT, and FireAtUnix, KitchenPrintedUnix and ReadyAtUnix as
 * INTEGER. Up adds the five columns and Down drops the same five, so the two methods mirror each
 * other. BuildTargetModel does not change the database. It records the full model as it stands
 * after this migration, and EF compares that snapshot against the current model when it scaffolds
 * the next migration. The Migration attribute gives the identifier EF uses to order this migration
 * and to record it as applied.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable IDISP001 // Dispose created

namespace Restaurant.Infrastructure.Migrations.Hub
{
    using System;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    /// <inheritdoc />
    [DbContext(typeof(HubDb))]
    [Migration("20260919092719_DeferredOrders")]
    public class DeferredOrders : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every added column is nullable, so rows already in Orders simply get NULL and no
            // default value is needed.
            migrationBuilder.AddColumn<string>("Customer", "Orders", "TEXT", nullable: true);
            // The timestamp columns are long values stored as INTEGER, with names ending in Unix,
            // and NULL means the moment has not been recorded. KitchenPrintedUnix and ReadyAtUnix
            // below follow the same pattern.
            migrationBuilder.AddColumn<long>("FireAtUnix", "Orders", "INTEGER", nullable: true);
            migrationBuilder.AddColumn<long>("KitchenPrintedUnix", "Orders", "INTEGER", nullable: true);
            migrationBuilder.AddColumn<string>("KitchenTicket", "Orders", "TEXT", nullable: true);
            migrationBuilder.AddColumn<long>("ReadyAtUnix", "Orders", "INTEGER", nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up column for column. Any customer, ticket or timing data already written
            // to these columns is lost when they are dropped.
            migrationBuilder.DropColumn("Customer", "Orders");
            migrationBuilder.DropColumn("FireAtUnix", "Orders");
            migrationBuilder.DropColumn("KitchenPrintedUnix", "Orders");
            migrationBuilder.DropColumn("KitchenTicket", "Orders");
            migrationBuilder.DropColumn("ReadyAtUnix", "Orders");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            _ = modelBuilder.HasAnnotation("ProductVersion", "10.0.12");

            // Account keys on a Guid stored as TEXT. The unique index on Username makes the
            // database reject a second account with the same username.
            _ = modelBuilder.Entity("Restaurant.Infrastructure.Account", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("BranchId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PasswordHash")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Role")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("TenantId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Username")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // Nullable, unlike the required string columns above. An account row may therefore
                // have no ValidUntilUnix value at all.
                _ = b.Property<long?>("ValidUntilUnix")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("Username")
                    .IsUnique();

                _ = b.ToTable("Accounts", (string?)null);
            });

            // Command requires Kind and Hash. ResourceId is not indexed, so lookups by ResourceId
            // scan the table.
            _ = modelBuilder.Entity("Restaurant.Infrastructure.Command", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Hash")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Kind")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("ResourceId")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("Commands", (string?)null);
            });

            // HubState is keyed by a generated integer Id and is stored in a table named State.
            // MenuJson and SyncError are required, so a row cannot hold NULL in either column.
            _ = modelBuilder.Entity("Restaurant.Infrastructure.HubState", b =>
            {
                _ = b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                _ = b.Property<Guid>("BranchId")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("LastSyncUnix")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("MenuJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("MenuVersion")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("SyncError")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("TenantId")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("State", (string?)null);
            });

            // LocalOrder maps to the Orders table, and its Customer, FireAtUnix,
            // KitchenPrintedUnix, KitchenTicket and ReadyAtUnix properties are the five columns
            // added in Up. They appear here as optional properties without IsRequired, which
            // matches the nullable columns.
            _ = modelBuilder.Entity("Restaurant.Infrastructure.LocalOrder", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("BranchId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Customer")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("FireAtUnix")
                    .HasColumnType("INTEGER");

                _ = b.Property<long?>("KitchenPrintedUnix")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("KitchenTicket")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("LinesJson")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("MenuVersion")
                    .HasColumnType("INTEGER");

                _ = b.Property<Guid?>("PaymentCommandId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("PaymentMethod")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("ReadyAtUnix")
                    .HasColumnType("INTEGER");

                // As a concurrency token, Revision is included with its original value in the
                // WHERE clause of updates and deletes. If the row changed since it was read, no
                // row matches and EF throws DbUpdateConcurrencyException instead of overwriting
                // the newer data.
                _ = b.Property<long>("Revision")
                    .IsConcurrencyToken()
                    .HasColumnType("INTEGER");

                _ = b.Property<Guid>("ShiftId")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("SoldUnix")
                    .HasColumnType("INTEGER");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("TenantId")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("TenderedMinor")
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("TotalMinor")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                // A unique index on the nullable PaymentCommandId column means any one payment
                // command id can appear on at most one order.
                _ = b.HasIndex("PaymentCommandId")
                    .IsUnique();

                // ShiftId is indexed because it is the foreign key to Shifts, which supports
                // looking up the orders of a shift.
                _ = b.HasIndex("ShiftId");

                _ = b.ToTable("Orders", (string?)null);
            });

            // MenuImage uses DishId as its primary key, so each dish has at most one image row.
            // The image content is stored in a required BLOB column.
            _ = modelBuilder.Entity("Restaurant.Infrastructure.MenuImage", b =>
            {
                _ = b.Property<Guid>("DishId")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<byte[]>("Bytes")
                    .IsRequired()
                    .HasColumnType("BLOB");

                _ = b.Property<string>("ContentType")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Hash")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("DishId");

                _ = b.ToTable("MenuImages", (string?)null);
            });

            // Outbox is keyed by the long Sequence value. The unique index on EventId stops the
            // same event id from being stored twice, and Acknowledged is a bool kept as INTEGER.
            _ = modelBuilder.Entity("Restaurant.Infrastructure.Outbox", b =>
            {
                _ = b.Property<long>("Sequence")
                    .HasColumnType("INTEGER");

                _ = b.Property<bool>("Acknowledged")
                    .HasColumnType("INTEGER");

                _ = b.Property<Guid>("EventId")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Json")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Sequence");

                _ = b.HasIndex("EventId")
                    .IsUnique();

                _ = b.ToTable("Outbox", (string?)null);
            });

            // PaymentIntent has a unique index on CommandId, so each command maps to one intent.
            // OrderId has only a plain index, so one order can have many intents.
            _ = modelBuilder.Entity("Restaurant.Infrastructure.PaymentIntent", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<long>("AmountMinor")
                    .HasColumnType("INTEGER");

                // AuthCode, Code, Rrn and Slip are optional strings, so they can stay NULL, while
                // Status and Terminal are required.
                _ = b.Property<string?>("AuthCode")
                    .HasColumnType("TEXT");

                _ = b.Property<string?>("Code")
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("CommandId")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("CreatedUnix")
                    .HasColumnType("INTEGER");

                _ = b.Property<Guid>("OrderId")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("ResolvedUnix")
                    .HasColumnType("INTEGER");

                _ = b.Property<string?>("Rrn")
                    .HasColumnType("TEXT");

                _ = b.Property<string?>("Slip")
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.Property<string>("Terminal")
                    .IsRequired()
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.HasIndex("CommandId")
                    .IsUnique();

                _ = b.HasIndex("OrderId");

                _ = b.ToTable("PaymentIntents", (string?)null);
            });

            // Session keys on a string Id with no value generation configured, so the code that
            // creates a session must supply the Id.
            _ = modelBuilder.Entity("Restaurant.Infrastructure.Session", b =>
            {
                _ = b.Property<string>("Id")
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("AccountId")
                    .HasColumnType("TEXT");

                _ = b.Property<long>("ExpiresUnix")
                    .HasColumnType("INTEGER");

                _ = b.HasKey("Id");

                _ = b.HasIndex("AccountId");

                _ = b.ToTable("Sessions", (string?)null);
            });

            _ = modelBuilder.Entity("Restaurant.Infrastructure.Shift", b =>
            {
                _ = b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                _ = b.Property<Guid>("BranchId")
                    .HasColumnType("TEXT");

                _ = b.Property<long?>("ClosedUnix")
                    .HasColumnType("INTEGER");

                _ = b.Property<long>("OpenedUnix")
                    .HasColumnType("INTEGER");

                _ = b.Property<Guid>("TenantId")
                    .HasColumnType("TEXT");

                _ = b.HasKey("Id");

                _ = b.ToTable("Shifts", (string?)null);
            });

            // Relationships are declared in separate Entity blocks after all entity types, so
            // every referenced type already exists in the model when the foreign key is added.
            // Passing null for the navigation means LocalOrder has no property pointing to its
            // Shift.
            _ = modelBuilder.Entity("Restaurant.Infrastructure.LocalOrder", b =>
            {
                // Required cascade: ShiftId must reference an existing shift, and deleting a shift
                // deletes its orders. Through the PaymentIntent relationship below, that delete
                // also removes those orders' payment intents.
                _ = b.HasOne("Restaurant.Infrastructure.Shift", null)
                    .WithMany()
                    .HasForeignKey("ShiftId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            // Deleting an order cascades to its payment intents, and OrderId must reference an
            // existing order.
            _ = modelBuilder.Entity("Restaurant.Infrastructure.PaymentIntent", b =>
            {
                _ = b.HasOne("Restaurant.Infrastructure.LocalOrder", null)
                    .WithMany()
                    .HasForeignKey("OrderId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            // Deleting an account cascades to its sessions, and AccountId must reference an
            // existing account.
            _ = modelBuilder.Entity("Restaurant.Infrastructure.Session", b =>
            {
                _ = b.HasOne("Restaurant.Infrastructure.Account", null)
                    .WithMany()
                    .HasForeignKey("AccountId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });
#pragma warning restore 612, 618
        }
    }
}
