/*
 * Appends timestamped text entries to a log file under a LOG folder in the process's current
 * directory, with one file per day. The folder and file are created on first use. Each call opens,
 * writes and closes the file, and I/O exceptions reach the caller.
 */
using System;
using System.IO;

namespace WebService_Log
{
    public class LogClass
    {
        ///<summary>
        ///写日志文件 
        ///</summary> 
        ///<param name="input">输入</param>
        public static void WriteLogFile(string input)
        {
            string strCurrPath = "./LOG/";
            DateTime nowTime = DateTime.Now;
            String LogFileName = "";

            // The name is the year plus zero-padded month and day, followed by LogFile.txt, so
            // each calendar day gets its own file.
            LogFileName = nowTime.Year.ToString();
            LogFileName = LogFileName + nowTime.Month.ToString("00");
            LogFileName = LogFileName + nowTime.Day.ToString("00");

            if (!Directory.Exists(strCurrPath)) //目录不存在创建 
            {
                Directory.CreateDirectory(strCurrPath);
            }
            string LogFile = strCurrPath + LogFileName + "LogFile.txt";
            FileInfo ExistFile = new FileInfo(LogFile);

            if (!ExistFile.Exists)
            {
                File.Create(LogFile).Close();
                ExistFile = new FileInfo(LogFile);
            }

            using (FileStream fs = ExistFile.OpenWrite())
            {
                StreamWriter w = new StreamWriter(fs);
                // OpenWrite starts at offset 0 and would overwrite existing text, so the stream
                // moves to the end to append the new entry.
                w.BaseStream.Seek(0, SeekOrigin.End);//设置文件当前的位置（为末尾） 
                // Entries are separated by "\n\r" pairs rather than Environment.NewLine.
                w.Write("\n\rLog Entry : ");
                w.Write("{0} {1} \n\r", System.DateTime.Now.ToLongTimeString(), System.DateTime.Now.ToLongDateString());

                w.Write(input + "\n\r");
                w.Flush();//清除此编写器的所有缓冲区，使所有缓冲数据写入基础流  
                w.Close();//关闭StreamWriter对象和基础流  
            }
        }//注意：Write和WriteLine的功能是不一样的，Write在输出文本文件后不换行，而WriteLine会换行   
    }
}
