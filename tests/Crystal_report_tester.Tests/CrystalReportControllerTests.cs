/*
 * Tests CrystalReportController by checking the connection settings and parameter values it leaves
 * on a loaded report. Get opens Report.rpt with database D, user U, password P and Customer set to
 * C20000, varying only server, integrated security, verify flag and source. Connection finds one
 * table by name in the main report or any subreport. Each test loads its own report, so no test
 * shares state with another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Crystal_report_tester.Control;
using Crystal_report_tester.Model;
using Xunit;

namespace Crystal_report_tester.Tests
{
    public class CrystalReportControllerTests
    {
        /// <summary>
        /// Relative path, resolved against the working directory; the tests expect tables OleDb,
        /// Other, Lines, Odbc, HanaOdbc, B1, B1Dll and OtherDll in it.
        /// </summary>
        private const string ReportPath = "Report.rpt";

        /// <summary>
        /// Passes database D, user U and password P, then integrated, a fixed true and verify in
        /// that order; the dictionary always carries Customer = C20000, which later tests look for.
        /// </summary>
        private static ReportDocument Get(string server, bool integrated, bool verify, DatabaseSource source)
        {
            var parameters = new Dictionary<string, object> { { "Customer", "C20000" } };
            return CrystalReportController.GetReportDocument(ReportPath, server, "D", "U", "P", integrated, true, verify, parameters, source);
        }

        /// <summary>
        /// Single throws when no table, or more than one table, across the main report and its
        /// subreports has the name, so each table name must be unique over the whole report.
        /// </summary>
        private static ConnectionInfo Connection(ReportDocument report, string table)
        {
            return report.Database.Tables.Concat(report.Subreports.SelectMany(s => s.Database.Tables)).Single(t => t.Name == table).LogOnInfo.ConnectionInfo;
        }

        [Fact]
        public void GetNeededParameterNames_ListsMainReportParametersWithKindAndEmptyValue()
        {
            var parameters = CrystalReportController.GetNeededParameterNamesFromCrystalReportFileEx(ReportPath).ToList();

            // Assert.Equal on sequences compares element by element, so the names must come back
            // in this order, and LineNum must not appear among them.
            Assert.Equal(new[] { "DateFrom", "Customer", "Codes" }, parameters.Select(p => p.Name));
            Assert.Equal(new[] { ParameterValueKind.DateParameter, ParameterValueKind.StringParameter, ParameterValueKind.NumberParameter }, parameters.Select(p => p.Type));
            Assert.All(parameters, p => Assert.Equal(string.Empty, p.Value));
        }

        [Fact]
        public void GetReportDocument_MsSql_PointsMainAndSubreportConnectionsAtDatabase()
        {
            var report = Get("S", false, true, DatabaseSource.MsSql);

            foreach (var name in new[] { "OleDb", "Other", "Lines" })
            {
                var connection = Connection(report, name);
                // For MsSql, server S, database D, user U and password P are expected unchanged on
                // every listed table, with integrated security off.
                Assert.Equal(new[] { "S", "D", "U", "P" }, new[] { connection.ServerName, connection.DatabaseName, connection.UserID, connection.Password });
                Assert.False(connection.IntegratedSecurity);
                Assert.Equal("OLE DB (ADO)", connection.Attributes.Collection.Lookup("QE_DatabaseType"));
                Assert.Equal("SQLOLEDB", connection.LogonProperties.Lookup("Provider"));
            }
            var main = Connection(report, "Other");
            // From S, D, U and P the expected string is
            // Driver={SQLOLEDB};Server=S;Database=D;Uid=U;Pwd=P; with the fields in exactly that
            // order.
            Assert.Equal("Driver={SQLOLEDB};Server=S;Database=D;Uid=U;Pwd=P;", main.LogonProperties.Lookup("Connection String"));
            Assert.Equal("1033", main.LogonProperties.Lookup("Locale Identifier"));
            Assert.True(main.AllowCustomConnection);
            // Lines expects 1031 while Other expects 1033, so the locale identifier must keep its
            // per-table value rather than be overwritten with one value.
            Assert.Equal("1031", Connection(report, "Lines").LogonProperties.Lookup("Locale Identifier"));
            Assert.Equal("C20000", report.ParameterFields["Customer"].CurrentValue);
        }

        [Fact]
        public void GetReportDocument_IntegratedSecurity_DropsUserAndTrustsConnection()
        {
            var report = Get("S", true, true, DatabaseSource.MsSql);

            var main = Connection(report, "OleDb");
            // Integrated security expects user and password as empty strings, not null, and a
            // connection string with Trusted_Connection=yes in place of Uid and Pwd.
            Assert.Equal(new[] { string.Empty, string.Empty }, new[] { main.UserID, main.Password });
            Assert.True(main.IntegratedSecurity);
            Assert.True(Connection(report, "Lines").IntegratedSecurity);
            Assert.Equal("Driver={SQLOLEDB};Server=S;Database=D;Trusted_Connection=yes;", main.LogonProperties.Lookup("Connection String"));
        }

        [Fact]
        public void GetReportDocument_Hana_SetsHanaConnectionOnSupportedTableSourcesOnly()
        {
            var report = Get("S", false, true, DatabaseSource.Hana);

            // Built from U, P, S and D: user and password come first, then SERVERNODE=S, and the
            // database name is quoted both as DATABASE and as CS.
            const string hana = "DRIVER={B1CRHPROXY};UID=U;PWD=P;SERVERNODE=S;DATABASE=\"D\";CS=\"D\"";
            foreach (var name in new[] { "OleDb", "Odbc", "HanaOdbc", "B1", "B1Dll" })
            {
                var connection = Connection(report, name);
                Assert.Equal(hana, connection.Attributes.Collection.Lookup("QE_ServerDescription"));
                Assert.Equal(hana, connection.LogonProperties.Lookup("Connection String"));
            }
            foreach (var name in new[] { "OtherDll", "Other" })
            {
                Assert.Null(Connection(report, name).Attributes.Collection.Lookup("QE_ServerDescription"));
            }
            Assert.Equal("ODBC (RDO)", Connection(report, "Odbc").Attributes.Collection.Lookup("QE_DatabaseType"));
        }

        [Fact]
        public void GetReportDocument_WithoutVerify_LeavesConnectionsButSetsParameters()
        {
            var report = Get("S", false, false, DatabaseSource.MsSql);

            // With verify false, the table's server name is expected to stay null while Customer
            // is still set.
            Assert.Null(Connection(report, "OleDb").ServerName);
            Assert.Equal("C20000", report.ParameterFields["Customer"].CurrentValue);
        }

        [Fact]
        public void GetReportDocument_EmptyServer_FailsVerifyDatabase()
        {
            // The test expects InvalidOperationException, the type VerifyDatabase throws when a
            // table's server or database name is empty.
            Assert.Throws<InvalidOperationException>(() => Get(string.Empty, false, true, DatabaseSource.MsSql));
        }

        [Fact]
        public void SetParameters_ConvertsDatesRangesAndMultipleValues()
        {
            var report = new ReportDocument();
            report.Load(ReportPath);
            var range = new CrystalReportRangeParameter { StartValue = 1, EndValue = 5 };
            var multiple = new CrystalReportMultipleParameter { Values = { 1, 2 } };

            // DateFrom's ISO text is expected to become a DateTime, Codes's holder an object array
            // and LineNum's holder a ParameterRangeValue, even though LineNum is not among the
            // listed main-report parameters.
            CrystalReportController.SetParameters(report, new Dictionary<string, object> { { "DateFrom", "2026-01-31" }, { "Customer", "C1" }, { "Codes", multiple }, { "LineNum", range } }, true);

            Assert.Equal(new DateTime(2026, 1, 31), report.ParameterFields["DateFrom"].CurrentValue);
            Assert.Equal(new object[] { 1, 2 }, report.ParameterFields["Codes"].CurrentValue);
            var value = (ParameterRangeValue)report.ParameterFields["LineNum"].CurrentValue;
            Assert.Equal(new object[] { 1, 5 }, new[] { value.StartValue, value.EndValue });

            // In this second call, an empty string is expected to leave Customer at its earlier
            // value C1, while null is expected to clear LineNum.
            CrystalReportController.SetParameters(report, new Dictionary<string, object> { { "Customer", string.Empty }, { "LineNum", null } }, true);

            Assert.Equal("C1", report.ParameterFields["Customer"].CurrentValue);
            Assert.Null(report.ParameterFields["LineNum"].CurrentValue);
        }

        [Fact]
        public void SetParameters_PassesDateTextThatIsNoDateAsItIs()
        {
            var report = new ReportDocument();
            report.Load(ReportPath);

            CrystalReportController.SetParameters(report, new Dictionary<string, object> { { "DateFrom", "31.01.2026" } }, true);

            Assert.Equal("31.01.2026", report.ParameterFields["DateFrom"].CurrentValue);
        }

        [Fact]
        public void SetParameters_MissingParameter_ThrowsOnlyWhenAsked()
        {
            var report = new ReportDocument();
            report.Load(ReportPath);
            var parameters = new Dictionary<string, object> { { "Nope", "x" }, { "Customer", "C1" } };

            // With the flag true, the unknown key Nope must throw ArgumentException with this
            // exact message; with false it is skipped and Customer still gets C1.
            var error = Assert.Throws<ArgumentException>(() => CrystalReportController.SetParameters(report, parameters, true));
            Assert.Equal("Could not find parameter with key: [Nope]", error.Message);
            CrystalReportController.SetParameters(report, parameters, false);
            Assert.Equal("C1", report.ParameterFields["Customer"].CurrentValue);
        }

        [Fact]
        public void DummyCrystalForAssemblyLoad_IsShippedWherePreloadFindsAndLoadsIt()
        {
            // Checks that the file exists relative to the working directory, then loads it through
            // the base-directory path; an exception from Load fails the test.
            Assert.True(File.Exists("DummyCrystalForAssemblyLoad.rpt"));
            using (var report = new ReportDocument())
            {
                report.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DummyCrystalForAssemblyLoad.rpt"));
            }
        }
    }
}
