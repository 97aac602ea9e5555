/*
 * Drives the hour sync against a seeded fake Smartdok and database, then reads back what reached
 * t..Import_TransMain and which registrations were marked exported. Each test starts from
 * WithRegistration and changes one setting, row or line. It then runs the Hours register and
 * compares the import rows, which Rows turns into space-joined strings. The cases cover the normal
 * write, a registration already imported, bad numbers, a line the table refuses, an unknown
 * department, skipped machine lines and lines without an order. When a test expects a failure, it
 * expects no rows written and nothing marked exported, so one bad line fails its whole
 * registration.
 */
using System;
using System.Data;
using System.Linq;
using Fennotor.Sync.Smartdok.ApiModels;
using Xunit;

namespace Fennotor.Sync.Smartdok.Tests
{
    public class HourSyncTests
    {
        /// <summary>Registration 77 on Smartdok: a wage line and a machine line; its employee, orders and activity in the ERP.</summary>
        private static Harness WithRegistration()
        {
            var h = new Harness();
            // CalcInvHours is what makes the wage line's InvoiceAmount 4.50 in the first test: 7.5
            // hours less the 3 machine hours. With machine lines ignored, it stays 7.50.
            h.Settings.CalcInvHours = true;
            h.Settings.DepartmentDim = 1;
            h.Settings.WorkdescDim = 2;
            // Machine lines are written with this value, 50, as HourActivityRef, where the wage
            // line uses its wage code 10.
            h.Settings.MachineWorkId = 50;
            h.Db.Execute("INSERT INTO c..tl_Employee (EmployeeNumber) VALUES (1001)");
            // 5000 is the project's lowest order number, so a line without SubProjectNo lands on
            // it in the last test; 5001 is the order the lines name.
            h.Db.Execute("INSERT INTO c..ORDRE (Ordrenr, dim1) VALUES (5000, 100), (5001, 100)");
            h.Db.Execute("INSERT INTO t..Activities (ActivityID, ToInvoice) VALUES (10, 1)");
            h.Smartdok.Departments.Add(new DepartmentModel { Id = 1, Number = "10" });
            // Both lines share WorkHourID 77, so they form one registration. Index 0 is the wage
            // line and index 1 the machine line, and the tests change them by index.
            h.Smartdok.WorkHours.Add(Line(0, null, 7.5m));
            h.Smartdok.WorkHours.Add(Line(1, "M1", 3m));
            return h;
        }

        private static HourModel Line(int equipmentId, string equipmentCode, decimal hours) => new HourModel
        {
            WorkHourID = 77, Date = DateTime.Today, EmployeeNo = "1001", ProjectNo = "100", SubProjectNo = "5001", WageCode = "10",
            EquipmentId = equipmentId, EquipmentCode = equipmentCode, NetHours = hours, OrdinaryHours = hours,
            OrdinaryHoursFrom = 7.0m, OrdinaryHoursTo = 15.3m, Comment = "Graving", WorkDescriptionCode = "3", DepartmentIDHours = 1
        };

