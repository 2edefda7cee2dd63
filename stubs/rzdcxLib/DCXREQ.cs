// Stand-in for rzdcxLib, a COM DICOM toolkit that can't be had here: only the member the project
// calls, DCXREQ.CommitFiles, which runs a storage commitment request. Declared as a COM interop
// assembly declares it (DCXREQ interface with its coclass DCXREQClass), so Marshal.ReleaseComObject
// accepts the object. Mono would create it through CoCreateInstance from ole32.dll; instead the module
// initializer registers an object creation callback for DCXREQClass in Mono's ExtensibleClassFactory
// table, and the callback returns a small COM object (vtable: QueryInterface, AddRef, Release,
// CommitFiles) made here. CommitFiles does no storage commitment: it appends a line with its
// arguments to rzdcxLib.log in the working directory and fails with E_FAIL (a COMException for the
// caller) when the file does not exist.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}
namespace rzdcxLib
{
    [ComImport, Guid("5F1B8E22-3C0A-4E7B-9A51-0D2C6B7E4A10"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDCXREQ
    {
        void CommitFiles([MarshalAs(UnmanagedType.BStr)] string callingAETitle, [MarshalAs(UnmanagedType.BStr)] string calledAETitle, [MarshalAs(UnmanagedType.BStr)] string host, ushort port, [MarshalAs(UnmanagedType.BStr)] string fileNames);
    }

    [ComImport, Guid("5F1B8E22-3C0A-4E7B-9A51-0D2C6B7E4A10"), CoClass(typeof(DCXREQClass))]
    public interface DCXREQ : IDCXREQ
    {
    }

    [ComImport, Guid("9C3D7A41-6B2E-4F8D-8E05-1A4B2C3D5E60")]
    public class DCXREQClass : DCXREQ
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void CommitFiles([MarshalAs(UnmanagedType.BStr)] string callingAETitle, [MarshalAs(UnmanagedType.BStr)] string calledAETitle, [MarshalAs(UnmanagedType.BStr)] string host, ushort port, [MarshalAs(UnmanagedType.BStr)] string fileNames);
    }

    static class DCXREQServer
    {
        delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr obj);
        delegate int RefCountFn(IntPtr self);
        delegate int CommitFilesFn(IntPtr self, [MarshalAs(UnmanagedType.BStr)] string callingAETitle, [MarshalAs(UnmanagedType.BStr)] string calledAETitle, [MarshalAs(UnmanagedType.BStr)] string host, ushort port, [MarshalAs(UnmanagedType.BStr)] string fileNames);

        static readonly Delegate[] slots = { new QueryInterfaceFn(QueryInterface), new RefCountFn(AddRef), new RefCountFn(Release), new CommitFilesFn(CommitFiles) };
        static readonly IntPtr vtable = Marshal.AllocHGlobal(IntPtr.Size * slots.Length);

        [ModuleInitializer]
        internal static void Register()
        {
            for (int i = 0; i < slots.Length; i++)
                Marshal.WriteIntPtr(vtable, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(slots[i]));
            var callbacks = (Hashtable)typeof(ExtensibleClassFactory).GetField("hashtable", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            callbacks[typeof(DCXREQClass)] = (ObjectCreationDelegate)(outer =>
            {
                // The object: its vtable pointer, then its reference count.
                IntPtr self = Marshal.AllocHGlobal(2 * IntPtr.Size);
                Marshal.WriteIntPtr(self, vtable);
                Marshal.WriteIntPtr(self, IntPtr.Size, (IntPtr)1);
                return self;
            });
        }

        static int QueryInterface(IntPtr self, ref Guid iid, out IntPtr obj)
        {
            obj = IntPtr.Zero;
            if (iid != typeof(IDCXREQ).GUID && iid != new Guid("00000000-0000-0000-C000-000000000046"))
                return unchecked((int)0x80004002); // E_NOINTERFACE
            obj = self;
            AddRef(self);
            return 0;
        }

        static int AddRef(IntPtr self)
        {
            int count = (int)Marshal.ReadIntPtr(self, IntPtr.Size) + 1;
            Marshal.WriteIntPtr(self, IntPtr.Size, (IntPtr)count);
            return count;
        }

        static int Release(IntPtr self)
        {
            int count = (int)Marshal.ReadIntPtr(self, IntPtr.Size) - 1;
            Marshal.WriteIntPtr(self, IntPtr.Size, (IntPtr)count);
            if (count == 0)
                Marshal.FreeHGlobal(self);
            return count;
        }

        static int CommitFiles(IntPtr self, string callingAETitle, string calledAETitle, string host, ushort port, string fileNames)
        {
            File.AppendAllText("rzdcxLib.log", "CommitFiles " + callingAETitle + " " + calledAETitle + " " + host + " " + port + " " + fileNames + Environment.NewLine);
            return File.Exists(fileNames) ? 0 : unchecked((int)0x80004005); // E_FAIL
        }
    }
}
