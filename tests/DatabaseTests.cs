using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using LocalDisp;
using Velvarex;
using Xunit;

namespace LocalDisp.Tests
{
    public class DatabaseTests
    {
        public DatabaseTests()
        {
            string file = Path.Combine(Path.GetTempPath(), "localdisp-" + Guid.NewGuid().ToString("N") + ".sdf");
            MainForm.OpenDatabase(file);
        }

        [Fact]
        public void CorrectorIsSavedFoundUpdatedAndDeleted()
        {
            Corrector c = new Corrector { Serial = "123", Type = CorrectorType.EK260, ComParity = Parity.None, ComStopBits = StopBits.Two, IsUseLock = true, Lock = "00000000" };
            Assert.True(c.SetInDatabase());
            Assert.True(c.IsPresentInDatabaseBySerialAndType());
            Assert.False(new Corrector { Serial = "123", Type = CorrectorType.Corus }.IsPresentInDatabaseBySerialAndType());

            Corrector stored = Corrector.FromDatabase().Single();
            Assert.True(stored.Id > 0);
            Assert.Equal(CorrectorType.EK260, stored.Type);
            Assert.Equal(Parity.None, stored.ComParity);
            Assert.Equal(StopBits.Two, stored.ComStopBits);
            Assert.True(stored.IsUseLock);
            Assert.Equal("00000000", stored.Lock);
            Assert.Equal(new DateTime(2000, 1, 1), stored.LastReadDate);

            stored.PotrebitelName = "Завод";
            stored.LastP = 1.25;
            Assert.True(stored.UpdateInDatabase());
            Corrector updated = Corrector.FromDatabase(stored.Id);
            Assert.Equal("Завод", updated.PotrebitelName);
            Assert.Equal(1.25, updated.LastP);

            Assert.True(updated.DeleteFromDatabaseById());
            Assert.Empty(Corrector.FromDatabase());
            Assert.Equal(0, Corrector.FromDatabase(stored.Id).Id);
        }
    }
}
