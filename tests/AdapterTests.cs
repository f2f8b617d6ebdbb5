/*
 * Runs each adapter job through the same transaction-wrapped proxy the console host builds,
 * against the database named by HIS_DB, and checks the job's return value or exception message
 * together with the table rows left afterwards. Before each test the constructor empties every
 * table the jobs touch and reseeds two beds, so no test sees another's rows. Rows opens its own
 * connection, apart from the adapter's DAO connection. The failure tests therefore show, by
 * unchanged rows after the exception, that the interceptor rolled the whole job back.
 */
using System;
using System.Linq;
using MySqlConnector;
using Xunit;
using Zalribex.Emss.Core.Bll.Adapter;
using Zalribex.Emss.Example;

namespace Zalribex.Emss.Local.Tests
{
    /// <summary>
    /// The adapter's jobs and the rules they rest on, through the adapter wired as the host wires it, on the stand-in
    /// database. Patient C001 has card K001; bed 1010B01 is free, 1010B02 is held by C002.
    /// </summary>
    public class AdapterTests
    {
        /// <summary>
        /// Built once and shared by every test; CreateAdapter also registers the DAO and sets the
        /// session employee to Environment.UserName, which the skin-test expectations read back as
        /// OPER_NAME.
        /// </summary>
        private static readonly AdapterBase adapter = Program.CreateAdapter();

        /// <summary>
        /// xUnit makes a new instance for each test, so this reset runs before every test.
        /// </summary>
        public AdapterTests()
        {
            // The bed insert has no column list, so its three values must match COM_BEDINFO's
            // columns in order: bed number, clinic number ('N' when free) and state ('U' free, 'O'
            // occupied).
            Exec("TRUNCATE TABLE FIN_OPR_REGISTER; TRUNCATE TABLE COM_BEDINFO; TRUNCATE TABLE COM_SHIFTDATA; TRUNCATE TABLE FIN_IPR_RECEIVEINFO; "
                + "TRUNCATE TABLE FEE_ITEM_LIST; TRUNCATE TABLE EMR_ORDER; "
                + "INSERT INTO COM_BEDINFO VALUES ('1010B01', 'N', 'U'), ('1010B02', 'C002', 'O')");
        }

        private static void Exec(string sql)
        {
            // Reuses Rows and drops the text; statements that return no rows yield an empty
            // string.
            Rows(sql);
        }

