using System;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(CuistotDbContext))]
    [Migration("20190211214232_AddOriginalFileName")]
    partial class AddOriginalFileName
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.1.4-rtm-31024");

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.CookbookEntity", b =>
                {
                    b.Property<int>("CookbookEntityId")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("Active");

                    b.Property<bool>("Canceled");

                    b.Property<DateTimeOffset>("CompletionTimeUtc");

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

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageEntity", b =>
                {
                    b.Property<int>("PackageEntityId")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("CanBeUninstalled");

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

                    b.Property<string>("OriginalFileName");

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

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageEntity", b =>
                {
                    b.HasOne("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.CookbookEntity", "CookbookEntity")
                        .WithMany("PackageEntities")
                        .HasForeignKey("CookbookEntityId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageExecutionEntity", b =>
                {
                    b.HasOne("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageEntity", "PackageEntity")
                        .WithMany("PackageExecutionEntities")
                        .HasForeignKey("PackageEntityId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageInstructionExecutionEntity", b =>
                {
                    b.HasOne("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageExecutionEntity", "PackageExecutionEntity")
                        .WithOne("PackageInstructionExecutionEntity")
                        .HasForeignKey("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageInstructionExecutionEntity", "PackageExecutionEntityId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageInstructionExecutionVectorValueEntity", b =>
                {
                    b.HasOne("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageInstructionExecutionEntity", "PackageInstructionExecutionEntity")
                        .WithMany("VectorValueEntities")
                        .HasForeignKey("PackageInstructionExecutionEntityId")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageTransferEntity", b =>
                {
                    b.HasOne("QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects.PackageEntity", "PackageEntity")
                        .WithMany("PackageTransferEntities")
                        .HasForeignKey("PackageEntityId")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
