using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Restaurant.Infrastructure.Data;

#nullable disable

namespace Restaurant.Infrastructure.Migrations.Cloud
{
    /// <inheritdoc />
    [DbContext(typeof(CloudDb))]
    [Migration("20260923162000_TerminalSaleSequence")]
    public class TerminalSaleSequence : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Cada terminal mantiene su propio correlativo de ventas. Se agrega 'Sales.TerminalId'
            // y se reemplaza el índice único por sucursal por un índice no único por terminal, de modo que dos
            // terminales de una misma sucursal numeran sus ventas de forma independiente.
            migrationBuilder.AddColumn<Guid>(
                name: "TerminalId",
                table: "Sales",
                type: "uuid",
                nullable: true);

            migrationBuilder.DropIndex(
                name: "IX_Sales_TenantId_BranchId_Sequence",
                table: "Sales");

            // Non-unique, so rows from different terminals, or with a null TerminalId, may repeat
            // a Sequence within a branch.
            migrationBuilder.CreateIndex(
                name: "IX_Sales_TenantId_BranchId_TerminalId_Sequence",
                table: "Sales",
                columns: new[] { "TenantId", "BranchId", "TerminalId", "Sequence" },
                unique: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index references TerminalId, so it is removed before the column is dropped.
            migrationBuilder.DropIndex(
                name: "IX_Sales_TenantId_BranchId_TerminalId_Sequence",
                table: "Sales");

            // Dropping the column discards every stored terminal assignment, and rolling forward
            // again leaves existing rows with a null TerminalId.
            migrationBuilder.DropColumn(
                name: "TerminalId",
                table: "Sales");

            // Restoring uniqueness per branch fails if two terminals of one branch have already
            // stored the same Sequence, so rollback only succeeds while per-branch numbers are
            // still distinct.
            migrationBuilder.CreateIndex(
                name: "IX_Sales_TenantId_BranchId_Sequence",
                table: "Sales",
                columns: new[] { "TenantId", "BranchId", "Sequence" },
                unique: true);
        }
    }
}
