// Stand-in for the SAP Crystal Reports runtime's connection types, with only what this project calls.
using System.Collections.Generic;

namespace CrystalDecisions.Shared
{
    public interface IConnectionInfo
    {
        DbConnectionAttributes Attributes { get; }

        bool IntegratedSecurity { get; set; }

        void SetConnection(string server, string database, bool integratedSecurity);

        void SetConnection(string server, string database, string user, string password);
    }

    public class ConnectionInfo : IConnectionInfo
    {
        public string ServerName { get; set; }

        public string DatabaseName { get; set; }

        public string UserID { get; set; }

        public string Password { get; set; }

        public bool IntegratedSecurity { get; set; }

        public bool AllowCustomConnection { get; set; }

        public DbConnectionAttributes Attributes { get; set; }

        public NameValuePairs2 LogonProperties
        {
            get { return ((DbConnectionAttributes)Attributes.Collection.Lookup("QE_LogonProperties")).Collection; }
        }

        public void SetConnection(string server, string database, bool integratedSecurity)
        {
            ServerName = server;
            DatabaseName = database;
            IntegratedSecurity = integratedSecurity;
        }

        public void SetConnection(string server, string database, string user, string password)
        {
            ServerName = server;
            DatabaseName = database;
            UserID = user;
            Password = password;
        }

        internal ConnectionInfo Copy()
        {
            var copy = (ConnectionInfo)MemberwiseClone();
            copy.Attributes = Attributes.Copy();
            return copy;
        }
    }

    public class TableLogOnInfo
    {
        public ConnectionInfo ConnectionInfo { get; set; }

        public TableLogOnInfo Clone()
        {
            return new TableLogOnInfo { ConnectionInfo = ConnectionInfo.Copy() };
        }
    }

    public class DbConnectionAttributes
    {
        public NameValuePairs2 Collection { get; set; } = new NameValuePairs2();

        internal DbConnectionAttributes Copy()
        {
            var copy = new DbConnectionAttributes();
            foreach (var pair in Collection)
            {
                var nested = pair.Value as DbConnectionAttributes;
                copy.Collection.Add(new NameValuePair2(pair.Name, nested != null ? nested.Copy() : pair.Value));
            }

            return copy;
        }
    }

    public class NameValuePairs2 : List<NameValuePair2>
    {
        public void Set(string name, object value)
        {
            var pair = LookupNameValuePair(name);
            if (pair == null)
            {
                Add(new NameValuePair2(name, value));
            }
            else
            {
                pair.Value = value;
            }
        }

        public object Lookup(string name)
        {
            var pair = LookupNameValuePair(name);
            return pair == null ? null : pair.Value;
        }

        public NameValuePair2 LookupNameValuePair(string name)
        {
            return Find(pair => pair.Name == name);
        }

        public bool ContainsKey(string name)
        {
            return LookupNameValuePair(name) != null;
        }
    }

    public class NameValuePair2
    {
        public NameValuePair2(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; set; }
    }
}
