/*
 * Immutable database logon details (server, database, user, password and an integrated-security
 * flag), fixed by the constructor with no checks, so a user and password can sit alongside
 * integrated security.
 */
namespace Crystal_report_tester.Model
{
    public class DbLogonInfo
    {
        public DbLogonInfo(string server, string database, string databaseUsername, string databasePassword, bool integratedSecurity)
        {
            Server = server;
            Database = database;
            DatabaseUsername = databaseUsername;
            DatabasePassword = databasePassword;
            IntegratedSecurity = integratedSecurity;
        }

        public string Server { get; }

        public string Database { get; }

        public string DatabaseUsername { get; }

        public string DatabasePassword { get; }

        public bool IntegratedSecurity { get; }
    }
}
