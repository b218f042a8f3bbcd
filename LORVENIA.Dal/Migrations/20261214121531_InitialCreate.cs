/*
 * Builds the whole SQLite schema from an empty database. Experts sit at the top, then expertise
 * packages, then exams; variants, participants, recordings and preparation checks hang off an
 * exam, and marks, audio rows and recording slices hang off a participant. Up creates each
 * principal table before any table that points at it, then adds the indexes, and Down drops the
 * tables in the reverse order. SQLite has no Guid, DateTime or bool type, so Guids and dates are
 * stored as TEXT and bools as INTEGER 0 or 1. Deleting an expert removes the package beneath it,
 * and through cascades its exam and every row under that exam.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace LORVENIA.Dal.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Unlike every other table, this table and its columns use lower-case names. The mark
            // foreign key below points at "criteria" and "id" by exactly these names, so a rename
            // has to change both places. Criterion names may be at most 50 characters.
            migrationBuilder.CreateTable(
                name: "criteria",
                columns: table => new
                {
                    id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    name = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    min_value = table.Column<int>(type: "INTEGER", nullable: false),
                    max_value = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The integer key is assigned by SQLite on insert, so new criteria are added
                    // without an Id.
                    table.PrimaryKey("PK_criteria", x => x.id);
                });

            // A standalone table with no foreign keys. Devices are referenced by
            // StreamingRecordings, so a device row must exist before any recording that names it.
            migrationBuilder.CreateTable(
                name: "DeviceInfos",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceSystemName = table.Column<string>(type: "TEXT", nullable: false),
                    DeviceDisplayName = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid key is stored as TEXT. The value comes from the application, not
                    // from SQLite.
                    table.PrimaryKey("PK_DeviceInfos", x => x.Id);
                });

            // The local autoincrement Id is what ExpertisePackages points at. ExternalId is a
            // separate value, and this migration puts no index or uniqueness rule on it.
            migrationBuilder.CreateTable(
                name: "Experts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExternalId = table.Column<int>(type: "INTEGER", nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", nullable: false),
                    MiddleName = table.Column<string>(type: "TEXT", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Nothing in this table refers to other tables. It is the top of the package
                    // tree.
                    table.PrimaryKey("PK_Experts", x => x.Id);
                });

            // Users is unrelated to any other table. This migration puts no unique index on
            // Username, so duplicate user names are not blocked at the database level.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Users keep a Guid key, like most tables here; only criteria, Experts and
                    // ExamVariants use integer keys.
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // There is one row per imported package. LastSaveDateTime is the only nullable column
            // and stays empty until it is first set.
            migrationBuilder.CreateTable(
                name: "ExpertisePackages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    IssueDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSaveDateTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ExpertId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The package Id is a Guid set by the application, as AddPackageAsync in the
                    // test fixture does with Guid.NewGuid().
                    table.PrimaryKey("PK_ExpertisePackages", x => x.Id);
                    // Cascade: deleting an expert deletes that expert's package, and from there
                    // the exam and everything under it.
                    table.ForeignKey(
                        name: "FK_ExpertisePackages_Experts_ExpertId",
                        column: x => x.ExpertId,
                        principalTable: "Experts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Exam rows keep the exam's own ExternalId apart from the local key. The unique index
            // created later on ExpertisePackageId allows exactly one exam per package.
            // IsStreamRecordingConverted is a bool stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "Exams",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExternalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExpertisePackageId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExamDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Region = table.Column<string>(type: "TEXT", nullable: false),
                    Ppe = table.Column<string>(type: "TEXT", nullable: false),
                    Msu = table.Column<string>(type: "TEXT", nullable: false),
                    SubjectCode = table.Column<string>(type: "TEXT", nullable: false),
                    SubjectName = table.Column<string>(type: "TEXT", nullable: false),
                    EndDateTime = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsStreamRecordingConverted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The exam key is a Guid. Variants, participants, recordings and checks all
                    // point at this key.
                    table.PrimaryKey("PK_Exams", x => x.Id);
                    // Cascade: deleting a package removes its exam, which then cascades further
                    // down.
                    table.ForeignKey(
                        name: "FK_Exams_ExpertisePackages_ExpertisePackageId",
                        column: x => x.ExpertisePackageId,
                        principalTable: "ExpertisePackages",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Variants belong to one exam. Each Value holds at most 50 characters, and duplicate
            // values within an exam are not prevented here.
            migrationBuilder.CreateTable(
                name: "ExamVariants",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Value = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    ExamId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The integer key is generated by SQLite. This is the value that
                    // Participants.VariantId stores.
                    table.PrimaryKey("PK_ExamVariants", x => x.Id);
                    // Cascade: deleting an exam removes its variants. Participants that pointed at
                    // those variants are deleted in the same delete through their own exam
                    // cascade.
                    table.ForeignKey(
                        name: "FK_ExamVariants_Exams_ExamId",
                        column: x => x.ExamId,
                        principalTable: "Exams",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A recording has two parents: the exam and the device. Both offsets are nullable
            // longs, so a recording can exist before its start or end is known.
            migrationBuilder.CreateTable(
                name: "StreamingRecordings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExamId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceInfoId = table.Column<Guid>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    RecordingStartOffset = table.Column<long>(type: "INTEGER", nullable: true),
                    RecordingEndOffset = table.Column<long>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid key is the one that ParticipantStreamingSlices points at.
                    table.PrimaryKey("PK_StreamingRecordings", x => x.Id);
                    // Cascade: deleting a device row removes all of its recordings across exams,
                    // and with them their slices.
                    table.ForeignKey(
                        name: "FK_StreamingRecordings_DeviceInfos_DeviceInfoId",
                        column: x => x.DeviceInfoId,
                        principalTable: "DeviceInfos",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade: deleting an exam removes its recordings. The participant cascade
                    // also reaches the slices, so a slice can be removed by either path.
                    table.ForeignKey(
                        name: "FK_StreamingRecordings_Exams_ExamId",
                        column: x => x.ExamId,
                        principalTable: "Exams",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The table name is singular here, while most other tables use plural names. The later
            // index on ExamId is not unique, so an exam can have any number of finished checks.
            migrationBuilder.CreateTable(
                name: "TechPreparationCheck",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExamId = table.Column<Guid>(type: "TEXT", nullable: false),
                    InputDeviceName = table.Column<string>(type: "TEXT", nullable: false),
                    OutputDeviceName = table.Column<string>(type: "TEXT", nullable: false),
                    FinishedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Checks have a Guid key and no rows depend on them, which is why Down drops
                    // them early.
                    table.PrimaryKey("PK_TechPreparationCheck", x => x.Id);
                    // Cascade: checks are deleted together with their exam.
                    table.ForeignKey(
                        name: "FK_TechPreparationCheck_Exams_ExamId",
                        column: x => x.ExamId,
                        principalTable: "Exams",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Participant rows per exam. Class and Auditory are nullable, matching
            // ParticipantConfiguration. VariantId is nullable so the set-null rule can apply.
            // WorkStatus is a required integer, while Status may be null, so a participant can
            // have no status at all. The review, answer and check timestamps and lengths stay null
            // until filled in. GlobalId is not indexed or unique in this migration.
            migrationBuilder.CreateTable(
                name: "Participants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExamId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FirstName = table.Column<string>(type: "TEXT", nullable: false),
                    LastName = table.Column<string>(type: "TEXT", nullable: false),
                    MiddleName = table.Column<string>(type: "TEXT", nullable: false),
                    Class = table.Column<string>(type: "TEXT", nullable: true),
                    IsOvz = table.Column<bool>(type: "INTEGER", nullable: false),
                    Auditory = table.Column<string>(type: "TEXT", nullable: true),
                    WorkMissed = table.Column<bool>(type: "INTEGER", nullable: false),
                    WorkStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    CheckStarted = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CheckCompleted = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReviewTimeSeconds = table.Column<int>(type: "INTEGER", nullable: true),
                    RegNumber = table.Column<string>(type: "TEXT", nullable: false),
                    VariantId = table.Column<int>(type: "INTEGER", nullable: true),
                    GlobalId = table.Column<Guid>(type: "TEXT", nullable: false),
                    IsManualAudioUploaded = table.Column<bool>(type: "INTEGER", nullable: false),
                    ManualAudioFileName = table.Column<string>(type: "TEXT", nullable: true),
                    HasAudio = table.Column<bool>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: true),
                    IsAudioReplaced = table.Column<bool>(type: "INTEGER", nullable: false),
                    AnswerStartedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AnswerFinishedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AnswerLength = table.Column<int>(type: "INTEGER", nullable: true),
                    AnswerExportedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The participant key is a Guid set by the application. Marks, audio rows and
                    // slices all point at it.
                    table.PrimaryKey("PK_Participants", x => x.Id);
                    // Set null needs VariantId to be nullable, which is why that column allows
                    // null above.
                    table.ForeignKey(
                        name: "FK_Participants_ExamVariants_VariantId",
                        column: x => x.VariantId,
                        principalTable: "ExamVariants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Cascade: an exam's participants go with it, and the participant cascades
                    // then remove their marks, audio rows and slices.
                    table.ForeignKey(
                        name: "FK_Participants_Exams_ExamId",
                        column: x => x.ExamId,
                        principalTable: "Exams",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One mark per criterion per participant. Value is nullable, so the mark rows can
            // exist before grading: AddPackageAsync creates them with no value.
            migrationBuilder.CreateTable(
                name: "ParticipantMark",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Value = table.Column<int>(type: "INTEGER", nullable: true),
                    CriteriaId = table.Column<int>(type: "INTEGER", nullable: false),
                    ParticipantId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid key is never generated by the database or by EF, as
                    // ParticipantMarkConfiguration specifies, so every insert has to supply it.
                    table.PrimaryKey("PK_ParticipantMark", x => x.Id);
                    // Cascade: a participant's marks are deleted first, so deleting a participant
                    // never runs into the criteria restriction below.
                    table.ForeignKey(
                        name: "FK_ParticipantMark_Participants_ParticipantId",
                        column: x => x.ParticipantId,
                        principalTable: "Participants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict points at the lower-case criteria table and its id column. Removing
                    // a criterion that is still referenced fails instead of removing marks.
                    table.ForeignKey(
                        name: "FK_ParticipantMark_criteria_CriteriaId",
                        column: x => x.CriteriaId,
                        principalTable: "criteria",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Audio files per participant. The later ParticipantId index is not unique, so a
            // participant can have several rows told apart by Kind and IsActive. Peaks are kept as
            // a raw BLOB with their sample count, and DurationSec is a REAL. RelativePath is the
            // only required text column.
            migrationBuilder.CreateTable(
                name: "ParticipantsAudio",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ParticipantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: true),
                    RelativePath = table.Column<string>(type: "TEXT", nullable: false),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    PeaksBlob = table.Column<byte[]>(type: "BLOB", nullable: true),
                    PeaksSamples = table.Column<int>(type: "INTEGER", nullable: true),
                    DurationSec = table.Column<double>(type: "REAL", nullable: true),
                    PeaksUpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid key is set by the application, like the other participant-owned
                    // rows.
                    table.PrimaryKey("PK_ParticipantsAudio", x => x.Id);
                    // Cascade: audio rows are deleted with their participant.
                    table.ForeignKey(
                        name: "FK_ParticipantsAudio_Participants_ParticipantId",
                        column: x => x.ParticipantId,
                        principalTable: "Participants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links a participant to a time range of a recording in milliseconds. EndOffsetMs is
            // null while the range is still open. ExamId is a plain column with no foreign key, so
            // the database neither checks it nor deletes by it.
            migrationBuilder.CreateTable(
                name: "ParticipantStreamingSlices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ExamId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ParticipantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StreamingRecordingId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StartOffsetMs = table.Column<long>(type: "INTEGER", nullable: false),
                    EndOffsetMs = table.Column<long>(type: "INTEGER", nullable: true),
                    IsRecovered = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The slice key is a Guid. No other table points at slices.
                    table.PrimaryKey("PK_ParticipantStreamingSlices", x => x.Id);
                    // Cascade from the participant side removes a participant's slices.
                    table.ForeignKey(
                        name: "FK_ParticipantStreamingSlices_Participants_ParticipantId",
                        column: x => x.ParticipantId,
                        principalTable: "Participants",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade from the recording side removes its slices when a recording or its
                    // device goes.
                    table.ForeignKey(
                        name: "FK_ParticipantStreamingSlices_StreamingRecordings_StreamingRecordingId",
                        column: x => x.StreamingRecordingId,
                        principalTable: "StreamingRecordings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The unique index means one exam per package. A second exam row for the same package
            // fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_Exams_ExpertisePackageId",
                table: "Exams",
                column: "ExpertisePackageId",
                unique: true);

            // A plain, non-unique index on the foreign key. It speeds up per-exam lookups and the
            // cascade deletes from Exams.
            migrationBuilder.CreateIndex(
                name: "IX_ExamVariants_ExamId",
                table: "ExamVariants",
                column: "ExamId");

            // The unique index means an expert row can own only one package. A second package
            // needs a new expert row, as AddPackageAsync creates for each package.
            migrationBuilder.CreateIndex(
                name: "IX_ExpertisePackages_ExpertId",
                table: "ExpertisePackages",
                column: "ExpertId",
                unique: true);

            // Indexes the criterion side of marks. The restrict check on deleting a criterion uses
            // it to find referencing rows.
            migrationBuilder.CreateIndex(
                name: "IX_ParticipantMark_CriteriaId",
                table: "ParticipantMark",
                column: "CriteriaId");

            // Indexes marks by participant. This serves both reading marks and the participant
            // cascade.
            migrationBuilder.CreateIndex(
                name: "IX_ParticipantMark_ParticipantId",
                table: "ParticipantMark",
                column: "ParticipantId");

            // Indexes participants by exam. Listing an exam's participants and the exam cascade
            // both use it.
            migrationBuilder.CreateIndex(
                name: "IX_Participants_ExamId",
                table: "Participants",
                column: "ExamId");

            // Lets the set-null rule find a deleted variant's participants without scanning the
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_Participants_VariantId",
                table: "Participants",
                column: "VariantId");

            // Non-unique, so a participant can have several audio rows.
            migrationBuilder.CreateIndex(
                name: "IX_ParticipantsAudio_ParticipantId",
                table: "ParticipantsAudio",
                column: "ParticipantId");

            // Indexes slices by participant for the participant cascade and per-participant reads.
            migrationBuilder.CreateIndex(
                name: "IX_ParticipantStreamingSlices_ParticipantId",
                table: "ParticipantStreamingSlices",
                column: "ParticipantId");

            // Indexes slices by recording for the recording cascade.
            migrationBuilder.CreateIndex(
                name: "IX_ParticipantStreamingSlices_StreamingRecordingId",
                table: "ParticipantStreamingSlices",
                column: "StreamingRecordingId");

            // Indexes recordings by device for the device cascade.
            migrationBuilder.CreateIndex(
                name: "IX_StreamingRecordings_DeviceInfoId",
                table: "StreamingRecordings",
                column: "DeviceInfoId");

            // Indexes recordings by exam. This index is not unique, so an exam may have several
            // recordings.
            migrationBuilder.CreateIndex(
                name: "IX_StreamingRecordings_ExamId",
                table: "StreamingRecordings",
                column: "ExamId");

            // Non-unique, so repeated preparation checks for one exam are all kept.
            migrationBuilder.CreateIndex(
                name: "IX_TechPreparationCheck_ExamId",
                table: "TechPreparationCheck",
                column: "ExamId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops each table only after every table that references it: leaf tables first,
            // then participants and recordings, then variants, devices, exams, packages and
            // experts.
            migrationBuilder.DropTable(
                name: "ParticipantMark");

            migrationBuilder.DropTable(
                name: "ParticipantsAudio");

            migrationBuilder.DropTable(
                name: "ParticipantStreamingSlices");

            migrationBuilder.DropTable(
                name: "TechPreparationCheck");

            // Users and criteria have no dependents left at this point, so their place in the
            // order is free.
            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "criteria");

            // Participants can go now that marks, audio rows and slices are gone.
            migrationBuilder.DropTable(
                name: "Participants");

            migrationBuilder.DropTable(
                name: "StreamingRecordings");

            migrationBuilder.DropTable(
                name: "ExamVariants");

            migrationBuilder.DropTable(
                name: "DeviceInfos");

            // Exams are dropped only after their variants, participants, recordings and checks.
            migrationBuilder.DropTable(
                name: "Exams");

            migrationBuilder.DropTable(
                name: "ExpertisePackages");

            // Experts are last because packages referenced them.
            migrationBuilder.DropTable(
                name: "Experts");
        }
    }
}
