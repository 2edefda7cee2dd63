/*
 * Keeps application-wide state as public static fields of a static class, so any code in the
 * process reads and writes the same single copy without creating an object. There are no methods
 * or checks here, and each field is only a storage slot that any caller may overwrite at any time.
 * String fields start as empty strings and integer fields start at 0 once the type is first used.
 * Values live only in memory for the life of the process, so they vanish on restart unless other
 * code saves them somewhere.
 */
using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Xml.XPath;
using System.Media;
namespace ObdeLor
{
    public static class Globals
    {
        /// <summary>
        /// Has no initializer, unlike the fields below, but as a static int it still starts at 0,
        /// so it reads the same as HIS_Password_OK until something assigns it.
        /// </summary>
        public static int HIS_Password1_OK;
        public static String AppPath = "";
        public static String m_UserNameGlobe = "";
        public static String m_UserDepGlobe = "";
        public static String m_UserHospitalGlobe = "";
        public static String SqlMainName = "";
        public static String SqlBackupName = "";
        public static String SqlLocalName = "";
        /// <summary>
        /// Independent of the three server names above: assigning any of them leaves this one
        /// unchanged, so it has to be set on its own.
        /// </summary>
        public static String SqlUseName = "";
        public static String ChosenStudyInstanceUID = "";
        public static int HIS_AutoWorklist = 0;
        public static int HIS_CancelToPatientInfo = 0;
        public static String HIS_EMailLast = "";
        public static int HIS_EMailOut = 0;
        public static int HIS_HL7Out = 0;
        public static String HIS_InterfaceLanguage = "";
        /// <summary>
        /// Separate from HIS_InterfaceLanguage; the two fields are not linked, so changing one does
        /// not change the other.
        /// </summary>
        public static String Language = "";
        public static String HIS_JPGFileNameFormat = "";
        public static int HIS_JPGOut = 0;
        public static String HIS_JPGPath = "";
        public static int HIS_MPPSOut = 0;
        public static int HIS_Password_OK = 0;
        public static String HIS_PDFFileNameFormat = "";
        public static int HIS_PDFOut = 0;
        public static String HIS_PDFPath = "";
        public static int HIS_PDFQuality = 0;
        public static int HIS_ScheduledStationNumber = 0;
        public static int HIS_StationNumber = 0;
        public static int HIS_STRCommitOut = 0;
        public static int HIS_STRFormat = 0;
        public static int HIS_STROut = 0;
        public static String HIS_XMLFileNameFormat = "";
        public static int HIS_XMLFormat = 0;
        public static int HIS_XMLOut = 0;
        public static String HIS_XMLPath = "";
        public static String HIS_EMail = "";
        public static int HIS_EMailFormat = 0;
        public static String HIS_EMailMessage = "";
        /// <summary>
        /// Held in memory encrypted, as stored in the settings; decrypted only where an e-mail is sent.
        /// </summary>
        public static String HIS_EMailPassword = "";
        public static int HIS_EMailSentFailure = 0;
        public static int HIS_InitialEMailSentSuccessful = 0;
        public static String HIS_EMailSMTPClient = "";
        /// <summary>
        /// Kept as text rather than a number, so any numeric use needs parsing, and the initial
        /// empty value does not parse as an integer.
        /// </summary>
        public static String HIS_EMailSMTPPort = "";
        public static int HIS_EMailSSL = 0;
        public static String HIS_EMailSubject = "";
        public static String HIS_EMailUserName = "";
        public static String HIS_HL7OutIPAddress = "";
        public static String HIS_HL7OutMessageType = "";
        /// <summary>
        /// Also text, like HIS_EMailSMTPPort, so the same parsing rule applies before it can be
        /// used as a port number.
        /// </summary>
        public static String HIS_HL7OutPort = "";
        public static String HIS_HL7OutSendingApplication = "";
        public static String HIS_HL7OutSendingFacility = "";
        public static String HIS_HL7OutReceivingApplication = "";
        public static String HIS_HL7OutReceivingFacility = "";
        public static int HIS_HL7OutSentFailure = 0;
        public static int HIS_LicenseTimedOut = 0;
        public static int HIS_MPPSSentFailure = 0;
        public static int HIS_STRSentFailure = 0;
        /// <summary>
        /// Twenty-six plain string slots, all starting empty; nothing here gives them a type or
        /// bounds, so any code may overwrite any of them.
        /// </summary>
        public static String Text1 = "";
        public static String Text2 = "";
        public static String Text3 = "";
        public static String Text4 = "";
        public static String Text5 = "";
        public static String Text6 = "";
        public static String Text7 = "";
        public static String Text8 = "";
        public static String Text9 = "";
        public static String Text10 = "";
        public static String Text11 = "";
        public static String Text12 = "";
        public static String Text13 = "";
        public static String Text14 = "";
        public static String Text15 = "";
        public static String Text16 = "";
        public static String Text17 = "";
        public static String Text18 = "";
        public static String Text19 = "";
        public static String Text20 = "";
        public static String Text21 = "";
        public static String Text22 = "";
        public static String Text23 = "";
        public static String Text24 = "";
        public static String Text25 = "";
        public static String Text26 = "";
    }
}
