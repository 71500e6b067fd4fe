/*
 * Checks that one collection cycle loads the shift tables. Afterwards GetShiftType is true for
 * shift 7, stored with ShiftType 1, and false for 8, which has no row.
 */
using Xunit;

namespace PelreRia.Tests
{
    public class CycleTests
    {
        [Fact]
        public void CycleLoadsTheShiftTables()
        {
            Db.Sql("DELETE FROM TA_Shift; DELETE FROM TA_ShiftSettings;"
                + "INSERT INTO TA_Shift (Shift_Id, Shift_Name, Shift_StartTime, Shift_EndTime, ShiftType) VALUES (7, 'Night', '10:00 PM', '6:00 AM', 1);"
                + "INSERT INTO TA_ShiftSettings VALUES (-1, 1, '5')");
            GalneVan service = new GalneVan();

            service.RunCollectionCycle();

            Assert.True(service.GetShiftType(7));
            Assert.False(service.GetShiftType(8));
        }
    }
}
