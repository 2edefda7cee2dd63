// Stand-in for rzdcxLib, a COM DICOM toolkit that can't be had here: only the member the project
// calls, DCXREQ.CommitFiles, which runs a storage commitment request.
using System;
namespace rzdcxLib
{
    public class DCXREQ
    {
        public void CommitFiles(string callingAETitle, string calledAETitle, string host, ushort port, string fileNames)
        {
        }
    }
}
