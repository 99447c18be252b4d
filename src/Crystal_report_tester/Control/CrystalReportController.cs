/*
 * Loads Crystal Reports .rpt files through the CrystalDecisions engine, points their connections
 * at a given server and database, and fills in parameter values. GetReportDocument drives the
 * flow: it normalizes credentials, optionally rewrites the connection attributes of the main
 * report and every subreport, sets parameters, then re-applies logon info table by table before
 * VerifyDatabase. The table pass classifies each table's current connection from its attribute
 * collection (GetTypeFromAttribute, using a driver-name regex for ODBC). It skips unsupported
 * kinds and applies a cloned TableLogOnInfo that carries a connection string from
 * BuildConnectionString. The class keeps no state, and PreloadCrystalRuntime can be called early
 * to load the runtime on a background task.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Crystal_report_tester.Model;

namespace Crystal_report_tester.Control
{
    public static class CrystalReportController
    {
        #region B1 Specific

        /// <summary>
        /// Kind of a table's existing connection as detected by GetTypeFromAttribute. Unknown is
        /// the result when no rule matches, and IsSupportedDatabase rejects it, so such tables keep
        /// their logon info.
        /// </summary>
        private enum B1CrystalReportsSourceType
        {
            Sapb1Connection = 2,
            Odbc = 3,
            Oledb = 4,
            Saphana = 5,
            Unknown = 100
        };

        /// <summary>
        /// Same as the full overload with throwExceptionOnMissingParameter set to true, so any
        /// supplied key the report does not define throws.
        /// </summary>
        public static ReportDocument GetReportDocument(string crystalReportPath, string server, string database,
                                                string databaseUsername, string databasePassword,
                                                bool useIntegratedSecurity, bool setCompatibleConnectionAttributes,
                                               bool verifyDatabase, Dictionary<string, object> parameters,
                                               DatabaseSource databaseSource)
        {
            return GetReportDocument(crystalReportPath, server, database, databaseUsername, databasePassword, useIntegratedSecurity,
                                     setCompatibleConnectionAttributes, verifyDatabase, parameters, databaseSource, true);
        }
        /// <summary>
        /// Returns a loaded document that is not disposed here, so the caller owns it. Rebinding
        /// and VerifyDatabase run only when verifyDatabase is true and parameters is non-null. With
        /// parameters null, nothing beyond Load, Refresh and the optional SetDatabaseLogon happens.
        /// </summary>
        public static ReportDocument GetReportDocument(string crystalReportPath, string server, string database,
                                                       string databaseUsername, string databasePassword,
                                                       bool useIntegratedSecurity, bool setCompatibleConnectionAttributes,
                                                      bool verifyDatabase, Dictionary<string, object> parameters,
                                                      DatabaseSource databaseSource, bool throwExceptionOnMissingParameter)
        {
            var reportDocument = new ReportDocument();
            reportDocument.Load(crystalReportPath);

            reportDocument.Refresh();

            // Integrated security discards any supplied credentials, so the checks below and
            // DbLogonInfo always see empty strings rather than null.
            if (databaseUsername == null || useIntegratedSecurity)
            {
                databaseUsername = string.Empty;
            }

            if (databasePassword == null || useIntegratedSecurity)
            {
                databasePassword = string.Empty;
            }

            // Hana connections never get the OLE DB attribute set from GetConnectionAttributes,
            // whatever the caller passed.
            if (databaseSource == DatabaseSource.Hana)
            {
                setCompatibleConnectionAttributes = false;
            }

            if (!useIntegratedSecurity)
            {
                // Report-wide logon is set only when both values are non-empty. For example, a
                // user name with an empty password skips this call and relies on the
                // per-connection SetConnection calls below.
                if (!string.IsNullOrEmpty(databaseUsername) && !string.IsNullOrEmpty(databasePassword))
                {
                    reportDocument.SetDatabaseLogon(databaseUsername, databasePassword);
                }
            }

            if (verifyDatabase && parameters != null)
            {
                // Main-report connections are set first, then subreport connections, then
                // parameters. The per-table pass in the switch afterwards overrides table-level
                // connection details.
                SetDataSourceForMainReport(reportDocument, server, database, databaseUsername, databasePassword, useIntegratedSecurity, setCompatibleConnectionAttributes);
                SetDatasourcesForSubReports(reportDocument, server, database, databaseUsername, databasePassword, useIntegratedSecurity, setCompatibleConnectionAttributes);
                SetParameters(reportDocument, parameters, throwExceptionOnMissingParameter);

                // For MsSql the per-table pass runs only when compatible attributes are on. Hana
                // forces every supported table into the Saphana branch. Any other value throws,
                // but only after connections and parameters have already been changed.
                switch (databaseSource)
                {
                    case DatabaseSource.MsSql:
                        if (setCompatibleConnectionAttributes)
                        {
                            CrystalReportController.UpdateTableLogonInfo(new DbLogonInfo(server, database, databaseUsername, databasePassword, useIntegratedSecurity), reportDocument, false);
                        }
                        break;
                    case DatabaseSource.Hana:
                        CrystalReportController.UpdateTableLogonInfo(new DbLogonInfo(server, database, databaseUsername, databasePassword, useIntegratedSecurity), reportDocument, true);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("databaseSource");
                }


                reportDocument.VerifyDatabase();
            }
            // This runs whether or not verification ran, so on the verification path SetParameters
            // is called a second time, after VerifyDatabase.
            if (parameters != null)
            {
                SetParameters(reportDocument, parameters, throwExceptionOnMissingParameter);
            }

            return reportDocument;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Keeps only parameter fields whose ReportName is null or empty and skips any field that
        /// names a report. Each field is returned with an empty string as the second constructor
        /// argument and with its value kind. The list is fully built before the report is disposed.
        /// </summary>
        public static IEnumerable<CrystalParameter> GetNeededParameterNamesFromCrystalReportFileEx(string path)
        {
            var ret = new List<CrystalParameter>();
            using (var rep = new ReportDocument())
            {
                rep.Load(path);

                for (int i = 0; i < rep.ParameterFields.Count; i++)
                {
                    var param = rep.ParameterFields[i];
                    var name = param.Name;
                    var type = param.ParameterValueType;

                    if (string.IsNullOrEmpty(param.ReportName))
                    {
                        ret.Add(new CrystalParameter(name, string.Empty, type));
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Applies entries in dictionary enumeration order. A null value goes straight to the
        /// engine with no lookup. A value whose ToString is empty is skipped entirely, so an empty
        /// string leaves that parameter untouched. Every other value is looked up by key, and a
        /// missing key either throws or is skipped, depending on the flag.
        /// </summary>
        public static void SetParameters(ReportDocument reportDocument, Dictionary<string, object> parameters, bool throwExceptionOnMissingParamter)
        {
            foreach (var parameter in parameters)
            {
                if (parameter.Value == null)
                {
                    reportDocument.SetParameterValue(parameter.Key, parameter.Value);
                }
                else if (parameter.Value.ToString() != string.Empty)
                {

                    // A null result from the name lookup is treated as a parameter the report does
                    // not define.
                    var param = reportDocument.ParameterFields[parameter.Key];
                    if (param == null)
                    {
                        if (throwExceptionOnMissingParamter)
                        {
                            throw new ArgumentException(string.Format("Could not find parameter with key: [{0}]", parameter.Key));
                        }
                        else
                        {
                            continue;
                        }
                    }

                    // Range and multiple wrappers are checked before the value kind, so they
                    // bypass the date parsing below.
                    var rangeParameter = parameter.Value as CrystalReportRangeParameter;
                    var multipleParameter = parameter.Value as CrystalReportMultipleParameter;
                    if (rangeParameter != null)
                    {
                        var range = new ParameterRangeValue() { StartValue = rangeParameter.StartValue, EndValue = rangeParameter.EndValue };
                        reportDocument.SetParameterValue(parameter.Key, range);
                    }
                    else if (multipleParameter != null)
                    {
                        // The values are passed as an array so that each one is set as a separate
                        // discrete value.
                        reportDocument.SetParameterValue(parameter.Key, multipleParameter.Values.ToArray());
                    }
                    else
                    {
                        switch (param.ParameterValueType)
                        {
                            case ParameterValueKind.DateParameter:
                            case ParameterValueKind.DateTimeParameter:
                                DateTime dt;
                                // A string in exactly the yyyy-MM-dd form is parsed with the
                                // invariant culture into a DateTime at midnight. Any other form,
                                // such as one with a time part, fails the exact parse, and the
                                // original object is passed on unchanged.
                                reportDocument.SetParameterValue(parameter.Key, DateTime.TryParseExact(parameter.Value.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) ? dt : parameter.Value);
                                break;
                            default:
                                reportDocument.SetParameterValue(parameter.Key, parameter.Value);
                                break;
                        }
                    }
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Rebinds every connection of the top-level report. With compatible attributes requested,
        /// the whole attribute collection is replaced first, so SetConnection then writes over that
        /// fresh set. Without integrated security, an empty server or database leaves the
        /// connection as it was, apart from IntegratedSecurity being forced off.
        /// </summary>
        private static void SetDataSourceForMainReport(ReportDocument reportDocument, string server, string database, string username, string password, bool useIntegratedSecurity, bool setCompatibleConnectionAttributes)
        {
            foreach (IConnectionInfo connectionInfo in reportDocument.DataSourceConnections)
            {
                if (setCompatibleConnectionAttributes)
                {
                    connectionInfo.Attributes.Collection = GetConnectionAttributes(connectionInfo);
                }

                if (useIntegratedSecurity)
                {
                    connectionInfo.SetConnection(server, database, true);
                }
                else
                {
                    connectionInfo.IntegratedSecurity = false;
                    if (!string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(database))
                    {
                        connectionInfo.SetConnection(server, database, username, password);
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as SetDataSourceForMainReport, applied to the connections of all subreports
        /// flattened into one sequence.
        /// </summary>
        private static void SetDatasourcesForSubReports(ReportDocument reportDocument, string server, string database, string username, string password, bool useIntegratedSecurity, bool setCompatibleConnectionAttributes)
        {
            foreach (IConnectionInfo connectionInfo in reportDocument.Subreports.Cast<ReportDocument>().SelectMany(subreport => subreport.DataSourceConnections.Cast<IConnectionInfo>()))
            {
                if (setCompatibleConnectionAttributes)
                {
                    connectionInfo.Attributes.Collection = GetConnectionAttributes(connectionInfo);
                }

                if (useIntegratedSecurity)
                {
                    connectionInfo.SetConnection(server, database, true);
                }
                else
                {
                    connectionInfo.IntegratedSecurity = false;
                    if (!string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(database))
                    {
                        connectionInfo.SetConnection(server, database, username, password);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a replacement attribute set for an OLE DB (ADO) connection through crdb_ado.dll
        /// with the SQLOLEDB provider. Selected logon properties already on the connection are
        /// carried over. Any that are absent or empty fall back to fixed defaults; for example,
        /// Connect Timeout becomes 15 when the existing value is empty. Data Source and Initial
        /// Catalog are left empty for the later SetConnection call to fill.
        /// </summary>
        private static NameValuePairs2 GetConnectionAttributes(IConnectionInfo connection)
        {
            string languageAutoTranslate = string.Empty;
            string connectTimeout = string.Empty;
            string generalTimeout = string.Empty;
            string localeId = string.Empty;
            string useTaggingForColumnCollation = string.Empty;
            string useDefaultProperties = string.Empty;
            string useEncryptionForData = string.Empty;

            foreach (NameValuePair2 att in connection.Attributes.Collection)
            {
                if (att.Name.ToString() == "QE_LogonProperties")
                {
                    // The nested logon properties are stored as a DbConnectionAttributes value
                    // under this key; the same shape is rebuilt below and read by
                    // GetDriverTypeConnection.
                    foreach (NameValuePair2 logonProps in ((DbConnectionAttributes)att.Value).Collection)
                    {
                        switch (logonProps.Name.ToString())
                        {
                            case "Provider":
                                // The Provider entry is rewritten in place on the existing
                                // collection, which the caller then replaces with the set returned
                                // here.
                                logonProps.Value = "SQLOLEDB";
                                break;
                            case "Auto Translate":
                                languageAutoTranslate = logonProps.Value.ToString();
                                break;
                            case "Connect Timeout":
                                connectTimeout = logonProps.Value.ToString();
                                break;
                            case "General Timeout":
                                generalTimeout = logonProps.Value.ToString();
                                break;
                            case "Locale Identifier":
                                localeId = logonProps.Value.ToString();
                                break;
                            case "Tag with column collation when possible":
                                useTaggingForColumnCollation = logonProps.Value.ToString();
                                break;
                            case "Use DSN Default Properties":
                                useDefaultProperties = logonProps.Value.ToString();
                                break;
                            case "Use Encryption for Data":
                                useEncryptionForData = logonProps.Value.ToString();
                                break;
                        }
                    }
                }
            }

            // Top-level entries that describe the driver DLL and database type; QE_LogonProperties
            // and the remaining flags are appended after the nested set is built.
            NameValuePairs2 nameValuePairs2 = new NameValuePairs2()
                                      {
                                          new NameValuePair2("Database DLL", "crdb_ado.dll"),
                                          new NameValuePair2("QE_DatabaseName", string.Empty),
                                          new NameValuePair2("QE_DatabaseType", "OLE DB (ADO)")
                                      };

            DbConnectionAttributes dbConnectionAttributes = new DbConnectionAttributes();
            NameValuePairs2 nameValuePairs = dbConnectionAttributes.Collection;
            nameValuePairs.Add(new NameValuePair2("Provider", "SQLOLEDB"));
            nameValuePairs.Add(!string.IsNullOrEmpty(languageAutoTranslate)
                                   ? new NameValuePair2("Auto Translate", languageAutoTranslate)
                                   : new NameValuePair2("Auto Translate", "-1"));
            nameValuePairs.Add(!string.IsNullOrEmpty(connectTimeout)
                                   ? new NameValuePair2("Connect Timeout", connectTimeout)
                                   : new NameValuePair2("Connect Timeout", "15"));
            nameValuePairs.Add(new NameValuePair2("Data Source", string.Empty));
            nameValuePairs.Add(!string.IsNullOrEmpty(generalTimeout)
                                   ? new NameValuePair2("General Timeout", generalTimeout)
                                   : new NameValuePair2("General Timeout", "0"));
            nameValuePairs.Add(new NameValuePair2("Initial Catalog", string.Empty));
            nameValuePairs.Add(new NameValuePair2("Integrated Security", "FALSE"));
            nameValuePairs.Add(!string.IsNullOrEmpty(localeId)
                                   ? new NameValuePair2("Locale Identifier", localeId)
                                   : new NameValuePair2("Locale Identifier", "1030"));
            nameValuePairs.Add(new NameValuePair2("OLE DB Services", "-5"));
            nameValuePairs.Add(!string.IsNullOrEmpty(useTaggingForColumnCollation)
                                   ? new NameValuePair2("Tag with column collation when possible", useTaggingForColumnCollation)
                                   : new NameValuePair2("Tag with column collation when possible", "0"));
            nameValuePairs.Add(!string.IsNullOrEmpty(useDefaultProperties)
                                   ? new NameValuePair2("Use DSN Default Properties", useDefaultProperties)
                                   : new NameValuePair2("Use DSN Default Properties", "false"));
            nameValuePairs.Add(new NameValuePair2("Use Encryption for Data", "0"));
            nameValuePairs.Add(!string.IsNullOrEmpty(useEncryptionForData)
                                   ? new NameValuePair2("Use Encryption for Data", useEncryptionForData)
                                   : new NameValuePair2("Use Encryption for Data", "0"));


            // The nested logon properties become the value of QE_LogonProperties, matching the
            // structure the loop above reads.
            nameValuePairs2.Add(new NameValuePair2("QE_LogonProperties", dbConnectionAttributes));
            nameValuePairs2.Add(new NameValuePair2("QE_ServerDescription", "."));
            nameValuePairs2.Add(new NameValuePair2("QE_SQLDB", "true"));
            nameValuePairs2.Add(new NameValuePair2("SSO Enabled", "false"));

            return nameValuePairs2;
        }

        /// <summary>
        /// Loads a bundled dummy report on a long-running background task so that the Crystal
        /// assemblies are loaded before first real use. The method returns at once without waiting,
        /// and any failure inside the task is swallowed. The existence check uses the current
        /// directory, while the load path uses the application base directory.
        /// </summary>
        public static void PreloadCrystalRuntime()
        {
            if (File.Exists("DummyCrystalForAssemblyLoad.rpt"))
            {
                Task.Factory.StartNew(delegate
                {
                    try
                    {
                        using (var dummyload = new ReportDocument())
                        {
                            dummyload.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DummyCrystalForAssemblyLoad.rpt"));
                        }
                    }
                    catch
                    {
                    }
                }, TaskCreationOptions.LongRunning);
            }
        }

        /// <summary>
        /// Rewrites logon info only for the main report's Database.Tables. Each table's current
        /// connection is classified, and tables of unsupported or Unknown kind are left alone. When
        /// forceSapHana is set, every supported table is treated as Saphana, whatever kind was
        /// detected.
        /// </summary>
        private static void UpdateTableLogonInfo(DbLogonInfo logOnInfo, ReportDocument document, bool forceSapHana)
        {
            int index = -1;
            foreach (Table crTable in document.Database.Tables)
            {
                // The index is advanced before the skip check so that it stays in step with the
                // foreach and addresses the same table in the indexer below.
                ++index;
                var tableSourceType = GetTypeFromAttribute(crTable.LogOnInfo.ConnectionInfo.Attributes);

                if (!IsSupportedDatabase(tableSourceType))
                {
                    continue;
                }

                if (forceSapHana)
                {
                    tableSourceType = B1CrystalReportsSourceType.Saphana;
                }

                // A clone is edited and takes effect only when ApplyLogOnInfo is called on it.
                var tableLogonInfo = (TableLogOnInfo)crTable.LogOnInfo.Clone();
                ApplyDatabaseDatasource(tableLogonInfo, tableSourceType, logOnInfo);

                document.Database.Tables[index].ApplyLogOnInfo(tableLogonInfo);
            }
        }

        private static bool IsSupportedDatabase(B1CrystalReportsSourceType sourceType)
        {
            return sourceType == B1CrystalReportsSourceType.Oledb ||
                   sourceType == B1CrystalReportsSourceType.Odbc ||
                   sourceType == B1CrystalReportsSourceType.Sapb1Connection ||
                   sourceType == B1CrystalReportsSourceType.Saphana;
        }

        /// <summary>
        /// Copies server, database and credentials onto the cloned logon info and stores a matching
        /// connection string under QE_LogonProperties. The Saphana branch also writes that string
        /// to QE_ServerDescription, while the other branch sets the SQLOLEDB provider. Both
        /// branches expect QE_LogonProperties to exist, because its value is cast and dereferenced,
        /// and both end by setting Locale Identifier.
        /// </summary>
        private static void ApplyDatabaseDatasource(TableLogOnInfo tableLogonInfo,
                                                    B1CrystalReportsSourceType sourceType,
                                                    DbLogonInfo logonInfo)
        {
            if (sourceType == B1CrystalReportsSourceType.Saphana)
            {
                tableLogonInfo.ConnectionInfo.ServerName = logonInfo.Server;
                tableLogonInfo.ConnectionInfo.DatabaseName = logonInfo.Database;
                tableLogonInfo.ConnectionInfo.UserID = logonInfo.DatabaseUsername;
                tableLogonInfo.ConnectionInfo.Password = logonInfo.DatabasePassword;
                tableLogonInfo.ConnectionInfo.IntegratedSecurity = logonInfo.IntegratedSecurity;


                tableLogonInfo.ConnectionInfo.Attributes.Collection.Set("QE_ServerDescription", BuildConnectionString(logonInfo, true));
                ((DbConnectionAttributes)tableLogonInfo.ConnectionInfo.Attributes.Collection.LookupNameValuePair("QE_LogonProperties").Value).Collection.Set("Connection String", BuildConnectionString(logonInfo, true));
                tableLogonInfo.ConnectionInfo.AllowCustomConnection = true;
            }
            else
            {
                tableLogonInfo.ConnectionInfo.LogonProperties.Set("Provider", "SQLOLEDB");
                tableLogonInfo.ConnectionInfo.AllowCustomConnection = true;

                tableLogonInfo.ConnectionInfo.ServerName = logonInfo.Server;
                tableLogonInfo.ConnectionInfo.IntegratedSecurity = logonInfo.IntegratedSecurity;
                tableLogonInfo.ConnectionInfo.DatabaseName = logonInfo.Database;
                tableLogonInfo.ConnectionInfo.UserID = logonInfo.DatabaseUsername;
                tableLogonInfo.ConnectionInfo.Password = logonInfo.DatabasePassword;

                ((DbConnectionAttributes)tableLogonInfo.ConnectionInfo.Attributes.Collection.LookupNameValuePair("QE_LogonProperties").Value).Collection.Set("Connection String", BuildConnectionString(logonInfo, false));
            }

            tableLogonInfo.ConnectionInfo.LogonProperties.Set("Locale Identifier", "1033");
        }

        /// <summary>
        /// For Hana, picks the 64- or 32-bit driver name by process bitness, then appends UID, PWD,
        /// SERVERNODE and a quoted DATABASE and CS. For example, server srv and database DB in a
        /// 64-bit process give
        /// DRIVER={B1CRHPROXY};UID=...;PWD=...;SERVERNODE=srv;DATABASE="DB";CS="DB". Otherwise it
        /// builds a SQLOLEDB string with either Trusted_Connection=yes or Uid and Pwd. Values are
        /// inserted exactly as given.
        /// </summary>
        private static string BuildConnectionString(DbLogonInfo logOnInfo, bool isHana)
        {
            if (isHana)
            {
                var sBuilder = new StringBuilder();

                if (Environment.Is64BitProcess)
                {
                    sBuilder.Append("DRIVER={B1CRHPROXY}");
                }
                else
                {
                    sBuilder.Append("DRIVER={B1CRHPROXY32}");
                }

                sBuilder.AppendFormat(";UID={0}", logOnInfo.DatabaseUsername);
                sBuilder.AppendFormat(";PWD={0}", logOnInfo.DatabasePassword);
                sBuilder.AppendFormat(";SERVERNODE={0}", logOnInfo.Server);
                sBuilder.AppendFormat(";DATABASE=\"{0}\"", logOnInfo.Database);
                sBuilder.AppendFormat(";CS=\"{0}\"", logOnInfo.Database);

                return sBuilder.ToString();
            }
            else
            {
                if (logOnInfo.IntegratedSecurity)
                {
                    // The doubled braces in the format string produce literal braces, giving
                    // Driver={SQLOLEDB}.
                    return string.Format("Driver={{SQLOLEDB}};Server={0};Database={1};Trusted_Connection=yes;", logOnInfo.Server, logOnInfo.Database);
                }
                else
                {
                    return string.Format("Driver={{SQLOLEDB}};Server={0};Database={1};Uid={2};Pwd={3};", logOnInfo.Server, logOnInfo.Database, logOnInfo.DatabaseUsername, logOnInfo.DatabasePassword);
                }
            }
        }

        /// <summary>
        /// Classifies a connection by its QE_DatabaseType. A blank type falls back to checking
        /// whether Database DLL is crdb_b1.dll. Otherwise substring matches pick Oledb, Odbc or
        /// Saphana (decided by driver name), or Sapb1Connection, and anything else stays Unknown.
        /// </summary>
        private static B1CrystalReportsSourceType GetTypeFromAttribute(DbConnectionAttributes attributes)
        {
            var returnValue = B1CrystalReportsSourceType.Unknown;

            var dbType = attributes.Collection.Lookup("QE_DatabaseType").ToString();
            if (dbType.Trim().Length == 0)
            {
                if (attributes.Collection.Lookup("Database DLL").ToString().ToLower() == "crdb_b1.dll")
                {
                    returnValue = B1CrystalReportsSourceType.Sapb1Connection;
                }
            }
            else
            {
                if (dbType.Contains("OLE DB (ADO)"))
                {
                    returnValue = B1CrystalReportsSourceType.Oledb;
                }
                else if (dbType.Contains("ODBC (RDO)"))
                {
                    // An ODBC (RDO) connection becomes Saphana only when its driver name is one of
                    // the four names accepted by IsSapHanaConnection.
                    returnValue = IsSapHanaConnection(attributes) ? B1CrystalReportsSourceType.Saphana : B1CrystalReportsSourceType.Odbc;
                }
                else if (dbType.Contains("SAP Business One"))
                {
                    returnValue = B1CrystalReportsSourceType.Sapb1Connection;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Uses ordinal comparison for an exact match, so a driver name that differs in case or has
        /// extra characters is not accepted.
        /// </summary>
        private static bool IsSapHanaConnection(DbConnectionAttributes attributes)
        {
            var sDriverTypeConnection = GetDriverTypeConnection(attributes);
            return string.CompareOrdinal(sDriverTypeConnection, "HDBODBC32") == 0 ||
                   string.CompareOrdinal(sDriverTypeConnection, "HDBODBC") == 0 ||
                   string.CompareOrdinal(sDriverTypeConnection, "B1CRHPROXY32") == 0 ||
                   string.CompareOrdinal(sDriverTypeConnection, "B1CRHPROXY") == 0;
        }

        /// <summary>
        /// Extracts the driver name from the Connection String nested under QE_LogonProperties. The
        /// regex matches DRIVER={...} containing an optional B, an optional 1, letters, then
        /// digits; for example, DRIVER={HDBODBC32};SERVERNODE=x yields HDBODBC32. It returns empty
        /// when attributes is null, a key is missing or nothing matches. The match is
        /// case-sensitive, so the Driver={SQLOLEDB} form from BuildConnectionString yields empty.
        /// </summary>
        private static string GetDriverTypeConnection(DbConnectionAttributes attributes)
        {
            const string sFormatRegex = @"DRIVER=\{[B]?[1]?[a-zA-Z]*[0-9]*\}";
            if (attributes == null)
            {
                return string.Empty;
            }
            var sResult = string.Empty;
            if (attributes.Collection.ContainsKey("QE_LogonProperties"))
            {
                var oAttr = (DbConnectionAttributes)attributes.Collection.LookupNameValuePair("QE_LogonProperties").Value;
                if (oAttr != null && oAttr.Collection.ContainsKey("Connection String"))
                {
                    var sConnectionString = oAttr.Collection.Lookup("Connection String").ToString();
                    Regex oRegEx = new Regex(sFormatRegex);
                    if (oRegEx.IsMatch(sConnectionString))
                    {
                        var oValue = oRegEx.Match(sConnectionString);
                        var sValue = oValue.Value;
                        var index = sValue.IndexOf("{", StringComparison.Ordinal);
                        var lastIndex = sValue.IndexOf("}", StringComparison.Ordinal);
                        if ((lastIndex > index) && (index >= 0))
                        {
                            // For the match DRIVER={B1CRHPROXY32}, index is 7 and lastIndex is 20,
                            // so Substring(8, 12) returns B1CRHPROXY32.
                            sResult = sValue.Substring(index + 1, (lastIndex - index) - 1);
                        }
                    }
                }
            }
            return sResult;
        }
        #endregion
    }
}
