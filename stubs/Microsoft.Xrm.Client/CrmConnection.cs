// Stand-in for Microsoft.Xrm.Client's CrmConnection: parses the connection string and keeps the
// Server that OrganizationService needs.
using System;
using System.Data.Common;

namespace Microsoft.Xrm.Client
{
    public class CrmConnection
    {
        internal Uri Server { get; private set; }

        public static CrmConnection Parse(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };

            return new CrmConnection { Server = new Uri((string)builder["Server"]) };
        }
    }
}