        /// <summary>
        /// Reads the import table in insert order. DateTime columns show as HH:mm and DBNull joins
        /// as an empty string, which is why empty columns appear as double spaces in the expected
        /// rows.
        /// </summary>
        private static string[] Rows(Harness h) => h.Db.ExecuteDataTable(
                "SELECT HourActivityRef, FromTime, ToTime, Dim1, OrderRef, Amount, InvoiceAmount, ArticleRef, Dim2, Dim3, Status, Remark, EmployeeRef FROM t..Import_TransMain ORDER BY ID")
            .Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray.Select(v => v is DateTime d ? d.ToString("HH:mm") : v))).ToArray();

        [Fact]
        public void ARegistrationIsWrittenToTheImportTable_Imported_AndMarkedExported()
        {
            using var h = WithRegistration();

            var result = h.Run(Harness.Hours);

            Assert.All(result.RecordResults, r => Assert.Equal(SyncHandlerStatus.OK, r.Status));
            // The wage row shows 7.0 and 15.3 as 07:00 and 15:30. The machine row has 00:00 times,
            // no invoice amount and article M1. In both rows Dim2 and Dim3 carry the department
            // number 10 and the work description code 3.
            Assert.Equal(new[] { "10 07:00 15:30 100 5001 7.50 4.50  10 3 1 Graving 1001", "50 00:00 00:00 100 5001 3.00  M1 10 3 1 Graving 1001" }, Rows(h));
            Assert.Contains(77, h.Smartdok.Exported);
        }

        [Fact]
        public void ARegistrationAlreadyInTheImportTableIsNotWrittenAgain_ButMarkedExported()
        {
            using var h = WithRegistration();
            // A row with ImportExternalID 77 counts as the registration being imported already, so
            // Rows returns only this seeded row.
            h.Db.Execute("INSERT INTO t..Import_TransMain (ImportExternalID, Status) VALUES (77, 1)");

            h.Run(Harness.Hours);

            Assert.Single(Rows(h));
            Assert.Contains(77, h.Smartdok.Exported);
        }

        [Theory]
        [InlineData(nameof(HourModel.ProjectNo))]
        [InlineData(nameof(HourModel.SubProjectNo))]
        [InlineData(nameof(HourModel.WageCode))]
        public void ANumberThatIsNotANumberFailsTheRegistration(string field)
        {
            using var h = WithRegistration();
            // Sets the field on the machine line only; that one bad line is enough to fail the
            // whole registration.
            typeof(HourModel).GetProperty(field).SetValue(h.Smartdok.WorkHours[1], "X");

            var result = h.Run(Harness.Hours);

            Assert.Contains(result.RecordResults, r => r.Status == SyncHandlerStatus.ERROR && r.StatusDescription.StartsWith("ERROR: Failed to convert"));
            Assert.Empty(Rows(h));
            Assert.Empty(h.Smartdok.Exported);
        }

        [Fact]
        public void ALineTheImportTableRefusesFailsTheRegistration_WhichIsNeitherWrittenNorMarkedExported()
        {
            using var h = WithRegistration();
            // The import table refuses this employee number. The valid wage line is not kept
            // either, as Rows stays empty.
            h.Smartdok.WorkHours[1].EmployeeNo = "X1001";

            var result = h.Run(Harness.Hours);

            Assert.Equal(SyncHandlerStatus.ERROR, Assert.Single(result.RecordResults).Status);
            Assert.Empty(Rows(h));
            Assert.Empty(h.Smartdok.Exported);
        }

        [Fact]
        public void ADepartmentUnknownToSmartdokFailsTheRegistration()
        {
            using var h = WithRegistration();
            // No Smartdok department has Id 99; only Id 1 is seeded.
            h.Smartdok.WorkHours[0].DepartmentIDHours = 99;

            var record = h.Run(Harness.Hours).RecordResults[0];

            Assert.Equal(SyncHandlerStatus.ERROR, record.Status);
            Assert.Contains("Smartdok Department 99 not found", record.StatusDescription);
            Assert.Empty(Rows(h));
        }

        [Fact]
        public void MachineLinesAreLeftOutWithIgnoreMachineHours()
        {
            using var h = WithRegistration();
            h.Settings.IgnoreMachineHours = true;

            h.Run(Harness.Hours);

            Assert.Equal("10 07:00 15:30 100 5001 7.50 7.50  10 3 1 Graving 1001", Assert.Single(Rows(h)));
        }

        [Fact]
        public void ALineWithoutOrderGoesToTheProjectsFirstOrder_MachineTimesWhenAsked_NoInvoiceAmountWhenNotToInvoice()
        {
            using var h = WithRegistration();
            h.Settings.CBtimeOnMachineHours = true;
            h.Db.Execute("UPDATE t..Activities SET ToInvoice = 0");
            // With no SubProjectNo, both lines are expected on order 5000. With ToInvoice cleared,
            // InvoiceAmount is empty, and CBtimeOnMachineHours gives the machine line the 07:00 to
            // 15:30 times.
            h.Smartdok.WorkHours.ForEach(line => line.SubProjectNo = null);

            h.Run(Harness.Hours);

            Assert.Equal(new[] { "10 07:00 15:30 100 5000 7.50   10 3 1 Graving 1001", "50 07:00 15:30 100 5000 3.00  M1 10 3 1 Graving 1001" }, Rows(h));
        }
    }
}
