/*
 * Checks the local database layer on a fresh database file. It covers saving, finding, updating
 * and deleting correctors, what each call gives when the database file does not exist, and one
 * store, query and delete cycle run on both archive tables. Each test writes rows through the
 * static or instance database methods and reads them back to compare. The database location is
 * static state that each test repoints at its own file, so tests must not run side by side; the
 * assembly attribute below turns parallel runs off for the whole test assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Velvarex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LocalDisp.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test opens its own database file,
        /// named by a fresh Guid in the temp folder.
        /// </summary>
        public DatabaseTests()
        {
            MainForm.OpenDatabase(Path.Combine(Path.GetTempPath(), "localdisp-" + Guid.NewGuid().ToString("N") + ".sdf"));
        }

        [Fact]
        public void CorrectorIsSavedFoundUpdatedAndDeleted()
        {
            Corrector c = new Corrector { Serial = "123", Type = CorrectorType.EK260, ComParity = Parity.None, ComStopBits = StopBits.Two, IsUseLock = true, Lock = "00000000" };
            Assert.True(c.SetInDatabase());
            Assert.True(c.IsPresentInDatabaseBySerialAndType());
            // A corrector with the same serial but another type is not found, so the presence
            // check matches on serial and type together.
            Assert.False(new Corrector { Serial = "123", Type = CorrectorType.Corus }.IsPresentInDatabaseBySerialAndType());

            Corrector stored = Corrector.FromDatabase().Single();
            Assert.True(stored.Id > 0);
            Assert.Equal(CorrectorType.EK260, stored.Type);
            Assert.Equal(Parity.None, stored.ComParity);
            Assert.Equal(StopBits.Two, stored.ComStopBits);
            Assert.True(stored.IsUseLock);
            Assert.Equal("00000000", stored.Lock);
            // A corrector saved without a last read date reads back with 1 January 2000.
            Assert.Equal(new DateTime(2000, 1, 1), stored.LastReadDate);

            stored.PotrebitelName = "Завод";
            stored.LastP = 1.25;
            Assert.True(stored.UpdateInDatabase());
            Corrector updated = Corrector.FromDatabase(stored.Id);
            Assert.Equal("Завод", updated.PotrebitelName);
            Assert.Equal(1.25, updated.LastP);

            Assert.True(updated.DeleteFromDatabaseById());
            Assert.Empty(Corrector.FromDatabase());
            // An id that no longer exists gives an empty corrector whose Id is 0, not null, since
            // reading .Id on null would throw here.
            Assert.Equal(0, Corrector.FromDatabase(stored.Id).Id);
        }

        [Fact]
        public void DatabaseThatIsMissingGivesNothing()
        {
            // Only the connection string is pointed at a file that does not exist, and nothing
            // opens it, so every call below meets a failing connection.
            LocalDatabase.ConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N") + ".sdf");
            Assert.Empty(Corrector.FromDatabase());
            Assert.False(new Corrector().SetInDatabase());
            // On that failing connection the presence check answers true, the save answers false
            // and both reads give empty lists.
            Assert.True(new Corrector().IsPresentInDatabaseBySerialAndType());
            Assert.Empty(ChasData.FromDatabase());
        }

        static object Call(Type table, string name, params object[] args)
        {
            // Finds the single public static method with this name whose parameter types equal the
            // runtime types of the arguments, exactly and in order, and invokes it. The table is
            // known only as a Type, and dynamic cannot reach static methods that way. A
            // List<ChasData> argument matches only a List<ChasData> parameter. Single throws if no
            // overload or several overloads match.
            return table.GetMethods().Single(m => m.IsStatic && m.Name == name && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(args.Select(a => a.GetType()))).Invoke(null, args);
        }

        [Theory]
        [InlineData(typeof(ChasData))]
        [InlineData(typeof(SutData))]
        public void ArchiveRowsAreStoredFoundAndDeleted(Type table)
        {
            DateTime day = new DateTime(2026, 3, 5, 10, 0, 0);
            // Sets the same four properties through dynamic, so one builder serves both table
            // classes.
            Func<string, DateTime, double, dynamic> row = (id, date, vc) =>
            {
                dynamic r = Activator.CreateInstance(table);
                r.CorrectorId = id;
                r.Date = date;
                r.Vc = vc;
                r.Avariya = 4;
                return r;
            };

            dynamic single = row("Corus_1", day, 1.5);
            Assert.False(single.IsPresentInDatabaseByCorrectorIdAndDate());
            Assert.True(single.SetInDatabase());
            Assert.True(single.IsPresentInDatabaseByCorrectorIdAndDate());

            // Builds a List<T> of the exact table type, because Call matches the batch
            // SetInDatabase overload by the argument's runtime type.
            IList batch = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(table));
            batch.Add(row("Corus_1", day.AddHours(-1), 2));
            batch.Add(row("Corus_1", day.AddHours(2), 3));
            batch.Add(row("SevcD_2", day.AddHours(1), 4));
            batch.Add(row("PRIZ_3", day, 5));
            Assert.True((bool)Call(table, "SetInDatabase", batch));

            // Both ends of the period are included. Corus_1 has rows at day-1h (2), day (1.5) and
            // day+2h (3); the range day to day+2h keeps 1.5 and 3.
            IEnumerable<dynamic> period = ((IEnumerable)Call(table, "FromDatabase", "Corus_1", day, day.AddHours(2))).Cast<dynamic>();
            Assert.Equal(new[] { 1.5, 3 }, period.Select(r => (double)r.Vc).OrderBy(v => v));
            dynamic read = period.First(r => r.Vc == 1.5);
            Assert.Equal(day, read.Date);
            Assert.Equal(4, read.Avariya);

            List<Corrector> correctors = new List<Corrector> { new Corrector { CorrectorId = "Corus_1" }, new Corrector { CorrectorId = "SevcD_2" } };
            IEnumerable<dynamic> several = ((IEnumerable)Call(table, "FromDatabase", day.AddHours(-1), day.AddHours(2), correctors)).Cast<dynamic>();
            // For Corus_1 and SevcD_2 from day-1h to day+2h the rows come ordered by date across
            // both correctors: 2 (day-1h), 1.5 (day), 4 (SevcD_2 at day+1h), 3 (day+2h). PRIZ_3 is
            // left out.
            Assert.Equal(new[] { 2, 1.5, 4, 3 }, several.Select(r => (double)r.Vc));

            Assert.True(read.DeleteFromDatabaseById());
            Assert.False(single.IsPresentInDatabaseByCorrectorIdAndDate());
            Assert.True((bool)Call(table, "DeleteFromDatabaseByCorrectorId", "Corus_1"));
            // Deleting by corrector id removes the remaining Corus_1 rows 2 and 3, leaving
            // SevcD_2's 4 and PRIZ_3's 5. The 5.0 makes the array double[].
            Assert.Equal(new[] { 4, 5.0 }, ((IEnumerable)Call(table, "FromDatabase")).Cast<dynamic>().Select(r => (double)r.Vc).OrderBy(v => v));
        }
    }
}
