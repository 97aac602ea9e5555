using System;
using System.Linq;
using Fennotor.Sync.Smartdok.ApiModels;
using Xunit;

namespace Fennotor.Sync.Smartdok.Tests
{
    public class EmployeeSyncTests
    {
        /// <summary>
        /// The department goes into the SQL text, not a parameter, so callers pass it as SQL, such
        /// as "10" or "NULL". The employee number is both the c_Name ID and the NameID that links
        /// the two rows.
        /// </summary>
        private static void AddEmployee(Harness h, int number, string name, string department, string phone, string lastEdit = "2026-01-01")
        {
            h.Db.Execute("INSERT INTO c..c_Name (ID, Name) VALUES (@1, @2)", number, name);
            h.Db.Execute($"INSERT INTO c..tl_Employee (EmployeeNumber, NameID, Dim2, LastEdit) VALUES (@1, @1, {department}, @2)", number, lastEdit);
            if (phone != null)
                h.Db.Execute("INSERT INTO c..c_Phone (NameLink, Phone, phonetype, standard) VALUES (@1, @2, 150102, 1)", number, phone);
        }

        [Fact]
        public void EmployeesBecomeUsersWithTheirDepartment()
        {
            using var h = new Harness();
            h.Smartdok.Departments.Add(new DepartmentModel { Id = 3, Number = "10", IsActive = true });
            AddEmployee(h, 1001, "Kari Nordmann", "10", "91234567");
            AddEmployee(h, 1002, "Ola Hansen", "NULL", "92345678");
            h.Db.Execute("INSERT INTO c..c_Email (NameLink, mailadr, standard) VALUES (1001, 'kari@example.no', 1)");

            var result = h.Run(Harness.Employees);

            Assert.All(result.RecordResults, r => Assert.Equal(SyncHandlerStatus.OK, r.Status));
            // Ola has no department, so DepartmentId 0 and an empty Email are expected.
            Assert.Equal(new[] { "1001 91234567 Kari Nordmann 3 kari@example.no False", "1002 92345678 Ola Hansen 0  False" },
                h.Smartdok.Users.Select(u => $"{u.EmployeeNo} {u.UserName} {u.Name} {u.DepartmentId} {u.Email} {u.IsEnded}"));
        }

        [Fact]
        public void AnEndedEmployeeIsMarkedEnded_AndANewInactiveOneIsNotCreated()
        {
            using var h = new Harness();
            // User 5 already holds employee 1001, so the handler is expected to update it, from
            // Name Old to Kari Nordmann, rather than add a second user.
            h.Smartdok.Users.Add(new UserModel { Id = 5, EmployeeNo = "1001", UserName = "91234567", Name = "Old" });
            AddEmployee(h, 1001, "Kari Nordmann", "NULL", "91234567", "2020-01-01");
            AddEmployee(h, 1002, "Ola Hansen", "NULL", "92345678", "2020-01-01");
            h.Db.Execute("UPDATE c..tl_Employee SET EndDate = '2025-01-01' WHERE EmployeeNumber = 1001");
            // 1001 has an EndDate and is expected to be marked IsEnded. EmpStatus 1 for 1002 is
            // expected to keep that new employee from being created.
            h.Db.Execute("INSERT INTO y..LN_EmployeeDetails (EmpNo, EmpStatus) VALUES (1002, 1)");

            // LastChange 2021 is after the 2020 LastEdit, so only 1001 is expected in the result,
            // because it is passed back as failed. The second run, with no LastChange, reaches
            // 1002, which still must not become a user.
            var retried = h.Run(Harness.Employees, new DateTime(2021, 1, 1), 1001);
            h.Run(Harness.Employees);

            Assert.Equal(1001, Assert.Single(retried.RecordResults).PK);
            var user = Assert.Single(h.Smartdok.Users);
            Assert.Equal("5 Kari Nordmann True", $"{user.Id} {user.Name} {user.IsEnded}");
        }

        [Fact]
        public void FailuresAndSkips()
        {
            using var h = new Harness();
            // User 9 holds the user name 93333333, so employee 2003, who has that phone, is
            // expected to be refused by the server's check for a number already in use.
            h.Smartdok.Users.Add(new UserModel { Id = 9, EmployeeNo = "9999", UserName = "93333333" });
            AddEmployee(h, 2001, "No Department", "99", "91111111");
            AddEmployee(h, 2002, "Bad Mail", "NULL", "92222222");
            h.Db.Execute("INSERT INTO c..c_Email (NameLink, mailadr, standard) VALUES (2002, @1, 1)", "bad\u0001@example.no");
            AddEmployee(h, 2003, "Taken Phone", "NULL", "93333333");
            AddEmployee(h, 2004, "No Phone", "NULL", null);

            // The indexes assume one result each for 2001, 2002 and 2003, in that order.
            var results = h.Run(Harness.Employees).RecordResults;

            Assert.Equal(SyncHandlerStatus.Failed, results[0].Status);
            Assert.Contains("Uni Department 99 not found on Smartdok", results[0].StatusDescription);
            Assert.Contains(h.Messages, m => m.StartsWith("ERROR: The E-mail address bad\u0001@example.no for employee 2002"));
            Assert.Equal(SyncHandlerStatus.Failed, results[2].Status);
            Assert.Equal("The user name 93333333 is already in use.", results[2].StatusDescription);
            Assert.Contains("Employee 2004 No Phone does not have a phonenumber and will be skipped from creation. Please add a phonenumber if you wish to export the employee.", h.Messages);
            // Only the starting user is left, so none of 2001 to 2004 is expected to be created.
            Assert.Equal("9999", Assert.Single(h.Smartdok.Users).EmployeeNo);
        }
    }
}
