/*
 * Holds the start and end values of one range parameter, both null by default.
 */
namespace Crystal_report_tester.Model
{
    public class CrystalReportRangeParameter
    {
        public object StartValue { get; set; }

        public object EndValue { get; set; }
    }
}
