// Example host of ObdeLor: does the cardiology program's part and no more. In its working folder it
// creates TestClass and runs one call per input line, all on this STA thread, printing the return
// value and each out value as name=value. A timer presses OK on any MessageBox/MailList dialog.
//   Method|arg|arg|...   a TestClass method with its in-arguments in order, separated by '|';
//                        $Name stands for the last out value printed as Name (e.g. $AppPath).
//                        Host's Settings|drvID|AppPath|SqlUseName|Name=value;... too (settings screen).
// Initialize first installs AppFiles where ObdeLor reads them. Run: xvfb-run -a mono Example.exe
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ObdeLor;

class Program
{
    [STAThread]
    static void Main()
    {
        var obdeLor = new TestClass();
        var outs = new Dictionary<string, string>();
        using (Host.StartCloser())
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] a = line.Split('|');
                MethodInfo m = typeof(TestClass).GetMethod(a[0].Trim()) ?? typeof(Host).GetMethod(a[0].Trim());
                if (m == null) { if (line.Trim() != "") Console.WriteLine(a[0] + ": no such call"); continue; }
                ParameterInfo[] ps = m.GetParameters();
                ParameterInfo[] ins = ps.Where(p => !p.IsOut).ToArray();
                if (a.Length - 1 != ins.Length)
                {
                    Console.WriteLine(m.Name + " takes " + string.Join("|", ins.Select(p => p.Name)));
                    continue;
                }
                var args = new object[ps.Length];
                try
                {
                    for (int i = 0; i < ins.Length; i++)
                    {
                        string v = a[i + 1].StartsWith("$") && outs.ContainsKey(a[i + 1].Substring(1)) ? outs[a[i + 1].Substring(1)] : a[i + 1];
                        args[ins[i].Position] = Convert.ChangeType(v, ins[i].ParameterType);
                    }
                    if (m.Name == "Initialize")
                        Host.InstallAppFiles(a[1]);
                    object r = m.Invoke(m.IsStatic ? null : obdeLor, args);
                    Console.WriteLine(m.Name + (m.ReturnType == typeof(void) ? " done" : " returned " + r));
                }
                catch (Exception e)
                {
                    Exception x = (e as TargetInvocationException)?.InnerException ?? e;
                    Console.WriteLine(m.Name + " failed: " + x.GetType().Name + ": " + x.Message);
                    continue;
                }
                foreach (ParameterInfo p in ps.Where(p => p.IsOut))
                {
                    outs[p.Name] = Convert.ToString(args[p.Position]);
                    Console.WriteLine(p.Name + "=" + outs[p.Name]);
                }
            }
        }
    }
}
