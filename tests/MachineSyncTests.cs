/*
 * Runs the machine register against ERP articles in c..VARER and checks the equipment on the fake
 * Smartdok. New machines are created there, and a retried one is updated in place.
 */
using System;
using System.Linq;
using Fennotor.Sync.Smartdok.ApiModels;
using Xunit;

namespace Fennotor.Sync.Smartdok.Tests
{
    public class MachineSyncTests
    {
        /// <summary>
        /// Inserts two articles of type 3 and one of type 1. Only M1 and M2 are expected on
        /// Smartdok, so A1 is left out.
        /// </summary>
        private static void AddArticles(Harness h, string lastEdit) =>
            h.Db.Execute("INSERT INTO c..VARER (Varenr, Varenavn1, Varenavn2, Status, ArticleType, LastEdit) VALUES " +
                "('M1', 'Gravemaskin', 'CAT 320', NULL, 3, @1), ('M2', 'Hjullaster', 'Volvo', 280101, 3, @1), ('A1', 'Spiker', '', NULL, 1, @1)", lastEdit);

        [Fact]
        public void MachinesAreCreatedOnSmartdok()
        {
            using var h = new Harness();
            h.Settings.NumInMachineName = true;
            AddArticles(h, "2026-01-01");

            var result = h.Run(Harness.Machines);

            Assert.All(result.RecordResults, r => Assert.Equal(SyncHandlerStatus.OK, r.Status));
            // NumInMachineName puts the number before the name, as in M1 Gravemaskin. M2, with
            // status 280101, is created inactive.
            Assert.Equal(new[] { "M1 M1 Gravemaskin CAT 320 M1 True", "M2 M2 Hjullaster Volvo M2 False" },
                h.Smartdok.Machines.Select(m => $"{m.InternalNumber} {m.Name} {m.Description} {m.Code} {m.IsActive}"));
        }

        [Fact]
        public void ARetriedMachineIsUpdated_AndStatus280101MarksItInactive()
        {
            using var h = new Harness();
            h.Smartdok.Machines.Add(new EquipmentModel { Id = 5, InternalNumber = "M2", Name = "Old", IsActive = true });
            AddArticles(h, "2020-01-01");

            // All LastEdit values predate the last change, so only passing M2 as the key to retry
            // brings it in. The existing Id 5 is updated, not duplicated.
            var result = h.Run(Harness.Machines, new DateTime(2021, 1, 1), "M2");

            Assert.Equal("M2", Assert.Single(result.RecordResults).PK);
            Assert.Equal("5 Hjullaster False", h.Smartdok.Machines.Select(m => $"{m.Id} {m.Name} {m.IsActive}").Single());
        }
    }
}
