/*
 * Defines the first schema for CuistotDbContext as seven SQLite tables. One is a standalone
 * inventory table. The rest form a chain: packages belong to a cookbook, executions and transfers
 * belong to a package, one instruction-execution record belongs to an execution, and vector values
 * belong to that record. Up creates the tables parent-first and then indexes each foreign key
 * column. Down drops the tables child-first, so no foreign key is left pointing at a missing
 * table. BuildTargetModel restates the same shape as an EF model, and every relationship in it
 * cascades on delete.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// DbContext binds this migration to CuistotDbContext. EF sorts migrations by the Migration id
    /// and writes that id into its history table once Up has run, so changing the id makes an
    /// applied database appear not to have this migration.
    /// </summary>
    [DbContext(typeof(CuistotDbContext))]
    [Migration("20190108180228_InitialCreate")]
    /// <summary>
    /// Initial database migration for Cuistot
    /// </summary>
    public class InitialCreate : Migration
    {
        /// <summary>
        /// Table creation order matters because each ForeignKey call names a principal table that
        /// must already exist. CookbookEntities therefore comes before PackageEntities, and
        /// PackageEntities comes before its descendants.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This is the root of the ownership chain. CookbookId is a required string kept
            // alongside the integer surrogate key. No unique index is placed on it, so the schema
            // itself does not stop two rows from sharing a CookbookId.
            migrationBuilder.CreateTable(
                name: "CookbookEntities",
                columns: table => new
                {
                    CookbookEntityId = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CookbookId = table.Column<string>(nullable: false),
                    Description = table.Column<string>(nullable: true),
                    FailureReason = table.Column<string>(nullable: true),
                    ScheduledDownloadTimeUtc = table.Column<DateTimeOffset>(nullable: false),
                    ScheduledExecutionTimeUtc = table.Column<DateTimeOffset>(nullable: false),
                    Active = table.Column<bool>(nullable: false),
                    Canceled = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CookbookEntities", x => x.CookbookEntityId);
                });

            // InventoryEntities stands alone: no foreign key points into or out of it. All of its
            // data columns are nullable, so a row can be inserted with only the generated key.
            migrationBuilder.CreateTable(
                name: "InventoryEntities",
                columns: table => new
                {
                    InventoryEntityId = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LocalUri = table.Column<string>(nullable: true),
                    Name = table.Column<string>(nullable: true),
                    Version = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InventoryEntities", x => x.InventoryEntityId);
                });

            // Each package row must name a cookbook through CookbookEntityId, and PackageId is
            // required while the other text columns are optional. Status is stored as a plain
            // integer, so its meaning lives in application code, and renumbering those values
            // would reinterpret rows already stored.
            migrationBuilder.CreateTable(
                name: "PackageEntities",
                columns: table => new
                {
                    PackageEntityId = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CanBeUninstalled = table.Column<bool>(nullable: false),
                    CookbookEntityId = table.Column<int>(nullable: false),
                    Description = table.Column<string>(nullable: true),
                    FailureReason = table.Column<string>(nullable: true),
                    IsHotFix = table.Column<bool>(nullable: false),
                    Name = table.Column<string>(nullable: true),
                    PackageId = table.Column<string>(nullable: false),
                    SignatureIsValid = table.Column<bool>(nullable: false),
                    SourceUri = table.Column<string>(nullable: true),
                    Status = table.Column<int>(nullable: false),
                    Version = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PackageEntities", x => x.PackageEntityId);
                    // Cascade means deleting a cookbook removes its packages in the database.
                    // Through the foreign keys below, it also removes their executions, transfers,
                    // instruction records and vector values.
                    table.ForeignKey(
                        name: "FK_PackageEntities_CookbookEntities_CookbookEntityId",
                        column: x => x.CookbookEntityId,
                        principalTable: "CookbookEntities",
                        principalColumn: "CookbookEntityId",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per run of a package. ProgressPercentage is a double with no range
            // constraint, so whatever scale callers write is not checked by the schema. RecipeType
            // and Status are stored as integers.
            migrationBuilder.CreateTable(
                name: "PackageExecutionEntities",
                columns: table => new
                {
                    PackageExecutionEntityId = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EndTime = table.Column<DateTimeOffset>(nullable: false),
                    PackageEntityId = table.Column<int>(nullable: false),
                    PackageExecutionId = table.Column<string>(nullable: false),
                    ProgressPercentage = table.Column<double>(nullable: false),
                    RecipeType = table.Column<int>(nullable: false),
                    StartTime = table.Column<DateTimeOffset>(nullable: false),
                    Status = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PackageExecutionEntities", x => x.PackageExecutionEntityId);
                    // Deleting a package cascades to its executions, and each execution in turn
                    // cascades to its instruction-execution row.
                    table.ForeignKey(
                        name: "FK_PackageExecutionEntities_PackageEntities_PackageEntityId",
                        column: x => x.PackageEntityId,
                        principalTable: "PackageEntities",
                        principalColumn: "PackageEntityId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Same shape as PackageExecutionEntities (start and end times, progress, integer
            // status), plus a nullable LocalUri. A package may have many transfer rows, since the
            // index on PackageEntityId created below is not unique.
            migrationBuilder.CreateTable(
                name: "PackageTransferEntities",
                columns: table => new
                {
                    PackageTransferEntityId = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EndTime = table.Column<DateTimeOffset>(nullable: false),
                    LocalUri = table.Column<string>(nullable: true),
                    PackageEntityId = table.Column<int>(nullable: false),
                    PackageTransferId = table.Column<string>(nullable: false),
                    ProgressPercentage = table.Column<double>(nullable: false),
                    StartTime = table.Column<DateTimeOffset>(nullable: false),
                    Status = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PackageTransferEntities", x => x.PackageTransferEntityId);
                    table.ForeignKey(
                        name: "FK_PackageTransferEntities_PackageEntities_PackageEntityId",
                        column: x => x.PackageEntityId,
                        principalTable: "PackageEntities",
                        principalColumn: "PackageEntityId",
                        onDelete: ReferentialAction.Cascade);
                });

            // CompletedInstructionIndex and CurrentInstructionIndex are independent integer
            // columns, so the schema enforces no order between them. For example, completed 5 with
            // current 1 is as valid to the database as completed 2 with current 3.
            migrationBuilder.CreateTable(
                name: "PackageInstructionExecutionEntities",
                columns: table => new
                {
                    PackageInstructionExecutionEntityId = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CompletedInstructionIndex = table.Column<int>(nullable: false),
                    CurrentInstructionDescription = table.Column<string>(nullable: true),
                    CurrentInstructionIndex = table.Column<int>(nullable: false),
                    CurrentInstructionProgress = table.Column<double>(nullable: false),
                    CurrentScope = table.Column<string>(nullable: true),
                    PackageExecutionEntityId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PackageInstructionExecutionEntities", x => x.PackageInstructionExecutionEntityId);
                    // With the unique index created below, this link is one-to-one. A second
                    // instruction row carrying the same PackageExecutionEntityId fails on insert.
                    table.ForeignKey(
                        name: "FK_PackageInstructionExecutionEntities_PackageExecutionEntities_PackageExecutionEntityId",
                        column: x => x.PackageExecutionEntityId,
                        principalTable: "PackageExecutionEntities",
                        principalColumn: "PackageExecutionEntityId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Leaf of the chain: Name, Scope and Value strings, all nullable, attached to an
            // instruction-execution row. Nothing here stops duplicate Name and Scope pairs under
            // the same parent.
            migrationBuilder.CreateTable(
                name: "PackageInstructionExecutionVectorValueEntities",
                columns: table => new
                {
                    PackageInstructionExecutionVectorValueEntityId = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: true),
                    PackageInstructionExecutionEntityId = table.Column<int>(nullable: false),
                    Scope = table.Column<string>(nullable: true),
                    Value = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PackageInstructionExecutionVectorValueEntities", x => x.PackageInstructionExecutionVectorValueEntityId);
                    table.ForeignKey(
                        name: "FK_PackageInstructionExecutionVectorValueEntities_PackageInstructionExecutionEntities_PackageInstructionExecutionEntityId",
                        column: x => x.PackageInstructionExecutionEntityId,
                        principalTable: "PackageInstructionExecutionEntities",
                        principalColumn: "PackageInstructionExecutionEntityId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes are created after all tables exist. Each covers a foreign key column, so
            // finding the children of a parent, including during a cascade delete, does not scan
            // the whole child table.
            migrationBuilder.CreateIndex(
                name: "IX_PackageEntities_CookbookEntityId",
                table: "PackageEntities",
                column: "CookbookEntityId");

            migrationBuilder.CreateIndex(
                name: "IX_PackageExecutionEntities_PackageEntityId",
                table: "PackageExecutionEntities",
                column: "PackageEntityId");

            // This is the only unique index in the migration. It allows at most one
            // instruction-execution row per package execution, matching the WithOne relationship
            // declared in BuildTargetModel.
            migrationBuilder.CreateIndex(
                name: "IX_PackageInstructionExecutionEntities_PackageExecutionEntityId",
                table: "PackageInstructionExecutionEntities",
                column: "PackageExecutionEntityId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PackageInstructionExecutionVectorValueEntities_PackageInstructionExecutionEntityId",
                table: "PackageInstructionExecutionVectorValueEntities",
                column: "PackageInstructionExecutionEntityId");

            migrationBuilder.CreateIndex(
                name: "IX_PackageTransferEntities_PackageEntityId",
                table: "PackageTransferEntities",
                column: "PackageEntityId");
        }

        /// <summary>
        /// Reverses Up by dropping tables children before parents. InventoryEntities has no
        /// relations, so dropping it first is harmless. Indexes and foreign keys need no separate
        /// drop because they disappear with their tables.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "InventoryEntities");

            // The vector-value table references instruction executions, so it must be dropped
            // before PackageInstructionExecutionEntities.
            migrationBuilder.DropTable(
                name: "PackageInstructionExecutionVectorValueEntities");

            // Transfers reference only packages, so they just have to be gone before
            // PackageEntities is dropped.
            migrationBuilder.DropTable(
                name: "PackageTransferEntities");

            migrationBuilder.DropTable(
                name: "PackageInstructionExecutionEntities");

            // Dropped only after its dependent instruction-execution table has been removed.
            migrationBuilder.DropTable(
                name: "PackageExecutionEntities");

            migrationBuilder.DropTable(
                name: "PackageEntities");

            // Dropped last because every other relational table depends on it, directly or through
            // PackageEntities.
            migrationBuilder.DropTable(
                name: "CookbookEntities");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records which EF Core product build the snapshot belongs to; it does not change the
            // schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.4-rtm-31024");

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.CookbookEntity", b =>
                {
                    // ValueGeneratedOnAdd marks the key as store-generated, matching the
                    // Sqlite:Autoincrement column in Up. Inserts leave the key unset and read the
                    // new id back.
                    b.Property<int>("CookbookEntityId")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("Active");

                    b.Property<bool>("Canceled");

                    // Required, with a converter whose mapping hint gives a size of 36. The same
                    // pattern appears on PackageId, PackageExecutionId and PackageTransferId.
                    b.Property<string>("CookbookId")
                        .IsRequired()
                        .HasConversion(new ValueConverter<string, string>(v => default(string), v => default(string), new ConverterMappingHints(size: 36)));

                    b.Property<string>("Description");

                    b.Property<string>("FailureReason");

                    b.Property<DateTimeOffset>("ScheduledDownloadTimeUtc");

                    b.Property<DateTimeOffset>("ScheduledExecutionTimeUtc");

                    b.HasKey("CookbookEntityId");

                    b.ToTable("CookbookEntities");
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.InventoryEntity", b =>
                {
                    // Same store-generated key pattern as the cookbook key.
                    b.Property<int>("InventoryEntityId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("LocalUri");

                    b.Property<string>("Name");

                    b.Property<string>("Version");

                    b.HasKey("InventoryEntityId");

                    b.ToTable("InventoryEntities");
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageEntity", b =>
                {
                    b.Property<int>("PackageEntityId")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("CanBeUninstalled");

                    // Plain int foreign key. It is required because the type is non-nullable, so a
                    // package cannot exist without a cookbook.
                    b.Property<int>("CookbookEntityId");

                    b.Property<string>("Description");

                    b.Property<string>("FailureReason");

                    b.Property<bool>("IsHotFix");

                    b.Property<string>("Name");

                    b.Property<string>("PackageId")
                        .IsRequired()
                        .HasConversion(new ValueConverter<string, string>(v => default(string), v => default(string), new ConverterMappingHints(size: 36)));

                    b.Property<bool>("SignatureIsValid");

                    b.Property<string>("SourceUri");

                    b.Property<int>("Status");

                    b.Property<string>("Version");

                    b.HasKey("PackageEntityId");

                    // Model-side counterpart of IX_PackageEntities_CookbookEntityId. Keeping
                    // HasIndex in step with CreateIndex in Up stops the next model diff from
                    // trying to add or drop the index.
                    b.HasIndex("CookbookEntityId");

                    b.ToTable("PackageEntities");
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageExecutionEntity", b =>
                {
                    b.Property<int>("PackageExecutionEntityId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTimeOffset>("EndTime");

                    b.Property<int>("PackageEntityId");

                    b.Property<string>("PackageExecutionId")
                        .IsRequired()
                        .HasConversion(new ValueConverter<string, string>(v => default(string), v => default(string), new ConverterMappingHints(size: 36)));

                    b.Property<double>("ProgressPercentage");

                    // RecipeType and Status are mapped as ints with no converter, so the database
                    // holds their raw numeric values.
                    b.Property<int>("RecipeType");

                    b.Property<DateTimeOffset>("StartTime");

                    b.Property<int>("Status");

                    b.HasKey("PackageExecutionEntityId");

                    b.HasIndex("PackageEntityId");

                    b.ToTable("PackageExecutionEntities");
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageInstructionExecutionEntity", b =>
                {
                    b.Property<int>("PackageInstructionExecutionEntityId")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("CompletedInstructionIndex");

                    b.Property<string>("CurrentInstructionDescription");

                    b.Property<int>("CurrentInstructionIndex");

                    b.Property<double>("CurrentInstructionProgress");

                    b.Property<string>("CurrentScope");

                    b.Property<int>("PackageExecutionEntityId");

                    b.HasKey("PackageInstructionExecutionEntityId");

                    // IsUnique mirrors unique: true in Up. Changing only one side would leave the
                    // model and the schema disagreeing.
                    b.HasIndex("PackageExecutionEntityId")
                        .IsUnique();

                    b.ToTable("PackageInstructionExecutionEntities");
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageInstructionExecutionVectorValueEntity", b =>
                {
                    b.Property<int>("PackageInstructionExecutionVectorValueEntityId")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Name");

                    b.Property<int>("PackageInstructionExecutionEntityId");

                    b.Property<string>("Scope");

                    b.Property<string>("Value");

                    b.HasKey("PackageInstructionExecutionVectorValueEntityId");

                    b.HasIndex("PackageInstructionExecutionEntityId");

                    b.ToTable("PackageInstructionExecutionVectorValueEntities");
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageTransferEntity", b =>
                {
                    b.Property<int>("PackageTransferEntityId")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTimeOffset>("EndTime");

                    b.Property<string>("LocalUri");

                    b.Property<int>("PackageEntityId");

                    b.Property<string>("PackageTransferId")
                        .IsRequired()
                        .HasConversion(new ValueConverter<string, string>(v => default(string), v => default(string), new ConverterMappingHints(size: 36)));

                    b.Property<double>("ProgressPercentage");

                    b.Property<DateTimeOffset>("StartTime");

                    b.Property<int>("Status");

                    b.HasKey("PackageTransferEntityId");

                    b.HasIndex("PackageEntityId");

                    b.ToTable("PackageTransferEntities");
                });

            // Relationships are configured after all entity types are declared. A second Entity
            // call on the same type name adds to that type rather than redefining it.
            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageEntity", b =>
                {
                    // The CookbookEntity navigation on the package and the PackageEntities
                    // collection on the cookbook share the CookbookEntityId key.
                    // DeleteBehavior.Cascade matches ReferentialAction.Cascade in Up.
                    b.HasOne("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.CookbookEntity", "CookbookEntity")
                        .WithMany("PackageEntities")
                        .HasForeignKey("CookbookEntityId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageExecutionEntity", b =>
                {
                    // Gives each package its PackageExecutionEntities collection, keyed by
                    // PackageEntityId, cascading like the foreign key in Up.
                    b.HasOne("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageEntity", "PackageEntity")
                        .WithMany("PackageExecutionEntities")
                        .HasForeignKey("PackageEntityId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageInstructionExecutionEntity", b =>
                {
                    // WithOne, given an explicit dependent type, makes
                    // PackageInstructionExecutionEntity the side holding the key. That is why the
                    // unique index on PackageExecutionEntityId enforces this one-to-one link.
                    b.HasOne("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageExecutionEntity", "PackageExecutionEntity")
                        .WithOne("PackageInstructionExecutionEntity")
                        .HasForeignKey("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageInstructionExecutionEntity", "PackageExecutionEntityId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageInstructionExecutionVectorValueEntity", b =>
                {
                    // VectorValueEntities is the collection on the parent. Deleting an
                    // instruction-execution row removes all of its vector values.
                    b.HasOne("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageInstructionExecutionEntity", "PackageInstructionExecutionEntity")
                        .WithMany("VectorValueEntities")
                        .HasForeignKey("PackageInstructionExecutionEntityId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageTransferEntity", b =>
                {
                    // A second collection on PackageEntity, parallel to PackageExecutionEntities;
                    // both cascade from the same package row.
                    b.HasOne("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageEntity", "PackageEntity")
                        .WithMany("PackageTransferEntities")
                        .HasForeignKey("PackageEntityId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
