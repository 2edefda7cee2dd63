/*
 * Declares the three calls COM clients make on CSqlBulkCopyData: clear the records, add one
 * delimited record, bulk-upload them.
 */
using System;
using System.Runtime.InteropServices;

namespace SqlBulkCopyData
{
    [Guid("FB97A6C2-73A8-4DB1-B8C8-7A8F936632E2")]
    [ComVisible(true)]
    public interface SqlBulkCopyDataInterface
    {
        bool initData();
        bool SendData(string strInfo);
        bool WriteToSQL_U(string DataSource, string DataBase, string DBUser, string DBPswd, string TableName);
    }
}
