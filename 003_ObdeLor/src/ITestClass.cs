/*
 * Declares the dual COM interface, with a fixed GUID and dispatch IDs 1 to 3, through which COM
 * clients drive the cancel, output lookup and finish steps for one worklist entry; each method
 * returns an int status, and GetOutputs returns its settings through out parameters.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObdeLor
{
    [Guid("2CBA9A6A-80DD-4ac0-9EE9-F1CAC777C99E")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITestClass
    {
        [DispId(1)]
        int CancelAcquisition(string drvID, int AutoFillType, string ChosenUniqueID);

        [DispId(2)]
        int GetOutputs(string drvID, int AutoFillType, string ChosenUniqueID, out int HIS_PDFOut, out string HIS_PDFPath, out string HIS_PDFFileNameFormat, out int HIS_PDFQuality, out int HIS_XMLOut, out string HIS_XMLPath, out string HIS_XMLFileNameFormat, out int HIS_XMLFormat, out int HIS_JPGOut, out string HIS_JPGPath, out string HIS_JPGFileNameFormat, out int HIS_HL7Out, out int HIS_EMailOut, out int HIS_EMailFormat);

        [DispId(3)]
        int FinishAcquisition(string drvID, int AutoFillType, string ChosenUniqueID);

    }
}
