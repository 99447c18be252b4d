/*
 * Holds a mutable list of values, empty by default, passed as one parameter value.
 */
using System.Collections.Generic;

namespace Crystal_report_tester.Model
{
    public class CrystalReportMultipleParameter
    {
        public List<object> Values { get; set; } = new List<object>();
    }
}
