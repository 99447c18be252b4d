/*
 * Selects the database backend that GetReportDocument rebinds reports against.
 */
namespace Crystal_report_tester.Model
{
    public enum DatabaseSource
    {
        MsSql = 1,
        Hana = 2
    }
}
