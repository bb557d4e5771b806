/*
 * Removes the InventoryEntities table and adds an OriginalFileName text column to
 * PackageTransferEntities when applied. Down reverses both steps in the opposite order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Migrations
{
    public partial class AddOriginalFileName : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "InventoryEntities");

            // The column is nullable, so existing transfer rows take null and no default value is
            // needed.
            migrationBuilder.AddColumn<string>(
                name: "OriginalFileName",
                table: "PackageTransferEntities",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "OriginalFileName",
                table: "PackageTransferEntities");

            // Only the table's columns and key are rebuilt, with SQLite autoincrement on the id.
            // Rows removed by Up stay gone.
            migrationBuilder.CreateTable(
                name: "InventoryEntities",
                columns: table => new
                {
                    InventoryEntityId = table.Column<int>()
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: true),
                    Version = table.Column<string>(nullable: true),
                    Description = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InventoryEntities", x => x.InventoryEntityId);
                });
        }
    }
}
