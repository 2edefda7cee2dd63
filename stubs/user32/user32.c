/* Stand-in for Windows' user32.dll, built by 002_SFTPClient/SFTP_Client.csproj as libuser32.so
   (SFTP_Client.dll.config maps "user32.dll" to it). Only SendMessage, which SFTP_Client calls to
   report progress and errors to the caller's window: it writes each message it gets (wMsg, wParam
   and the text) on standard output. The DllImport has no CharSet: Mono passes the string as UTF-8. */
#include <stdio.h>
#include <stdint.h>

int SendMessage(void *hwnd, int wMsg, intptr_t wParam, const char *lParam)
{
    printf("SendMessage %d %ld %s\n", wMsg, (long)wParam, lParam ? lParam : "");
    fflush(stdout);
    return 0;
}
