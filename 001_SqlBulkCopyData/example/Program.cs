// Does the host's part for SqlBulkCopyData: one SendData call per line of the records file (one
// '@'-terminated record a line, fields in HolterPatientList order), then one WriteToSQL_U.
// Usage: mono Example.exe <records file> <server> <database> <user> <password> <table>
using System;
using System.IO;

class Program
{
    static void Main(string[] args)
    {
        var job = new SqlBulkCopyData.CSqlBulkCopyData();
        job.initData();
        foreach (string line in File.ReadAllLines(args[0]))
            Console.WriteLine("SendData: " + job.SendData(line));
        Console.WriteLine("WriteToSQL_U: " + job.WriteToSQL_U(args[1], args[2], args[3], args[4], args[5]));
    }
}
