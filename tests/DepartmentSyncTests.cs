using System;
using System.Linq;
using Fennotor.Sync.Smartdok.ApiModels;
using Xunit;

namespace Fennotor.Sync.Smartdok.Tests
{
    public class DepartmentSyncTests
    {
        [Fact]
        public void DepartmentsAreCreatedOnSmartdok()
        {
            using var h = new Harness();
            // Only the two DimType 2 rows are expected on Smartdok, and Ended 1 is expected to
            // give IsActive False; the DimType 1 row must be left out.
            h.Db.Execute("INSERT INTO y..Dimensjon (DimType, DimTall, Navn, Ended, LastEdit) VALUES (2, 10, 'Anlegg', 0, getdate()), (2, 20, 'Verksted', 1, getdate()), (1, 100, 'Prosjekt', 0, getdate())");

            var result = h.Run(Harness.Departments);

            Assert.All(result.RecordResults, r => Assert.Equal(SyncHandlerStatus.OK, r.Status));
            Assert.Equal(new[] { "10 Anlegg True", "20 Verksted False" }, h.Smartdok.Departments.Select(d => $"{d.Number} {d.Name} {d.IsActive}"));
        }

        [Fact]
        public void ChangedOrRetriedDepartmentsAreUpdated_AndAnEndedOneIsMarkedInactive()
        {
            using var h = new Harness();
            h.Smartdok.Departments.Add(new DepartmentModel { Id = 7, Number = "10", Name = "Old", IsActive = true });
            h.Smartdok.Departments.Add(new DepartmentModel { Id = 8, Number = "20", Name = "Verksted", IsActive = false });
            h.Db.Execute("INSERT INTO y..Dimensjon (DimType, DimTall, Navn, Ended, LastEdit) VALUES (2, 10, 'Anlegg', 1, '2020-01-01'), (2, 20, 'Verksted', 0, '2020-01-01')");

            // LastChange 2021 is after both rows' 2020 LastEdit, so only department 10 is
            // expected, because it is passed back as a failed record. It is matched by number and
            // keeps id 7.
            var result = h.Run(Harness.Departments, new DateTime(2021, 1, 1), 10);

            Assert.Equal(10, Assert.Single(result.RecordResults).PK);
            Assert.Equal("7 Anlegg False", h.Smartdok.Departments.Select(d => $"{d.Id} {d.Name} {d.IsActive}").First());
            // A run with no LastChange reaches department 20, which is not ended in the ERP but is
            // inactive on Smartdok. It is expected to stay inactive, with an INFO message.
            h.Run(Harness.Departments);
            Assert.False(h.Smartdok.Departments[1].IsActive);
            Assert.Contains(h.Messages, m => m.StartsWith("INFO: Department 20 Verksted is not active in SmartDok"));
        }

        [Fact]
        public void WrongCredentialsFailEachRecord()
        {
            using var h = new Harness();
            // The server accepts only uni and secret, so each of its calls is refused.
            h.Settings.Password = "wrong";
            h.Db.Execute("INSERT INTO y..Dimensjon (DimType, DimTall, Navn, Ended, LastEdit) VALUES (2, 10, 'Anlegg', 0, getdate())");

            var result = h.Run(Harness.Departments);

            Assert.Equal(SyncHandlerStatus.Failed, Assert.Single(result.RecordResults).Status);
            Assert.Empty(h.Smartdok.Departments);
        }
    }
}