        /// <summary>
        /// The rows of a query, columns joined by ',' and rows by ';'.
        /// </summary>
        private static string Rows(string sql)
        {
            using MySqlConnection connection = new MySqlConnection(Environment.GetEnvironmentVariable("HIS_DB"));
            // A fresh connection per call, disposed on return, so checks never run inside the
            // adapter's transaction.
            connection.Open();
            using MySqlDataReader reader = new MySqlCommand(sql, connection).ExecuteReader();
            string rows = "";
            while (reader.Read())
            {
                // Rows (1,1,T001) and (2,1,NULL) give "1,1,T001;2,1," because a NULL arrives as
                // DBNull, which joins as an empty string.
                rows += (rows == "" ? "" : ";") + string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i]));
            }
            return rows;
        }

        private static void Patient(string state)
        {
            // IN_STATE is concatenated into the SQL; callers pass single letters such as N, R, I,
            // P or B.
            Exec("INSERT INTO FIN_OPR_REGISTER (CLINIC_CODE, CARD_NO, TRANS_TYPE, VALID_FLAG, IN_STATE) VALUES ('C001', 'K001', '1', '1', '" + state + "')");
        }

        /// <summary>
        /// Ordered by clinic and happen number so the joined string compares stably.
        /// </summary>
        private const string Shifts = "SELECT CLINIC_NO, HAPPEN_NO, SHIFT_TYPE, OLD_DATA_CODE, OLD_DATA_NAME, NEW_DATA_CODE, NEW_DATA_NAME, OPER_CODE FROM COM_SHIFTDATA ORDER BY CLINIC_NO, HAPPEN_NO";
        private const string Beds = "SELECT * FROM COM_BEDINFO ORDER BY BED_NO";
        /// <summary>
        /// OUT_DATE is formatted to the minute; a NULL date shows as nothing after the comma, as in
        /// "R,".
        /// </summary>
        private const string State = "SELECT IN_STATE, DATE_FORMAT(OUT_DATE, '%Y-%m-%d %H:%i') FROM FIN_OPR_REGISTER WHERE CLINIC_CODE = 'C001'";

        [Fact]
        public void SyncTriageToRegister_LinksOnlyTheValidRegistrationOfTransTypeOne()
        {
            // The three C001 registrations differ only in trans type and valid flag; the last
            // assert expects only the first to receive EMERGENCY_NO, and an unknown clinic to
            // return 0 rather than throw.
            Exec("INSERT INTO FIN_OPR_REGISTER (CLINIC_CODE, TRANS_TYPE, VALID_FLAG) VALUES ('C001', '1', '1'), ('C001', '2', '1'), ('C001', '1', '0')");

            Assert.Equal(1, adapter.SyncTriageToRegister("T001", "C001"));
            Assert.Equal(0, adapter.SyncTriageToRegister("T002", "C404"));
            Assert.Equal("1,1,T001;2,1,;1,0,", Rows("SELECT TRANS_TYPE, VALID_FLAG, EMERGENCY_NO FROM FIN_OPR_REGISTER"));
        }

        [Fact]
        public void AfterConfirmInjection_RecordsTheConfirmedCount()
        {
            Exec("INSERT INTO FEE_ITEM_LIST (RECIPE_NO, SEQUENCE_NO, ORDER_ID, INJECT_NUM) VALUES ('R001', 1, '9001', 0), ('R001', 2, '9001', 0)");

            // Expects 0 as the job's result on success, and only sequence 2's INJECT_NUM to
            // change.
            Assert.Equal(0, adapter.AfterConfirmInjection("9001", "R001", "2", 3));
            Assert.Equal("0;3", Rows("SELECT INJECT_NUM FROM FEE_ITEM_LIST ORDER BY SEQUENCE_NO"));

            // An unknown order must raise an exception naming it and leave both rows' counts as
            // they were.
            Exception e = Assert.ThrowsAny<Exception>(() => adapter.AfterConfirmInjection("9404", "R001", "1", 5));
            Assert.Contains("9404", e.Message);
            Assert.Equal("0;3", Rows("SELECT INJECT_NUM FROM FEE_ITEM_LIST ORDER BY SEQUENCE_NO"));
        }

        /// <summary>
        /// Result 5 maps to 1, 6 and 3 to 2, 4 to 0; for 2 the seeded value 7 stays, so that result
        /// leaves EMR_ORDER untouched.
        /// </summary>
        [Theory]
        [InlineData(5, "1")]
        [InlineData(6, "2")]
        [InlineData(3, "2")]
        [InlineData(4, "0")]
        [InlineData(2, "7")]
        public void AfterModifyHytoResult_StoresTheResultAndSendsItToTheOrder(int result, string emrResult)
        {
            Patient("I");
            Exec("INSERT INTO FEE_ITEM_LIST (RECIPE_NO, SEQUENCE_NO, ORDER_ID, VALID_FLAG, HYPO_TEST) VALUES ('R001', 1, '9001', '1', 0); "
                + "INSERT INTO EMR_ORDER VALUES (9001, 2, 7)");

            adapter.AfterModifyHytoResult("R001", 1, "C001", result);

            // The last column is 1 when OPER_DATE lies within a minute of the database clock.
            Assert.Equal(result + "," + Environment.UserName + ",1", Rows("SELECT HYPO_TEST, OPER_NAME, OPER_DATE > SYSDATE - INTERVAL 1 MINUTE FROM FEE_ITEM_LIST"));
            Assert.Equal(emrResult, Rows("SELECT HYPO_TEST_RESULT FROM EMR_ORDER"));
        }

        /// <summary>
        /// Sequence 2 is seeded with VALID_FLAG '0', so it counts as refunded; C404 has no
        /// registration.
        /// </summary>
        [Theory]
        [InlineData(2, "C001", "查询费用明细出错，可能已经退费！")]
        [InlineData(1, "C404", "找不到患者信息！")]
        public void AfterModifyHytoResult_RefusesARefundedItemOrAnUnknownPatient(int sequenceNo, string clinicCode, string message)
        {
            Patient("I");
            Exec("INSERT INTO FEE_ITEM_LIST (RECIPE_NO, SEQUENCE_NO, ORDER_ID, VALID_FLAG, HYPO_TEST) VALUES ('R001', 1, '9001', '1', 0), ('R001', 2, '9001', '0', 0); "
                + "INSERT INTO EMR_ORDER VALUES (9001, 2, 7)");

            Assert.Equal(message, Assert.ThrowsAny<Exception>(() => adapter.AfterModifyHytoResult("R001", sequenceNo, clinicCode, 5)).Message);
            // Neither the fee row nor the order may change when the job throws.
            Assert.Equal("0,;0,", Rows("SELECT HYPO_TEST, OPER_NAME FROM FEE_ITEM_LIST ORDER BY SEQUENCE_NO"));
            Assert.Equal("7", Rows("SELECT HYPO_TEST_RESULT FROM EMR_ORDER"));
        }

        [Fact]
        public void RegisterObserve_MovesNToROnce()
        {
            Patient("N");

            Assert.True(adapter.RegisterObserve("C001", "1010", "急诊留观", "0001"));
            // The second call must fail because the patient's state is no longer N, and only one
            // EB shift row is kept.
            Assert.Equal("更新患者留观登记状态失败，患者状态可能已更新，请刷新后重试！",
                Assert.ThrowsAny<Exception>(() => adapter.RegisterObserve("C001", "1010", "急诊留观", "0001")).Message);
            Assert.Equal("R,0001-01-01 00:00", Rows(State));
            Assert.Equal("C001,1,EB,1010,急诊留观,1010,急诊留观,0001", Rows(Shifts));
        }

        [Fact]
        public void ArrivePatient_ReceivesThePatientIntoTheBed()
        {
            Patient("R");
            Exec("INSERT INTO COM_SHIFTDATA (CLINIC_NO, HAPPEN_NO) VALUES ('C001', 1), ('C002', 5)");

            Assert.True(adapter.ArrivePatient("C001", "1010", "急诊留观", "1010B01", "0001"));
            Assert.Equal("I,0001-01-01 00:00", Rows(State));
            Assert.Equal("1010B01,C001,O;1010B02,C002,O", Rows(Beds));
            // The new shift's happen number follows C001's own highest (1 to 2), ignoring C002's
            // 5; the bed name expected is the number without its first four characters, 1010B01
            // giving B01.
            Assert.Equal("C001,1,,,,,,;C001,2,EK,1010,急诊留观,1010B01,B01,0001;C002,5,,,,,,", Rows(Shifts));
            Assert.Equal("C001,1,1010,急诊留观,0001", Rows("SELECT INPATIENT_NO, HAPPEN_NO, NURSE_CELL_CODE, NURSE_CELL_NAME, OPER_CODE FROM FIN_IPR_RECEIVEINFO"));
        }

        [Theory]
        [InlineData("1010B02")]
        [InlineData("B1")]
        public void ArrivePatient_RollsBackWhenTheBedIsTakenOrItsNumberTooShort(string bedNo)
        {
            Patient("R");
            Exec("INSERT INTO COM_BEDINFO VALUES ('B1', 'N', 'U')");

            Assert.ThrowsAny<Exception>(() => adapter.ArrivePatient("C001", "1010", "急诊留观", bedNo, "0001"));
            Assert.Equal("R,", Rows(State));
            Assert.Equal("1010B01,N,U;1010B02,C002,O;B1,N,U", Rows(Beds));
            // No shift rows at all: even the seeded beds and state stay as before.
            Assert.Equal("", Rows(Shifts));
        }

        [Fact]
        public void PatientToBed_MovesThePatientToAFreeBedOnly()
        {
            Patient("I");
            Exec("INSERT INTO COM_BEDINFO VALUES ('1010B03', 'C001', 'O')");

            // The target 1010B02 is held by C002, so the move must fail and leave all three beds
            // unchanged.
            Assert.Equal("换床失败，床位信息可能已更新，请刷新后重试！",
                Assert.ThrowsAny<Exception>(() => adapter.PatientToBed("C001", "1010B03", "1010B02", "0001")).Message);
            Assert.Equal("1010B01,N,U;1010B02,C002,O;1010B03,C001,O", Rows(Beds));

            // A move to the free bed swaps occupancy, freeing 1010B03 back to 'N','U'.
            Assert.True(adapter.PatientToBed("C001", "1010B03", "1010B01", "0001"));
            Assert.Equal("1010B01,C001,O;1010B02,C002,O;1010B03,N,U", Rows(Beds));
            Assert.Equal("C001,1,RB,1010B03,1010B03,1010B01,1010B01,0001", Rows(Shifts));
        }

        [Fact]
        public void OutPatient_DischargesAndReleasesTheBed()
        {
            Patient("P");
            Exec("UPDATE COM_BEDINFO SET CLINIC_NO = 'C001' WHERE BED_NO = '1010B02'");

            // The discharge time passed in must reach OUT_DATE to the minute, and the bed is
            // released.
            Assert.True(adapter.OutPatient("C001", "1010B02", "1010", "急诊留观", new DateTime(2026, 12, 13, 16, 30, 0), "0001"));
            Assert.Equal("B,2026-12-13 16:30", Rows(State));
            Assert.Equal("1010B01,N,U;1010B02,N,U", Rows(Beds));
            Assert.Equal("C001,1,EO,1010,急诊留观,1010,急诊留观,0001", Rows(Shifts));
        }

        [Fact]
        public void CallBack_ReturnsTheDischargedPatientToTheBed()
        {
            Patient("B");
            // C001's existing receive row has happen number 1, so a call back adds 2; C002's 4
            // plays no part.
            Exec("UPDATE FIN_OPR_REGISTER SET OUT_DATE = SYSDATE; INSERT INTO FIN_IPR_RECEIVEINFO (INPATIENT_NO, HAPPEN_NO) VALUES ('C001', 1), ('C002', 4)");

            Assert.True(adapter.CallBack("C001", "1010", "急诊留观", "1010B01", "0001"));
            Assert.Equal("I,0001-01-01 00:00", Rows(State));
            Assert.Equal("1010B01,C001,O;1010B02,C002,O", Rows(Beds));
            Assert.Equal("C001,1,EC,1010,急诊留观,1010B01,B01,0001", Rows(Shifts));
            Assert.Equal("C001,1;C001,2;C002,4", Rows("SELECT INPATIENT_NO, HAPPEN_NO FROM FIN_IPR_RECEIVEINFO ORDER BY INPATIENT_NO, HAPPEN_NO"));
        }

        [Theory]
        [InlineData("C001")]
        [InlineData("C404")]
        public void CallBack_RefusesAPatientStillInObservationOrUnregistered(string clinicNo)
        {
            Patient("B");
            // Card K001 also has registration C000 in state I, which the test expects to stop C001
            // being called back; C404 has no registration at all.
            Exec("INSERT INTO FIN_OPR_REGISTER (CLINIC_CODE, CARD_NO, TRANS_TYPE, VALID_FLAG, IN_STATE) VALUES ('C000', 'K001', '1', '1', 'I')");

            Assert.ThrowsAny<Exception>(() => adapter.CallBack(clinicNo, "1010", "急诊留观", "1010B01", "0001"));
            Assert.Equal("B,", Rows(State));
            Assert.Equal("1010B01,N,U;1010B02,C002,O", Rows(Beds));
            Assert.Equal("", Rows(Shifts) + Rows("SELECT * FROM FIN_IPR_RECEIVEINFO"));
        }
    }
}
