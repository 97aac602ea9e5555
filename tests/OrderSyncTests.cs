/*
 * Runs the order register, which exports ERP orders in c..ORDRE as Smartdok sub projects under the
 * project matching the order's dim1. An order takes part only when t..SmartdokOrderActive holds it
 * with SyncActive 0, and a sync stamps that row's SyncDate. Tests seed projects through
 * WithProject and orders through AddOrder, then check the fake Smartdok's sub projects and
 * projects. They cover creation, updating a retried order, reactivating and disabling projects
 * along with their orders, and errors for a project missing on Smartdok or one that cannot be
 * fetched.
 */
using System;
using System.Linq;
using Fennotor.Sync.Smartdok.ApiModels;
using Xunit;

namespace Fennotor.Sync.Smartdok.Tests
{
    public class OrderSyncTests
    {
        /// <summary>
        /// Smartdok knows only project 100, as Id 1. The ERP has dimensions for both 100 and 200,
        /// which the error test relies on.
        /// </summary>
        private static Harness WithProject(bool active)
        {
            var h = new Harness();
            h.Smartdok.Projects.Add(new ProjectModel { Id = 1, ProjectNumber = "100", ProjectName = "Nybygg", IsActive = active });
            h.Db.Execute("INSERT INTO y..Dimensjon (DimType, DimTall, Navn, Ended, LastEdit) VALUES (1, 100, 'Nybygg', 0, getdate()), (1, 200, 'Veg', 0, getdate())");
            return h;
        }

        /// <summary>An order of the project; marked is its SyncActive in t..SmartdokOrderActive, none when null.</summary>
        private static void AddOrder(Harness h, int number, int project, int? ended, int? marked, string lastEdit = "2026-01-01")
        {
            // Fritekst becomes the sub project's description, and Kommentarer, here Order followed
            // by the number, becomes its name.
            h.Db.Execute("INSERT INTO c..ORDRE (Ordrenr, Fritekst, Kommentarer, dim1, ms_avsluttet, LastEdit) VALUES (@1, 'Graving av tomt', @2, @3, @4, @5)",
                number, "Order " + number, project, ended, lastEdit);
            if (marked != null)
                h.Db.Execute("INSERT INTO t..SmartdokOrderActive (OrderRef, SyncActive, SyncDate) VALUES (@1, @2, '1990-01-01')", number, marked);
        }

        [Fact]
        public void AMarkedOrderBecomesASubProjectUnderItsProject()
        {
            using var h = WithProject(true);
            h.Settings.NumInOrderName = true;
            // Of these three orders, only 5001, with SyncActive 0, is expected to sync; SyncActive
            // 1 and a missing row are both left out.
            AddOrder(h, 5001, 100, 0, 0);
            AddOrder(h, 5002, 100, 0, 1);
            AddOrder(h, 5003, 100, 0, null);

            var result = h.Run(Harness.Orders);

            Assert.Equal(SyncHandlerStatus.OK, Assert.Single(result.RecordResults).Status);
            var order = Assert.Single(h.Smartdok.SubProjects);
            // With NumInOrderName the name is the number followed by the comments, giving 5001
            // Order 5001.
            Assert.Equal("5001 5001 Order 5001 Graving av tomt 1 True", $"{order.SubProjectNumber} {order.SubProjectName} {order.DescriptionText} {order.ProjectId} {order.IsActive}");
            Assert.Equal(DateTime.Today, h.Db.GetSQL<DateTime>("SELECT SyncDate FROM t..SmartdokOrderActive WHERE OrderRef = 5001").Date);
        }

        [Fact]
        public void AnInactiveProjectIsReactivatedForAnActiveOrder_AndARetriedOrderIsUpdated()
        {
            using var h = WithProject(false);
            h.Smartdok.SubProjects.Add(new OrderModel { Id = 4, SubProjectNumber = "5001", SubProjectName = "Old", ProjectId = 1, IsActive = true });
            AddOrder(h, 5001, 100, 0, 0, "2020-01-01");
            AddOrder(h, 5002, 100, 0, 0, "2020-01-01");

            // Both orders predate the last change, so only the retried key 5001 is processed. Sub
            // project 4 gets the new name without the number, and the inactive project is turned
            // on.
            var result = h.Run(Harness.Orders, new DateTime(2021, 1, 1), 5001);

            Assert.Equal(5001, Assert.Single(result.RecordResults).PK);
            Assert.True(h.Smartdok.Projects[0].IsActive);
            Assert.Equal("4 Order 5001", h.Smartdok.SubProjects.Select(o => $"{o.Id} {o.SubProjectName}").Single());
        }

        [Fact]
        public void AnEndedOrderIsDisabled_AndItsProjectWhenNoOtherOrderIsActive_AndNoEndedFlagIsNotEnded()
        {
            using var h = WithProject(true);
            h.Smartdok.SubProjects.Add(new OrderModel { Id = 4, SubProjectNumber = "5001", ProjectId = 1, IsActive = true });
            h.Smartdok.SubProjects.Add(new OrderModel { Id = 5, SubProjectNumber = "5002", ProjectId = 1, IsActive = true });
            // 5001 is ended, 5002 is open and 5003 has no flag, which counts as open. After the
            // first run 5001 is off, 5002 stays on, 5003 is created on, and the project stays on.
            AddOrder(h, 5001, 100, 1, 0);
            AddOrder(h, 5002, 100, 0, 0);
            AddOrder(h, 5003, 100, null, 0);

            h.Run(Harness.Orders);
            Assert.Equal("False True True True", string.Join(" ", h.Smartdok.SubProjects.Select(o => o.IsActive).Append(h.Smartdok.Projects[0].IsActive)));

            // Once every order is ended, the project is disabled along with all three sub
            // projects.
            h.Db.Execute("UPDATE c..ORDRE SET ms_avsluttet = 1");
            h.Run(Harness.Orders);
            Assert.Equal("False False False False", string.Join(" ", h.Smartdok.SubProjects.Select(o => o.IsActive).Append(h.Smartdok.Projects[0].IsActive)));
        }

        [Fact]
        public void AnOrderWhoseProjectIsNotOnSmartdokOrCannotBeFetchedGivesAnError()
        {
            using var h = WithProject(true);
            // Project 200 exists in the ERP but not on Smartdok.
            AddOrder(h, 6001, 200, 0, 0);

            var record = Assert.Single(h.Run(Harness.Orders).RecordResults);

            Assert.Equal(SyncHandlerStatus.Error, record.Status);
            Assert.StartsWith("ERROR: Failed exporting Order 6001 Order 6001: Uni Project 200 not found on Smartdok", record.StatusDescription);
            Assert.Empty(h.Smartdok.SubProjects);

            // A wrong password makes the project lookup itself fail, which is reported with a
            // different message from a missing project.
            h.Settings.Password = "wrong";
            record = Assert.Single(h.Run(Harness.Orders).RecordResults);

            Assert.Equal(SyncHandlerStatus.Error, record.Status);
            Assert.StartsWith("Error fetching project 200 from Smartdok: ", record.StatusDescription);
        }
    }
}
