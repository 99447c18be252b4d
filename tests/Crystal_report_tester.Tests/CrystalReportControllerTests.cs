using System.Linq;
using CrystalDecisions.Shared;
using Crystal_report_tester.Control;
using Xunit;

namespace Crystal_report_tester.Tests
{
    public class CrystalReportControllerTests
    {
        private const string ReportPath = "Report.rpt";

        [Fact]
        public void GetNeededParameterNames_ListsMainReportParametersWithKindAndEmptyValue()
        {
            var parameters = CrystalReportController.GetNeededParameterNamesFromCrystalReportFileEx(ReportPath).ToList();

            Assert.Equal(new[] { "DateFrom", "Customer", "Codes" }, parameters.Select(p => p.Name));
            Assert.Equal(new[] { ParameterValueKind.DateParameter, ParameterValueKind.StringParameter, ParameterValueKind.NumberParameter }, parameters.Select(p => p.Type));
            Assert.All(parameters, p => Assert.Equal(string.Empty, p.Value));
        }
    }
}
