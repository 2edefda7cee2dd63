// Example caller of SFTP_Client: connects, runs one operation named on the command line, prints what
// the call returned, disconnects. Progress goes through SendMessage (stubs/user32 prints it).
// mono Example.exe SERVER PORT LOGIN PASSWORD OPERATION [FILES]
//   upload LOCAL REMOTE | download LOCAL REMOTE | ddxc_up LOCAL REMOTE | ddxc_down REMOTE LOCAL
//   exists REMOTE | exists_local LOCAL | delete REMOTE | rename OLD NEW | list | connected
using System;

class Program
{
    static int Main(string[] a)
    {
        var sftp = new SFTP_Client.SFTP_Client();
        if (!sftp.ConnectSFTPServ(a[0], a[1], a[2], a[3]))
        {
            Console.WriteLine("ConnectSFTPServ: False");
            return 1;
        }
        IntPtr hwnd = IntPtr.Zero, wParam = IntPtr.Zero;
        int wMsg = 0x0400; // WM_USER
        object r;
        switch (a[4])
        {
            case "upload": r = sftp.UpLoadFile(hwnd, wMsg, wParam, a[5], a[6]); break;
            case "download": r = sftp.DownLoadFile(hwnd, wMsg, wParam, a[5], a[6]); break;
            case "ddxc_up": r = sftp.ddxc_Up(hwnd, wMsg, wParam, a[5], a[6]); break;
            case "ddxc_down": r = sftp.ddxc_Down(hwnd, wMsg, wParam, a[5], a[6]); break;
            case "exists": r = sftp.IsFileExist_SFTP(a[5]); break;
            case "exists_local": r = sftp.IsFileExist_Local(a[5]); break;
            case "delete": r = sftp.deleteFile(a[5]); break;
            case "rename": r = sftp.renameFile(a[5], a[6]); break;
            case "list": r = sftp.GetFileList(); break;
            case "connected": r = sftp.IsStillConnect_SFTP(); break;
            default: r = "unknown operation"; break;
        }
        Console.WriteLine(a[4] + ": " + r);
        sftp.DisconnectSFTPServ();
        return 0;
    }
}
