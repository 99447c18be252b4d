/*
 * Command-line runner that lists the parameters a report needs, opens the report against the given
 * database with NAME=VALUE parameter values, and prints each table's connection settings and each
 * parameter's value. Main prepares the Crystal runtime, checks the argument count, and turns any
 * exception from Run into its message and exit code 1.
 */
using System;
using System.Linq;
using CrystalDecisions.CrystalReports.Engine;
using Crystal_report_tester.Control;
using Crystal_report_tester.Model;
using Elderix.Crystal.Control;

namespace Crystal_report_tester.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            AssemblyRedirectForCrystalLoad.SetupResolver();
            CrystalReportController.PreloadCrystalRuntime();

            // Six positional arguments are required, and NAME=VALUE pairs after them are optional,
            // so exactly six arguments is a valid call with no parameters.
            if (args.Length < 6)
            {
                Console.WriteLine("Usage: REPORT MsSql|Hana SERVER DATABASE USER PASSWORD [NAME=VALUE ...] (an empty USER means integrated security)");
                return 1;
            }

            try
            {
                Run(args);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        private static void Run(string[] args)
        {
            foreach (var parameter in CrystalReportController.GetNeededParameterNamesFromCrystalReportFileEx(args[0]))
            {
                Console.WriteLine(string.Format("Needs {0} ({1})", parameter.Name, parameter.Type));
            }

            // Enum.Parse is case-sensitive here, so only exact member names such as MsSql or Hana
            // parse; anything else throws, and Main prints the message.
            var source = (DatabaseSource)Enum.Parse(typeof(DatabaseSource), args[1]);
            // Each extra argument splits at its first '=' only, so A=x=y gives name A and value
            // x=y. An argument without '=' leaves one part and pair[1] throws, and a repeated name
            // makes ToDictionary throw; both end in exit code 1.
            var parameters = args.Skip(6).Select(arg => arg.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => (object)pair[1]);
            using (var report = CrystalReportController.GetReportDocument(args[0], args[2], args[3], args[4], args[5], args[4] == string.Empty, true, true, parameters, source))
            {
                foreach (Table table in report.Database.Tables.Concat(report.Subreports.SelectMany(subreport => subreport.Database.Tables)))
                {
                    var connection = table.LogOnInfo.ConnectionInfo;
                    Console.WriteLine(string.Format("Table {0}: server {1}, database {2}, user {3}, integrated security {4}, connection string {5}",
                                                    table.Name, connection.ServerName, connection.DatabaseName, connection.UserID, connection.IntegratedSecurity, connection.LogonProperties.Lookup("Connection String")));
                }

                foreach (var field in report.ParameterFields)
                {
                    Console.WriteLine(string.Format("Parameter {0} = {1}", field.Name, field.CurrentValue));
                }
            }
        }
    }
}
