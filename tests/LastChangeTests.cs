/*
 * Checks, for the department, employee, order and machine registers, that an edit made during a
 * run is not lost between runs. Each case seeds one record with an old LastEdit, and OnMessage
 * bumps that LastEdit to the current time when the run reports the record. The second run starts
 * from the first run's LastChange. Both runs must report the record once, so LastChange must not
 * pass the moment the changes were read.
 */
using System;
using Fennotor.Sync.Smartdok.ApiModels;
using Xunit;

namespace Fennotor.Sync.Smartdok.Tests
{
    public class LastChangeTests
    {
        /// <summary>A record that is edited while its register syncs, after the sync has read what changed, is synced by the next run.</summary>
        [Theory]
        [InlineData(Harness.Departments, "Department 10", "y..Dimensjon",
            "INSERT INTO y..Dimensjon (DimType, DimTall, Navn, Ended, LastEdit) VALUES (2, 10, 'Anlegg', 0, '2026-01-01')")]
        [InlineData(Harness.Employees, "Employee 1001", "c..tl_Employee",
            "INSERT INTO c..c_Name (ID, Name) VALUES (1001, 'Kari Nordmann'); INSERT INTO c..tl_Employee (EmployeeNumber, NameID, LastEdit) VALUES (1001, 1001, '2026-01-01');" +
            "INSERT INTO c..c_Phone (NameLink, Phone, phonetype, standard) VALUES (1001, '91234567', 150102, 1)")]
        [InlineData(Harness.Orders, "Order 5001", "c..ORDRE",
            "INSERT INTO y..Dimensjon (DimType, DimTall, Navn, Ended, LastEdit) VALUES (1, 100, 'Nybygg', 0, '2026-01-01');" +
            "INSERT INTO c..ORDRE (Ordrenr, Fritekst, Kommentarer, dim1, ms_avsluttet, LastEdit) VALUES (5001, 'Graving av tomt', 'Grunnarbeid', 100, 0, '2026-01-01');" +
            "INSERT INTO t..SmartdokOrderActive (OrderRef, SyncActive) VALUES (5001, 0)")]
        [InlineData(Harness.Machines, "Machine M1", "c..VARER",
            "INSERT INTO c..VARER (Varenr, Varenavn1, Varenavn2, ArticleType, LastEdit) VALUES ('M1', 'Gravemaskin', 'CAT 320', 3, '2026-01-01')")]
        public void ARecordEditedDuringTheSyncIsSyncedByTheNextRun(int type, string record, string table, string rows)
        {
            using var h = new Harness();
            // Gives the order case a Smartdok project numbered 100 to put its order under.
            h.Smartdok.Projects.Add(new ProjectModel { Id = 1, ProjectNumber = "100", IsActive = true });
            h.Db.Execute(rows);
            h.OnMessage = message =>
            {
                // Matches on the start of the run's message for this record, so the edit happens
                // after the run has already picked the record up.
                if (message.StartsWith(record))
                    h.Db.Execute($"UPDATE {table} SET LastEdit = NOW(3)");
            };

            var first = h.Run(type, new DateTime(2025, 1, 1));
            // Cleared so the record is edited once, during the first run only.
            h.OnMessage = null;
            var next = h.Run(type, first.LastChange);

            Assert.Single(first.RecordResults);
            Assert.Single(next.RecordResults);
        }
    }
}
