/*
 * Collects patient records sent one at a time as '@'-delimited strings and uploads them to a SQL
 * Server table with SqlBulkCopy. COM clients reach it through SqlBulkCopyDataInterface. Calls run
 * in order: initData empties the shared list g_holterPats, each SendData call parses one string
 * into a HolterPatientList and appends it, and WriteToSQL_U turns the whole list into a DataTable
 * through GetDataTableData and bulk-copies it. The list is not cleared after an upload, so a
 * second WriteToSQL_U without initData sends the same records again. SendData and WriteToSQL_U
 * catch exceptions from their main work, log them through LogClass and return false.
 */
using System;

using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SqlBulkCopyData
{
    /// <summary>
    /// With ClassInterfaceType.None, COM generates no class interface, so clients call these
    /// methods only through SqlBulkCopyDataInterface. The fixed Guid keeps the class identifier the
    /// same across rebuilds.
    /// </summary>
    [Guid("B15B2235-E1FD-4EC8-9DC8-744AB8CBFB9F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class CSqlBulkCopyData : SqlBulkCopyData.SqlBulkCopyDataInterface
    {
        /// <summary>
        /// One patient record. SendData reads input fields in the same order these properties are
        /// declared. The property names are also the DataTable column names in GetDataTableData and
        /// both sides of the bulk-copy column mappings. Adding, renaming or reordering a property
        /// therefore means changing all of these places together.
        /// </summary>
        public class HolterPatientList
        {
            public string UniqueID { get; set; }
            public string HISID { get; set; }
            public string CardID { get; set; }
            public string FullName { get; set; }
            public string LastName { get; set; }
            public string PYValue { get; set; }
            public string FirstName { get; set; }
            public string MidName { get; set; }
            public string Tel { get; set; }
            public string Age { get; set; }
            public string AgeUnit { get; set; }
            public string Sex { get; set; }

            //可为空的字段
            public string OutPatientID { get; set; }
            public string AreaID { get; set; }       //门诊区
            public string HospitalizedID { get; set; }
            public string RoomID { get; set; }
            public string BedID { get; set; }
            public string MainId { get; set; }

            //可以为空
            public Nullable<bool> DOBEnable { get; set; }
            /// <summary>
            /// The bool? and DateTime? properties hold null when SendData could not parse their
            /// field, and GetDataTableData writes such a null as DBNull.
            /// </summary>
            public Nullable<DateTime> DOB { get; set; }
            public string Address { get; set; }
            public string Height { get; set; }
            public string Weight { get; set; }
            public string PatientFrom { get; set; }
            public string Medication { get; set; }
            public string Indication { get; set; }
            public string ApplyDep { get; set; }
            public string ApplyDoctor { get; set; }
            public string CollectPlace { get; set; }
            public Nullable<DateTime> ScanDateTime { get; set; }
            public string SecurityID { get; set; }
            public string DeviceType { get; set; }
            public string MedID { get; set; }
            public string Patient_Custom_Item1 { get; set; }
            public string Patient_Custom_Item2 { get; set; }
            public string Patient_Custom_Item3 { get; set; }
            public string Patient_Custom_Item4 { get; set; }
            //不为空的字段的
            public string RecordStatus { get; set; }
            public string ClinicalDiagnosis { get; set; }
            public string Conclusion { get; set; }
            public string ReportDoctor { get; set; }
            public string CollectDoctor { get; set; }
            public string VerifyDoctor { get; set; }
            public string HospitalCode { get; set; }
            public string SampleType { get; set; }
            public Nullable<bool> CollectPrinted { get; set; }
            public Nullable<bool> ReportPrinted { get; set; }
            /// <summary>
            /// Filled in SendData with the field text encoded through Encoding.Default, not decoded
            /// from any binary form.
            /// </summary>
            public Byte[] ReoprtHandSign { get; set; }
            public Byte[] VerifyHandSign { get; set; }
            public string UniqueHISID { get; set; }
            public string Directory { get; set; }

            public Nullable<bool> Pacemaker { get; set; }
            public Nullable<DateTime> PlayBackTime { get; set; }
            public Nullable<DateTime> HolterReturnDate { get; set; }
            public string Comments { get; set; }
            public string ReportHospitalCode { get; set; }
            public string VerifyHospitalCode { get; set; }
            public string AssignTo { get; set; }
            public string AssignToHospital { get; set; }
        }

        /// <summary>
        /// 病人信息链表
        /// </summary>
        public List<HolterPatientList> g_holterPats = new List<HolterPatientList>();

        /// <summary>
        /// COM activation needs a public parameterless constructor. The list field starts empty, so
        /// a fresh instance can take SendData calls before initData.
        /// </summary>
        public CSqlBulkCopyData()
        {
        }
        /// <summary>
        /// Empties g_holterPats so the next upload carries only records sent after this call. It
        /// always returns true.
        /// </summary>
        public bool initData()
        {
            WebService_Log.LogClass.WriteLogFile("------initData------");
            g_holterPats.Clear();
            return true;
        }
        /// <summary>
        /// Builds the DataTable that WriteToSQL_U bulk-copies: one column per HolterPatientList
        /// property and one row per record, in list order. Any exception is logged and the partly
        /// built table is returned. With an empty list, indexing element 0 throws before any column
        /// is added, so the result has no columns, no rows and no table name.
        /// </summary>
        protected DataTable GetDataTableData(string tableName)
        {

            WebService_Log.LogClass.WriteLogFile("---------GetDataTableData-------------");

            using (DataTable dt = new DataTable())
            {

                try
                {
                    // Reflection over the record type yields its 59 public properties, so the
                    // table gets 59 columns named exactly like them.
                    PropertyInfo[] pis = g_holterPats[0].GetType().GetProperties();
                    foreach (System.Reflection.PropertyInfo pi in pis)
                    {
                        Type type = pi.PropertyType;

                        // DataColumn does not accept Nullable<T> as a column type, so bool? and
                        // DateTime? are unwrapped to bool and DateTime. Columns allow DBNull by
                        // default, and that is how a missing value is stored.
                        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Nullable<>))
                        {
                            type = type.GetGenericArguments()[0];
                            dt.Columns.Add(pi.Name, type);
                        }
                        else
                        {
                            dt.Columns.Add(pi.Name, pi.PropertyType);
                        }

                        // Writes one log entry per column, so 59 entries on every call.
                        WebService_Log.LogClass.WriteLogFile("pi.Name:" + pi.Name);

                    }

                    // Each value is set by column name, so the order in which reflection returned
                    // the properties does not matter here.
                    foreach (HolterPatientList hp in g_holterPats)
                    {
                        DataRow dr = dt.NewRow();
                        dr["UniqueID"] = hp.UniqueID;
                        dr["HISID"] = hp.HISID;
                        dr["CardID"] = hp.CardID;
                        dr["FullName"] = hp.FullName;
                        dr["LastName"] = hp.LastName;
                        dr["PYValue"] = hp.PYValue;
                        dr["FirstName"] = hp.FirstName;
                        dr["MidName"] = hp.MidName;
                        dr["Tel"] = hp.Tel;
                        dr["Age"] = hp.Age;
                        dr["AgeUnit"] = hp.AgeUnit;
                        dr["Sex"] = hp.Sex;

                        dr["OutPatientID"] = hp.OutPatientID;
                        dr["AreaID"] = hp.AreaID;
                        dr["HospitalizedID"] = hp.HospitalizedID;
                        dr["RoomID"] = hp.RoomID;
                        dr["BedID"] = hp.BedID;
                        dr["MainId"] = hp.MainId;

                        // A nullable with no value is written as DBNull.Value. The same pattern
                        // repeats below for every bool? and DateTime? field.
                        if (hp.DOBEnable == null)
                        {
                            dr["DOBEnable"] = DBNull.Value;
                        }
                        else
                        {
                            dr["DOBEnable"] = hp.DOBEnable;
                        }

                        if (hp.DOB == null)
                        {
                            dr["DOB"] = DBNull.Value;
                        }
                        else
                        {
                            dr["DOB"] = hp.DOB;
                        }
                        dr["Address"] = hp.Address;
                        dr["Height"] = hp.Height;
                        dr["Weight"] = hp.Weight;
                        dr["PatientFrom"] = hp.PatientFrom;
                        dr["Medication"] = hp.Medication;
                        dr["Indication"] = hp.Indication;
                        dr["ApplyDep"] = hp.ApplyDep;
                        dr["ApplyDoctor"] = hp.ApplyDoctor;
                        dr["CollectPlace"] = hp.CollectPlace;

                        if (hp.ScanDateTime == null)
                        {
                            dr["ScanDateTime"] = DBNull.Value;
                        }
                        else
                        {
                            dr["ScanDateTime"] = hp.ScanDateTime;
                        }
                        dr["SecurityID"] = hp.SecurityID;
                        dr["DeviceType"] = hp.DeviceType;
                        dr["MedID"] = hp.MedID;
                        dr["Patient_Custom_Item1"] = hp.Patient_Custom_Item1;
                        dr["Patient_Custom_Item2"] = hp.Patient_Custom_Item2;
                        dr["Patient_Custom_Item3"] = hp.Patient_Custom_Item3;
                        dr["Patient_Custom_Item4"] = hp.Patient_Custom_Item4;
                        dr["RecordStatus"] = hp.RecordStatus;
                        dr["ClinicalDiagnosis"] = hp.ClinicalDiagnosis;
                        dr["Conclusion"] = hp.Conclusion;
                        dr["ReportDoctor"] = hp.ReportDoctor;
                        dr["CollectDoctor"] = hp.CollectDoctor;
                        dr["VerifyDoctor"] = hp.VerifyDoctor;
                        dr["HospitalCode"] = hp.HospitalCode;
                        dr["SampleType"] = hp.SampleType;

                        if (hp.CollectPrinted == null)
                        {
                            dr["CollectPrinted"] = DBNull.Value;
                        }
                        else
                        {
                            dr["CollectPrinted"] = hp.CollectPrinted;
                        }

                        if (hp.ReportPrinted == null)
                        {
                            dr["ReportPrinted"] = DBNull.Value;
                        }
                        else
                        {
                            dr["ReportPrinted"] = hp.ReportPrinted;
                        }

                        // The byte arrays go into byte[] columns. For records added through
                        // SendData they are never null, because Encoding.GetBytes returns an
                        // array.
                        dr["ReoprtHandSign"] = hp.ReoprtHandSign;
                        dr["VerifyHandSign"] = hp.VerifyHandSign;
                        dr["UniqueHISID"] = hp.UniqueHISID;
                        dr["Directory"] = hp.Directory;

                        if (hp.Pacemaker == null)
                        {
                            dr["Pacemaker"] = DBNull.Value;
                        }
                        else
                        {
                            dr["Pacemaker"] = hp.Pacemaker;
                        }

                        if (hp.PlayBackTime == null)
                        {
                            dr["PlayBackTime"] = DBNull.Value;
                        }
                        else
                        {
                            dr["PlayBackTime"] = hp.PlayBackTime;
                        }

                        if (hp.HolterReturnDate == null)
                        {
                            dr["HolterReturnDate"] = DBNull.Value;
                        }
                        else
                        {
                            dr["HolterReturnDate"] = hp.HolterReturnDate;
                        }
                        dr["Comments"] = hp.Comments;
                        dr["ReportHospitalCode"] = hp.ReportHospitalCode;
                        dr["VerifyHospitalCode"] = hp.VerifyHospitalCode;
                        dr["AssignTo"] = hp.AssignTo;
                        dr["AssignToHospital"] = hp.AssignToHospital;

                        dt.Rows.Add(dr);
                    }
                    // Reached only when every row was added; after an exception the table keeps
                    // its default empty name.
                    dt.TableName = tableName;
                }
                catch (System.Exception e)
                {
                    WebService_Log.LogClass.WriteLogFile("GetDataTableData:写入异常：" + e.Message);

                }
                return dt;
            }
        }
        /// <summary>
        /// Splits one '@'-terminated record into fields in the order of the HolterPatientList
        /// properties. Text after the last '@' is ignored, so "a@b@c" gives two fields, "a" and
        /// "b". Returns false when no field is found, or when a later exception is logged and the
        /// record is not added.
        /// </summary>
        public bool SendData(string strInfo)
        {
            try
            {
                // nStartTap is where the current field begins, nEndTap is the position of its
                // terminating '@', and nTap counts the fields stored so far.
                int nTap = 0;
                int nStartTap = 0;
                int nEndTap = 0;
                nEndTap = strInfo.IndexOf('@');
                // Holds up to 60 fields, while a record uses 59 (indices 0 to 58). A 61st
                // '@'-terminated field overflows the array; that exception is caught below and
                // false is returned. Slots for fields that were not sent stay null.
                string[] strIn = new string[60];
                // The test is > 0, not >= 0. A '@' at position 0 ends the loop before anything is
                // stored, so a string that begins with '@' is rejected as having no fields. A
                // later empty field, as in "a@@b@", gives "" because the search then starts past
                // position 0. A null strInfo throws and is caught as a failed record.
                while (nEndTap > 0)
                {
                    strIn[nTap] = strInfo.Substring(nStartTap, nEndTap - nStartTap);
                    if (strIn[nTap] == null)
                    {
                        strIn[nTap] = " ";
                    }
                    nStartTap = nEndTap + 1;
                    nEndTap = strInfo.IndexOf('@', nStartTap);
                    nTap++;
                }

                // A string with no '@' at all, such as "abc", also ends here.
                if (nTap <= 0)
                {
                    WebService_Log.LogClass.WriteLogFile("传参不符合规则：" + strInfo);
                    return false;
                }

                // Fields are read by position with a running index. The order of assignments below
                // must match the sender's field order.
                HolterPatientList hPatientInfo = new HolterPatientList();

                int nIndex = 0;
                hPatientInfo.UniqueID = strIn[nIndex];
                hPatientInfo.HISID = strIn[++nIndex];
                hPatientInfo.CardID = strIn[++nIndex];

                hPatientInfo.FullName = strIn[++nIndex];
                hPatientInfo.LastName = strIn[++nIndex];
                hPatientInfo.PYValue = strIn[++nIndex];
                hPatientInfo.FirstName = strIn[++nIndex];
                hPatientInfo.MidName = strIn[++nIndex];
                hPatientInfo.Tel = strIn[++nIndex];
                hPatientInfo.Age = strIn[++nIndex];
                hPatientInfo.AgeUnit = strIn[++nIndex];
                hPatientInfo.Sex = strIn[++nIndex];


                hPatientInfo.OutPatientID = strIn[++nIndex];
                hPatientInfo.AreaID = strIn[++nIndex];
                hPatientInfo.HospitalizedID = strIn[++nIndex];

                hPatientInfo.RoomID = strIn[++nIndex];
                hPatientInfo.BedID = strIn[++nIndex];
                hPatientInfo.MainId = strIn[++nIndex];

                try
                {
                    // Flags are numeric text converted through Int16. "0" gives false, and "1" or
                    // any other nonzero number gives true. Empty or non-numeric text throws and
                    // leaves null. A field that was never sent is a null string, which
                    // Convert.ToInt16 turns into 0, so the flag becomes false rather than null.
                    hPatientInfo.DOBEnable = Convert.ToBoolean(Convert.ToInt16(strIn[++nIndex]));
                }
                catch (System.Exception)
                {

                    hPatientInfo.DOBEnable = null;
                }

                try
                {
                    // Parsed with the current culture's date formats. An empty or unparsable field
                    // leaves null. A field that was never sent is a null string and converts to
                    // DateTime.MinValue instead of null.
                    hPatientInfo.DOB = Convert.ToDateTime(strIn[++nIndex]);
                }
                catch (System.Exception)
                {
                    hPatientInfo.DOB = null;
                }

                hPatientInfo.Address = (strIn[++nIndex]);
                hPatientInfo.Height = (strIn[++nIndex]);
                hPatientInfo.Weight = (strIn[++nIndex]);

                hPatientInfo.PatientFrom = (strIn[++nIndex]);
                hPatientInfo.Medication = (strIn[++nIndex]);
                hPatientInfo.Indication = (strIn[++nIndex]);
                hPatientInfo.ApplyDep = (strIn[++nIndex]);
                hPatientInfo.ApplyDoctor = (strIn[++nIndex]);
                hPatientInfo.CollectPlace = (strIn[++nIndex]);

                try
                {
                    hPatientInfo.ScanDateTime = Convert.ToDateTime(strIn[++nIndex]);
                }
                catch (System.Exception)
                {
                    hPatientInfo.ScanDateTime = null;
                }

                hPatientInfo.SecurityID = strIn[++nIndex];
                hPatientInfo.DeviceType = strIn[++nIndex];
                hPatientInfo.MedID = strIn[++nIndex];
                hPatientInfo.Patient_Custom_Item1 = strIn[++nIndex];
                hPatientInfo.Patient_Custom_Item2 = strIn[++nIndex];
                hPatientInfo.Patient_Custom_Item3 = strIn[++nIndex];
                hPatientInfo.Patient_Custom_Item4 = strIn[++nIndex];
                hPatientInfo.RecordStatus = strIn[++nIndex];
                hPatientInfo.ClinicalDiagnosis = strIn[++nIndex];
                hPatientInfo.Conclusion = strIn[++nIndex];
                hPatientInfo.ReportDoctor = strIn[++nIndex];
                hPatientInfo.CollectDoctor = strIn[++nIndex];
                hPatientInfo.VerifyDoctor = strIn[++nIndex];
                hPatientInfo.HospitalCode = strIn[++nIndex];
                hPatientInfo.SampleType = strIn[++nIndex];

                try
                {
                    // CollectPrinted, ReportPrinted and Pacemaker below follow the same flag rules
                    // as DOBEnable.
                    hPatientInfo.CollectPrinted = Convert.ToBoolean(Convert.ToInt16(strIn[++nIndex]));
                }
                catch (System.Exception)
                {

                    hPatientInfo.CollectPrinted = null;
                }

                try
                {
                    hPatientInfo.ReportPrinted = Convert.ToBoolean(Convert.ToInt16(strIn[++nIndex]));
                }
                catch (System.Exception)
                {

                    hPatientInfo.ReportPrinted = null;
                }

                // Encoding.Default is the machine's ANSI code page, so the bytes depend on the
                // host. A null field throws here, the whole record is dropped and false is returned.
                hPatientInfo.ReoprtHandSign = Encoding.Default.GetBytes(strIn[++nIndex]);
                // Because a null field throws in GetBytes, a record must carry at least 49 fields
                // (up to VerifyHandSign at index 48) to be accepted. Fields after that may be
                // missing.
                hPatientInfo.VerifyHandSign = Encoding.Default.GetBytes(strIn[++nIndex]);
                hPatientInfo.UniqueHISID = strIn[++nIndex];
                hPatientInfo.Directory = strIn[++nIndex];

                try
                {
                    hPatientInfo.Pacemaker = Convert.ToBoolean(Convert.ToInt16(strIn[++nIndex]));
                }
                catch (System.Exception)
                {

                    hPatientInfo.Pacemaker = null;
                }

                try
                {
                    // PlayBackTime and HolterReturnDate follow the same date rules as DOB.
                    hPatientInfo.PlayBackTime = Convert.ToDateTime(strIn[++nIndex]);

                }
                catch (System.Exception)
                {
                    hPatientInfo.PlayBackTime = null;
                }

                try
                {
                    hPatientInfo.HolterReturnDate = Convert.ToDateTime(strIn[++nIndex]);

                }
                catch (System.Exception)
                {
                    hPatientInfo.HolterReturnDate = null;
                }
                // Comments through AssignToHospital may be absent from the input; they are then
                // left null.
                hPatientInfo.Comments = strIn[++nIndex];
                hPatientInfo.ReportHospitalCode = strIn[++nIndex];
                hPatientInfo.VerifyHospitalCode = strIn[++nIndex];
                hPatientInfo.AssignTo = strIn[++nIndex];
                hPatientInfo.AssignToHospital = strIn[++nIndex];

                // Only a record whose every step succeeded gets here. Any exception above skips
                // this line, so a rejected record leaves g_holterPats unchanged.
                g_holterPats.Add(hPatientInfo);
            }
            catch (Exception e)
            {
                WebService_Log.LogClass.WriteLogFile("往结构体插入数据异常：" + e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Uploads every stored record in one bulk copy. Null arguments become empty
        /// connection-string parts. A failure is logged and false is returned.
        /// </summary>
        public bool WriteToSQL_U(string DataSource, string DataBase, string DBUser, string DBPswd, string TableName)
        {
            WebService_Log.LogClass.WriteLogFile("---------WriteToSQL_U-------------");
            // Builds a SQL Server authentication connection string from the four parts. The
            // builder quotes values where needed, so a ';' inside a password stays part of the
            // password.
            SqlConnectionStringBuilder connBuilder = new SqlConnectionStringBuilder();
            connBuilder.DataSource = DataSource ?? "";
            connBuilder.InitialCatalog = DataBase ?? "";
            connBuilder.UserID = DBUser ?? "";
            connBuilder.Password = DBPswd ?? "";
            string strConnect = connBuilder.ConnectionString;
            // Built before the try, so it runs even if the connection later fails.
            // GetDataTableData catches its own exceptions and still returns a table when building
            // fails.
            DataTable dt = GetDataTableData(TableName);
            try
            {
                // The using blocks dispose the bulk copy and the connection on every exit,
                // including when WriteToServer throws.
                using (SqlConnection t_conn = new SqlConnection(strConnect))
                {
                    t_conn.Open();
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(t_conn))
                    {
                        // Seconds allowed for the whole copy; running past this throws, and the
                        // catch turns that into false.
                        bulkCopy.BulkCopyTimeout = 100;

                        // Every row goes in a single batch. With zero rows the value is 0, which
                        // SqlBulkCopy also treats as one batch.
                        bulkCopy.BatchSize = dt.Rows.Count;  //每一批次中的行数
                        bulkCopy.DestinationTableName = TableName;

                        // Each mapping links a DataTable column, named after its property, to a
                        // destination column of the same name. The target table therefore needs
                        // all 59 of these columns. Once any mapping exists, only mapped columns
                        // are copied.
                        bulkCopy.ColumnMappings.Add("UniqueID", "UniqueID");
                        bulkCopy.ColumnMappings.Add("HISID", "HISID");
                        bulkCopy.ColumnMappings.Add("CardID", "CardID");
                        bulkCopy.ColumnMappings.Add("FullName", "FullName");
                        bulkCopy.ColumnMappings.Add("LastName", "LastName");
                        bulkCopy.ColumnMappings.Add("PYValue", "PYValue");
                        bulkCopy.ColumnMappings.Add("FirstName", "FirstName");
                        bulkCopy.ColumnMappings.Add("MidName", "MidName");
                        bulkCopy.ColumnMappings.Add("Tel", "Tel");
                        bulkCopy.ColumnMappings.Add("Age", "Age");
                        bulkCopy.ColumnMappings.Add("AgeUnit", "AgeUnit");
                        bulkCopy.ColumnMappings.Add("Sex", "Sex");


                        bulkCopy.ColumnMappings.Add("OutPatientID", "OutPatientID");
                        bulkCopy.ColumnMappings.Add("AreaID", "AreaID");
                        bulkCopy.ColumnMappings.Add("HospitalizedID", "HospitalizedID");
                        bulkCopy.ColumnMappings.Add("RoomID", "RoomID");
                        bulkCopy.ColumnMappings.Add("BedID", "BedID");
                        bulkCopy.ColumnMappings.Add("MainId", "MainId");

                        bulkCopy.ColumnMappings.Add("DOBEnable", "DOBEnable");
                        bulkCopy.ColumnMappings.Add("DOB", "DOB");
                        bulkCopy.ColumnMappings.Add("Address", "Address");
                        bulkCopy.ColumnMappings.Add("Height", "Height");
                        bulkCopy.ColumnMappings.Add("Weight", "Weight");
                        bulkCopy.ColumnMappings.Add("PatientFrom", "PatientFrom");
                        bulkCopy.ColumnMappings.Add("Medication", "Medication");
                        bulkCopy.ColumnMappings.Add("Indication", "Indication");
                        bulkCopy.ColumnMappings.Add("ApplyDep", "ApplyDep");
                        bulkCopy.ColumnMappings.Add("ApplyDoctor", "ApplyDoctor");
                        bulkCopy.ColumnMappings.Add("CollectPlace", "CollectPlace");
                        bulkCopy.ColumnMappings.Add("ScanDateTime", "ScanDateTime");
                        bulkCopy.ColumnMappings.Add("SecurityID", "SecurityID");
                        bulkCopy.ColumnMappings.Add("DeviceType", "DeviceType");
                        bulkCopy.ColumnMappings.Add("MedID", "MedID");
                        //如果采用默认值，这里不进行匹配会直接把默认值当做文本上传
                        bulkCopy.ColumnMappings.Add("Patient_Custom_Item1", "Patient_Custom_Item1");
                        bulkCopy.ColumnMappings.Add("Patient_Custom_Item2", "Patient_Custom_Item2");
                        bulkCopy.ColumnMappings.Add("Patient_Custom_Item3", "Patient_Custom_Item3");
                        bulkCopy.ColumnMappings.Add("Patient_Custom_Item4", "Patient_Custom_Item4");

                        bulkCopy.ColumnMappings.Add("RecordStatus", "RecordStatus");
                        bulkCopy.ColumnMappings.Add("ClinicalDiagnosis", "ClinicalDiagnosis");
                        bulkCopy.ColumnMappings.Add("Conclusion", "Conclusion");
                        bulkCopy.ColumnMappings.Add("ReportDoctor", "ReportDoctor");
                        bulkCopy.ColumnMappings.Add("CollectDoctor", "CollectDoctor");
                        bulkCopy.ColumnMappings.Add("VerifyDoctor", "VerifyDoctor");
                        bulkCopy.ColumnMappings.Add("HospitalCode", "HospitalCode");
                        bulkCopy.ColumnMappings.Add("SampleType", "SampleType");
                        bulkCopy.ColumnMappings.Add("CollectPrinted", "CollectPrinted");
                        bulkCopy.ColumnMappings.Add("ReportPrinted", "ReportPrinted");

                        bulkCopy.ColumnMappings.Add("ReoprtHandSign", "ReoprtHandSign");
                        bulkCopy.ColumnMappings.Add("VerifyHandSign", "VerifyHandSign");

                        bulkCopy.ColumnMappings.Add("UniqueHISID", "UniqueHISID");
                        bulkCopy.ColumnMappings.Add("Directory", "Directory");
                        bulkCopy.ColumnMappings.Add("Pacemaker", "Pacemaker");
                        bulkCopy.ColumnMappings.Add("PlayBackTime", "PlayBackTime");
                        bulkCopy.ColumnMappings.Add("HolterReturnDate", "HolterReturnDate");
                        bulkCopy.ColumnMappings.Add("Comments", "Comments");
                        bulkCopy.ColumnMappings.Add("ReportHospitalCode", "ReportHospitalCode");
                        bulkCopy.ColumnMappings.Add("VerifyHospitalCode", "VerifyHospitalCode");
                        bulkCopy.ColumnMappings.Add("AssignTo", "AssignTo");
                        bulkCopy.ColumnMappings.Add("AssignToHospital", "AssignToHospital");

                        //开始导入数据  
                        WebService_Log.LogClass.WriteLogFile("写入数据...");
                        DateTime dtTimeStart = System.DateTime.Now;
                        // Sends every row of the DataTable. A missing destination column, a type
                        // mismatch or a timeout throws here and is caught below.
                        bulkCopy.WriteToServer(dt);

                        DateTime dtTimeEnd = System.DateTime.Now;

                        TimeSpan ts = dtTimeEnd - dtTimeStart;

                        // Only the minutes, seconds and milliseconds parts of the elapsed time are
                        // logged; for example, 75.2 seconds is written as 1 minute, 15 seconds and
                        // 200 milliseconds.
                        string sTime = string.Format("{0}分钟{1}秒{2}毫秒", ts.Minutes, ts.Seconds, ts.Milliseconds);

                        WebService_Log.LogClass.WriteLogFile("写入数据总共耗时：" + sTime);
                        bulkCopy.Close();
                        t_conn.Close();
                    }
                }
            }
            catch (System.Exception e)
            {
                WebService_Log.LogClass.WriteLogFile("往数据库映射数据出现异常，消息：" + e.Message);
                return false;
            }
            // Reached only after WriteToServer has returned without throwing.
            WebService_Log.LogClass.WriteLogFile("往数据库映射数据完成！");
            return true;
        }
    }
}
