/*
 * Holds one static method, Thread1, taking no arguments and returning nothing.
 */
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Xml.XPath;
using System.Media;
namespace ObdeLor
{
    public class MyThread
    {

        public static void Thread1()
        {
        }
    }
}
