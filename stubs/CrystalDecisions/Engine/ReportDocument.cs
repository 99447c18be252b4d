// Stand-in for the SAP Crystal Reports runtime's report engine, with only what this project calls.
// It reads no real .rpt file: Load reads a report described in plain XML, in this form:
//
// <Report>
//   <Parameter Name="DateFrom" Kind="DateParameter" />          Kind: a ParameterValueKind name
//   <Parameter Name="LineNum" Kind="NumberParameter" Report="Lines" />   Report: the subreport it belongs to
//   <Table Name="OINV">
//     <Attribute Name="QE_DatabaseType" Value="OLE DB (ADO)" />
//     <Attribute Name="QE_LogonProperties">                     no Value: a nested set of attributes
//       <Attribute Name="Locale Identifier" Value="1030" />
//     </Attribute>
//   </Table>
//   <Subreport Name="Lines">
//     <Table Name="INV1">...</Table>
//   </Subreport>
// </Report>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CrystalDecisions.Shared;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : IDisposable
    {
        public ParameterFields ParameterFields { get; } = new ParameterFields();

        public Database Database { get; } = new Database();

        public List<ReportDocument> Subreports { get; } = new List<ReportDocument>();

        public IEnumerable<IConnectionInfo> DataSourceConnections
        {
            get { return Database.Tables.Select(table => (IConnectionInfo)table.LogOnInfo.ConnectionInfo); }
        }

        private IEnumerable<Table> AllTables
        {
            get { return Database.Tables.Concat(Subreports.SelectMany(subreport => subreport.Database.Tables)); }
        }

        public void Load(string filename)
        {
            Read(XDocument.Load(filename).Root);
        }

        public void Refresh()
        {
            foreach (var field in ParameterFields)
            {
                field.CurrentValue = null;
            }
        }

        public void SetParameterValue(string name, object value)
        {
            var field = ParameterFields[name];
            if (field == null)
            {
                throw new ArgumentException(string.Format("The report has no parameter named {0}.", name));
            }

            field.CurrentValue = value;
        }

        public void SetDatabaseLogon(string user, string password)
        {
            foreach (var table in AllTables)
            {
                table.LogOnInfo.ConnectionInfo.UserID = user;
                table.LogOnInfo.ConnectionInfo.Password = password;
            }
        }

        /// <summary>
        /// Unlike the Crystal runtime, which tries to log on to each table's database, this stub
        /// connects to nothing. It only throws when a table's server or database name is empty, for
        /// main-report and subreport tables alike.
        /// </summary>
        public void VerifyDatabase()
        {
            foreach (var table in AllTables)
            {
                var connection = table.LogOnInfo.ConnectionInfo;
                if (string.IsNullOrEmpty(connection.ServerName) || string.IsNullOrEmpty(connection.DatabaseName))
                {
                    throw new InvalidOperationException(string.Format("Logon failed for table {0}: no server or database name.", table.Name));
                }
            }
        }

        /// <summary>
        /// Empty here, whereas the runtime's ReportDocument releases the loaded report when
        /// disposed.
        /// </summary>
        public void Dispose()
        {
        }

        private void Read(XElement report)
        {
            foreach (var parameter in report.Elements("Parameter"))
            {
                var kind = (ParameterValueKind)Enum.Parse(typeof(ParameterValueKind), (string)parameter.Attribute("Kind"));
                ParameterFields.Add(new ParameterField((string)parameter.Attribute("Name"), kind, (string)parameter.Attribute("Report") ?? string.Empty));
            }

            foreach (var table in report.Elements("Table"))
            {
                var connection = new ConnectionInfo { Attributes = ReadAttributes(table) };
                Database.Tables.Add(new Table((string)table.Attribute("Name"), new TableLogOnInfo { ConnectionInfo = connection }));
            }

            foreach (var element in report.Elements("Subreport"))
            {
                var subreport = new ReportDocument();
                subreport.Read(element);
                Subreports.Add(subreport);
            }
        }

        private static DbConnectionAttributes ReadAttributes(XElement element)
        {
            var attributes = new DbConnectionAttributes();
            foreach (var attribute in element.Elements("Attribute"))
            {
                var value = attribute.Attribute("Value");
                attributes.Collection.Add(new NameValuePair2((string)attribute.Attribute("Name"), value == null ? ReadAttributes(attribute) : (object)value.Value));
            }

            return attributes;
        }
    }

    public class Database
    {
        public List<Table> Tables { get; } = new List<Table>();
    }

    public class Table
    {
        public Table(string name, TableLogOnInfo logOnInfo)
        {
            Name = name;
            LogOnInfo = logOnInfo;
        }

        public string Name { get; }

        public TableLogOnInfo LogOnInfo { get; private set; }

        public void ApplyLogOnInfo(TableLogOnInfo logOnInfo)
        {
            LogOnInfo = logOnInfo;
        }
    }
}
