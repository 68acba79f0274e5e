/*
 * Drives a HID-connected device through a framed request/reply protocol, and builds upgrade,
 * backup and restore procedures on top of it. Each device operation builds a command frame: ID, a
 * 16-bit length, a command byte, parameters and an additive checksum. It hands the frame to
 * USB_cmd, which runs the start phase, polls in the status phase while the device reports it is
 * running, and fetches the result once the device reports it has terminated. ExecuteCommand and
 * USB_COMMAND split frames into 64-byte HID reports and validate the replies. Files and sections
 * move in 4096-byte blocks between an open call and a close call that carries the CRC32 of the
 * whole buffer. All commands share deviceList, filled by USB_CONNECT and guarded by LockHID;
 * UpgradeDevice chains the steps, moving the device between boot and application sessions and, for
 * restores, into mass-storage mode and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using HidLibrary;
using CRCCOMPUTE;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Management;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CommonResources;
using TRANSLATE;
using System.Security.Cryptography;

namespace WELDEVIK
{
    /// <summary>
    /// Holds the open device list, the HID lock, the progress window handle and per-instance file
    /// counters. The int-returning device methods return 0 on success and an error code otherwise;
    /// negative codes come from the upgrade and mass-storage procedures and are grouped in
    /// ErrorText.
    /// </summary>
    public class WeldeVik
    {
        /// <summary>
        /// Command bytes placed right after the length field of a request frame; the values are
        /// fixed by the device protocol, so renumbering any of them breaks that command.
        /// </summary>
        private const byte USB_GET_IDENTIFICATION = 0x10;
        private const byte USB_GET_HWSW_VERSION = 0x11;
        private const byte USB_CHANGE_SESSION = 0x12;
        private const byte USB_GET_SERIAL_NUMBER = 0x13;
        private const byte USB_PREPARE_LOG = 0x14;
        private const byte USB_UPLOAD_CFG = 0x15;
        private const byte USB_CREDITS_MANAGEMENT = 0x16;
        private const byte USB_ADD_TO_LOG = 0x17;
        private const byte USB_UNLOCK_SYRIMEX = 0x18;
        private const byte USB_INSTALL_UNIQUE = 0x19;
        private const byte USB_BACKUP = 0x1A;
        private const byte USB_CREATE_REPORT = 0x1B;
        private const byte USB_INSTALL_PRT = 0x1C;
        private const byte USB_GET_DB = 0x1D;
        private const byte USB_GET_DB_FILE = 0x1E;
        private const byte USB_GET_STATUS = 0x1F;
        private const byte USB_ERASE_SYRIMEX = 0x40;
        private const byte USB_SET_LANGUAGE = 0x41;
        private const byte USB_MAKE_SIGNATURE = 0x42;
        private const byte USB_SET_TIME_DATE = 0x3F;
        private const byte USB_START_MASS_STORAGE = 0x48;
        private const byte USB_SET_BRIGHTNESS = 0x49;
        private const byte USB_SET_ECU_MANAGEMENT = 0x50;
        private const byte USB_FORMAT_NAND = 0x51;
        private const byte USB_DELETE_FILE_UNIQUE = 0x52;
        private const byte USB_IS_FILE_SYSTEM_FORMATTED = 0x53;
        private const byte USB_GET_FILE_SYSTEM_VERSION = 0x54;
        private const byte USB_GET_NAND_VERSION = 0x55;

        /// <summary>
        /// File-transfer commands; the block loops use the _EX read and write variants, whose
        /// frames carry a flag, a fill byte, a 24-bit offset and a 16-bit size.
        /// </summary>
        private const byte USB_OPEN_FILE_READ = 0x20;
        private const byte USB_READ_FILE = 0x21;
        private const byte USB_CLOSE_FILE_READ = 0x22;
        private const byte USB_OPEN_FILE_WRITE = 0x23;
        private const byte USB_WRITE_FILE = 0x24;
        private const byte USB_CLOSE_FILE_WRITE = 0x25;
        private const byte USB_DELETE_FILE = 0x26;
        private const byte USB_NEW_DIR = 0x27;
        private const byte USB_REMOVE_DIR = 0x28;
        private const byte USB_RENAME_FILE = 0x29;
        private const byte USB_VIEW_DIR = 0x30;
        private const byte USB_FILE_EXIST = 0x44;
        private const byte USB_FILE_CRC = 0x45;
        private const byte USB_CRYPT_CLOSE_WRITE = 0x46;
        private const byte USB_TEST_VECTOR = 0x47;
        private const byte USB_READ_FILE_EX = 0x3B;
        private const byte USB_WRITE_FILE_EX = 0x3C;
        private const byte USB_READ_SECTION_EX = 0x3D;
        private const byte USB_WRITE_SECTION_EX = 0x3E;
        private const byte USB_FILE_NOT_EXIST = 0x8F;

        /// <summary>
        /// Commands for the sectioned store; the _EX section variants carry the section number
        /// before the offset fields.
        /// </summary>
        private const byte USB_OPEN_UNIQUE = 0x31;
        private const byte USB_SECTION_GET_INDEX = 0x32;
        private const byte USB_OPEN_SECTION_READ = 0x33;
        private const byte USB_READ_SECTION = 0x34;
        private const byte USB_OPEN_SECTION_WRITE = 0x35;
        private const byte USB_WRITE_SECTION = 0x36;
        private const byte USB_CLOSE_SECTION_WRITE = 0x37;
        private const byte USB_CLOSE_UNIQUE = 0x38;
        private const byte USB_CLEAR_UNIQUE = 0x39;
        private const byte USB_SECTION_GET_DESC = 0x3A;

        /// <summary>
        /// Commands for the application upload used by Upload_Manager: announce the total size,
        /// send the blocks with their offsets, then install.
        /// </summary>
        private const byte USB_APP_REQUEST_UPLOAD = 0xD0;
        private const byte USB_APP_UPLOAD = 0xD1;
        private const byte USB_APP_INSTALL = 0xD2;

        private const byte USB_WRITE_SERIAL_NUMBER = 0xD3;

        private const byte RIV_SPECIAL_COMMAND = 0xFC;

        /// <summary>
        /// ID opens every request and the status request in USB_cmd; USB_COMMAND inserts one
        /// PHASE_* value as the second frame byte, and a reply must carry CMD_RETURN as its first
        /// data byte.
        /// </summary>
        private const byte ID = 0x10;
        private const byte CMD_RETURN = 0x30;
        private const byte PHASE_START = 0xA0;
        private const byte PHASE_STATUS = 0xA1;
        private const byte PHASE_RESULT = 0xA2;
        private const byte PHASE_RESET = 0xAF;
        /// <summary>
        /// Values of the reply status byte checked in USB_COMMAND: POSITIVE means a payload
        /// follows, while RUNNING, TERMINATED and NEGATIVE carry one byte of progress or error.
        /// </summary>
        private const byte POSITIVE = 0x00;
        private const byte NEGATIVE = 0x7F;
        private const byte RUNNING = 0x01;
        private const byte TERMINATED = 0x02;

        /// <summary>
        /// Local codes. ERR_TIMEOUT, ERR_LENG, ERR_ID and ERR_CKS are put in Answer[0] as the
        /// reported error. ERR_NEGATIVE, ERR_RUNNING, ERR_TERMINATED and ERR_COMMAND travel in
        /// RetCode between USB_COMMAND and USB_cmd.
        /// </summary>
        private const byte ERR_WRITE = 0xE0;
        private const byte ERR_ID = 0xE1;
        private const byte ERR_LENG = 0xE2;
        private const byte ERR_COMMAND = 0xE3;
        private const byte ERR_CKS = 0xE4;
        private const byte ERR_CRC = 0xE5;
        private const byte ERR_TIMEOUT = 0xE6;
        private const byte ERR_DISCONNECTED = 0xE7;
        private const byte ERR_NEGATIVE = 0xF7;
        private const byte ERR_RUNNING = 0xF8;
        private const byte ERR_TERMINATED = 0xF9;

        /// <summary>
        /// IO_SIZE is the block size of every file, section and application transfer loop;
        /// HID_PACKET_SIZE is the frame payload of one report; MAX_SIZE sizes each request buffer
        /// and the reassembled reply.
        /// </summary>
        private const int IO_SIZE = 4096;
        private const int HID_PACKET_SIZE = 64;
        private const int MAX_SIZE = 8192;
        /// <summary>
        /// Length of the seed read by Credits_Seed and of the block sent by Credits_Charge.
        /// </summary>
        private const int CREDITS_SIZE = 256;
        /// <summary>
        /// TIMEOUT_ms is the default wait for a reply in milliseconds; RETRY_TIME_ms is the pause
        /// between status polls while the device reports it is running.
        /// </summary>
        private const int TIMEOUT_ms = 20000;
        private const int RETRY_TIME_ms = 250;

        /// <summary>
        /// Flag byte sent before the length byte of a log message, choosing between WriteLogMessage
        /// and WriteLogMessageUnencrypted.
        /// </summary>
        private const int MESSAGE_ENCRYPTED = 0x40;
        private const int MESSAGE_UNENCRYPTED = 0xC0;

        private CommonResources.CommonFunctions Common = new CommonResources.CommonFunctions();
        /// <summary>
        /// Set by SetTranslate. Several methods test it for null before showing text, but ErrorText
        /// and DeviceInfo use it directly, so they need it set.
        /// </summary>
        private TRANSLATE.Translate LOC;
        /// <summary>
        /// Serializes HID enumeration in USB_CONNECT against each single command phase in
        /// ExecuteCommand. It is taken per phase, so a polled command or a whole file transfer is
        /// not atomic against other threads.
        /// </summary>
        private object LockHID = new object();
        /// <summary>
        /// Target window of progress messages; stays IntPtr.Zero until SetMessageHandle is called.
        /// </summary>
        private IntPtr m_MessageHandle = IntPtr.Zero;
        /// <summary>
        /// Device path strings. The root value is a marker that BackupFilesForRecovery turns into
        /// an empty prefix; the temp and data prefixes are joined to device file names.
        /// </summary>
        private string __PWGIIIROOT__ = "<root>";
        private string __PWGIIITEMPDIR__ = "tmp\\";
        private string __PWGIIIDATADIR__ = "data\\";
        public String DeviceRoot() { return __PWGIIIROOT__; }
        public String DeviceTempDir() { return __PWGIIITEMPDIR__; }
        public String DeviceDataDir() { return __PWGIIIDATADIR__; }

        /// <summary>
        /// Vendor and product IDs used by USB_CONNECT to pick which HID devices to open.
        /// </summary>
        private const int __VID__ = 0x0471;
        private const int __PID__ = 0x114A;

        /// <summary>
        /// Updated only by Connect; USB_CONNECT calls made from the mass-storage routines leave it
        /// unchanged.
        /// </summary>
        private int connectedDevices = 0;
        /// <summary>
        /// Open handles indexed by DeviceIndex in every command; each USB_CONNECT rebuilds the
        /// list, so an index always refers to the latest enumeration.
        /// </summary>
        private List<HidDevice> deviceList;

        /// <summary>
        /// Counters used only in log messages: files backed up to disk and files handled by the two
        /// mass-storage passes. This class only ever increments them, so totals add up over
        /// repeated calls on one instance.
        /// </summary>
        private int num_file_to_backup;
        private int num_file_152;
        private int num_file_197;

        /// <summary>
        /// Enumerates on a worker thread and pumps window messages with Application.DoEvents, so
        /// the UI keeps responding. The loop keeps pumping only while the thread state is exactly
        /// Running. The result is the number of opened devices, also cached for
        /// numberOfConnectedDevices.
        /// </summary>
        public int Connect()
        {
            int ret_code = 0;
            connectedDevices = 0;
            Thread thread = new Thread(() =>
            {
                USB_CONNECT(ref ret_code);                
            });

            thread.Start();
            while (thread.ThreadState.Equals(System.Threading.ThreadState.Running))
            {
                System.Threading.Thread.Sleep(1);
                Application.DoEvents();
            }
           
            connectedDevices = ret_code;
            return ret_code;
        }

        /// <summary>
        /// Closes every handle from the last enumeration, enumerates devices by VID and PID, opens
        /// each one and reports the count through RetCode. It runs under LockHID so no command
        /// phase touches deviceList while it is being replaced. The mass-storage routines call it
        /// in loops to see when the device leaves or rejoins HID mode.
        /// </summary>
        public void USB_CONNECT(ref int RetCode)
        {
            lock (LockHID)
            {
                if (deviceList != null)
                    foreach (HidDevice device in deviceList)
                        device.CloseDevice();
                deviceList = HidDevices.Enumerate(__VID__, __PID__).ToList();

                foreach (HidDevice device in deviceList)
                {
                    // In HidLibrary's OpenDevice the first mode applies to reads and the second to
                    // writes; USB_COMMAND reads with a timeout.
                    device.OpenDevice(HidDevice.DeviceMode.Overlapped, HidDevice.DeviceMode.NonOverlapped);
                }

                RetCode = deviceList.Count;
            }
        }


        public int numberOfConnectedDevices()
        {
            return connectedDevices;
        }

        public void SetTranslate(Translate LOC) { this.LOC = LOC; }
        public void SetMessageHandle(IntPtr H) { m_MessageHandle = H; }

        /// <summary>
        /// Sends progress to the window in m_MessageHandle through Common.SendMessage with a fixed
        /// message number, the code as wParam and the value as lParam. START carries a total, STEP
        /// the amount done so far, and END closes the sequence.
        /// </summary>
        private void ProgressMessage(CommonResources.PROGRESS_MESSAGE Code, int Value)
        {
            Common.SendMessage(m_MessageHandle, 0x8001u, (IntPtr)(int)Code, (IntPtr)Value);
        }

        private void ProgressMessage(CommonResources.PROGRESS_MESSAGE Code)
        {
            ProgressMessage(Code, 0);
        }

        private void TextMessage(string Text)
        {
            TextMessage(PROGRESS_MESSAGE.TXT, Text);
        }

        /// <summary>
        /// Copies the text into unmanaged memory and passes the pointer as the message value; this
        /// method does not free that block.
        /// </summary>
        private void TextMessage(CommonResources.PROGRESS_MESSAGE Code, string Text)
        {
            ProgressMessage(Code, (int)Marshal.StringToHGlobalAuto(Text));
        }

        /// <summary>
        /// Turns a result code into display text. A name defined for the code in SYRIMEX_ERROR
        /// wins. Otherwise device codes fall into four groups and the local negative codes into
        /// two, with Code passed to LOC.GetString as the format argument. Example: a timeout code
        /// 0xE6 (230) with no SYRIMEX_ERROR name reaches the default and is formatted as two hex
        /// digits.
        /// </summary>
        public string ErrorText(int Code)
        {
            string Text;
            string ctrl_string = Common.GetEnumDefaultValue((SYRIMEX_ERROR)Code);

            if (!String.IsNullOrEmpty(ctrl_string))
            {
                return (LOC.GetString(ctrl_string));
            }

            switch (Code)
            {
                case 1: case 2: case 4:
                case 16: case 17: case 18:
                case 69: case 109: case 114: case 118:
                case 128: case 129: case 132: case 133: case 134:
                case 141: case 142:
                    Text = "USB_SYSTEM_ERROR";
                    break;

                case 66: case 67: case 68: case 70: case 72:
                case 80: case 81: case 82: case 83: case 85:
                    Text = "USB_FILE_SYSTEM_ERROR";
                    break;

                case 113: case 115: case 121: case 122: case 123:
                case 124: case 125: case 126: case 138: case 140:
                    Text = "USB_CONFIGURATION_ERROR";
                    break;

                case 98: case 99: case 106: case 107: case 108: case 117:
                    Text = "USB_UNIQUE_ERROR";
                    break;

                // Raised by UpgradeDevice: -97 when Format_NAND fails, -96 when the root listing
                // or the disk backup fails, -94 when the restore fails or its check finds a file
                // missing.
                case -97: case -96: case -94:
                    Text = "ERR BACKUP/RESTORE ({0})";
                    break;

                // Raised by the mass-storage routines: -99 when no new drive appears, -98 when the
                // device does not come back as HID within 180 s.
                case -99: case -98:
                    Text = "ERR MASS STORAGE ({0})";
                    break;

                default:
                    Text = "USB ERR 0x{0:X2}";
                    break;
            }

            return (LOC.GetString(Text, Code));
        }

        /// <summary>
        /// Makes sure the application session is running, then tries identification up to five
        /// times, one second apart, and returns the last result.
        /// </summary>
        public int IdentifyDevice(int DeviceIndex, ref s_DEVICE_INFO DeviceInfo)
        {
            int RetCode;

            RetCode = Start_Application(DeviceIndex);
            if (RetCode != 0)
                return RetCode;

            for (int i = 0; i < 5; i++)
            {
                RetCode = Get_Identification(DeviceIndex, ref DeviceInfo);
                if (RetCode == 0)
                    break;
                Thread.Sleep(1000);
            }
            return RetCode;
        }

        /// <summary>
        /// Switches to session mode 0x00 unless Get_Mode already reports it, then waits 2 s.
        /// Change_Session returns 0 for this mode whatever the device answers. A failing Get_Mode
        /// is returned as is, with no switch.
        /// </summary>
        public int Start_Boot(int DeviceIndex)
        {
            int RetCode;
            byte Mode = 0;

            RetCode = Get_Mode(DeviceIndex, ref Mode);
            if (RetCode == 0 && Mode != 0x00)
            {
                RetCode = Change_Session(DeviceIndex, 0x00);
                Thread.Sleep(2000);
            }
            return RetCode;
        }

        /// <summary>
        /// When the device reports a mode other than 0x11, requests 0x11, waits 2 s and retries
        /// identification up to five times to confirm the device answers. The device clock is set
        /// afterwards in every case, and that result is dropped. The return value is therefore the
        /// mode query, the switch or the last identification.
        /// </summary>
        public int Start_Application(int DeviceIndex)
        {
            int RetCode;
            byte Mode = 0;

            RetCode = Get_Mode(DeviceIndex, ref Mode);
            if (RetCode == 0 && Mode != 0x11)
            {
                RetCode = Change_Session(DeviceIndex, 0x11);
                if (RetCode == 0)
                {
                    Thread.Sleep(2000);
                    s_DEVICE_INFO Identification = new s_DEVICE_INFO();
                    for (int i = 0; i < 5; i++)
                    {
                        RetCode = Get_Identification(DeviceIndex, ref Identification);
                        if (RetCode == 0)
                            break;
                        Thread.Sleep(1000);
                    }
                }
            }
            Set_TimeDate(DeviceIndex);
            return RetCode;
        }

        public int UpgradeDevice(int DeviceIndex, string Location)
        {
            return UpgradeDevice(DeviceIndex, Location, true, "");
        }

        /// <summary>
        /// Runs the upgrade from the files in Location. The serialNumber folder on the PC acts as a
        /// lasting marker. With manager.mng present, the backup to that folder runs only when the
        /// device reports an unformatted file system and the folder does not exist yet. NAND format
        /// and restore run whenever the folder exists, so a run stopped after the backup resumes
        /// with format and restore. Protocol, database list, language and datalogging uploads
        /// follow in that order, and the first failure is returned.
        /// </summary>
        public int UpgradeDevice(int DeviceIndex, string Location, bool skipFormatNandProcedure, string serialNumber, bool restoreFileInHID = false)
        {
            WriteLogMessage(DeviceIndex, $"Start UpgradeDevice");
            
            int RetCode;
            String FileName;

            // The manager image is optional: without it the backup and manager update are skipped,
            // and the flow goes straight to the format/restore check and the uploads.
            FileName = Location + "\\" + "manager.mng";
            if (File.Exists(FileName))
            {
                if (!skipFormatNandProcedure)
                {
                    byte isFormatted = 0;
                    // RetCode is only logged; if the query fails, isFormatted stays 0 and the
                    // device counts as unformatted.
                    RetCode = Is_File_System_Formatted(DeviceIndex, ref isFormatted);

                    if (isFormatted != 0x01 && !Directory.Exists(serialNumber))
                    {
                        WriteLogMessage(DeviceIndex, $"Is_File_System_Formatted. RC: {RetCode}");
                        
                        List<s_FILEDESC> FileList = new List<s_FILEDESC>();
                        // View_Dir returns 0 or a positive device code, so any positive value
                        // means the root listing failed.
                        RetCode = View_Dir(DeviceIndex, DeviceRoot(), ref FileList);
                        
                        if (RetCode > 0)
                        {
                            WriteLogMessage(DeviceIndex, $"View_Dir ERROR. RC: {RetCode}");
                            return -96;
                        }
                       
                        Dictionary<string, Byte[]> files = new Dictionary<string, byte[]>();

                        if (LOC != null)
                            TextMessage(LOC.GetString("IDS_BACKUP_FILES"));

                        // Saves to disk, under serialNumber, only the directories that
                        // IsADirectoryToBackup accepts. On failure the partial folder is deleted
                        // so a later run does not take it for a finished backup.
                        if (!BackupFilesForRecovery(DeviceIndex, DeviceRoot(), FileList, files, true, true, serialNumber)) //PER BACKUP SU DISCO
                        {
                            WriteLogMessage(DeviceIndex, $"BackupFilesForRecovery ERROR");
                            Directory.Delete(serialNumber, true);
                            return -96;
                        }
                        WriteLogMessage(DeviceIndex, $"File Backuppati. Numero File: {num_file_to_backup}");
                    }
                }

                if (LOC != null)
                    TextMessage(FileName);
                
                Byte[] Data = File.ReadAllBytes(FileName);
                // Update_Manager leaves the device in the boot session and re-enumerates, so the
                // application session is started again right after.
                RetCode = Update_Manager(DeviceIndex, Data);
                if (RetCode != 0)
                {
                    WriteLogMessage(DeviceIndex, $"Update_Manager ERROR. RC: {RetCode}");
                    return RetCode;
                }

                WriteLogMessage(DeviceIndex, $"Update_Manager OK. RC: {RetCode}");

                RetCode = Start_Application(DeviceIndex);
                if (RetCode != 0)
                {
                    WriteLogMessage(DeviceIndex, $"Start_Application ERROR. RC: {RetCode}");
                    return RetCode;
                }

                WriteLogMessage(DeviceIndex, $"Start_Application OK. RC: {RetCode}");
            }

            // An existing folder means a backup is waiting to be restored, so the device file
            // system is formatted before the files go back.
            if (!skipFormatNandProcedure && Directory.Exists(serialNumber))
            {
                if (LOC != null)
                    TextMessage(LOC.GetString("IDS_FORMAT_NAND"));

                RetCode = Format_NAND(DeviceIndex);
                if (RetCode != 0)
                {
                    WriteLogMessage(DeviceIndex, $"Format_NAND ERROR. RC: {RetCode}");
                    return -97;
                }

                WriteLogMessage(DeviceIndex, $"Format_NAND OK. RC: {RetCode}");
            }

            if (!skipFormatNandProcedure && Directory.Exists(serialNumber))
            {
                // By default files are copied through the device's mass-storage drive; with
                // restoreFileInHID they are uploaded block by block over HID instead.
                if(!restoreFileInHID)
                {
                    // skipUpgrade is true, so only the backed-up files are written here; the
                    // firmware files go over HID in the uploads below.
                    RetCode = RestoreFilesAndUpgradeDeviceMassStorage(DeviceIndex, Location, serialNumber, true);
                    WriteLogMessage(DeviceIndex, $"RestoreFilesAndUpgradeDeviceMassStorage OK. RC: {RetCode}");
                }
                else
                {
                    RetCode = RestoreFilesOnDeviceHID(DeviceIndex, Location, serialNumber);
                    WriteLogMessage(DeviceIndex, $"RestoreFilesOnDeviceHID OK. RC: {RetCode}");
                }

                // The backup folder is deleted only after the device confirms the key files;
                // otherwise it stays for another attempt and -94 is returned.
                if (RetCode == 0 && FilesHaveBeenCopied(DeviceIndex, serialNumber))
                {
                    Directory.Delete(serialNumber, true);
                    WriteLogMessage(DeviceIndex, $"Delete Directory");
                }
                else
                {
                    WriteLogMessage(DeviceIndex, $"(rc != 0) OR (FilesHaveBeenCopied ERROR)");
                    return -94;
                }
            }

            // These four uploads run whether or not a manager image or a restore was processed.
            RetCode = Update_Protocol(DeviceIndex, Location);
            if (RetCode != 0)
            {
                WriteLogMessage(DeviceIndex, $"Update_Protocol ERROR. RC: {RetCode}");
                return RetCode;
            }

            WriteLogMessage(DeviceIndex, $"Update_Protocol OK. RC: {RetCode}");

            RetCode = Update_DBList(DeviceIndex, Location);
            if (RetCode != 0)
            {
                WriteLogMessage(DeviceIndex, $"Update_DBList ERROR. RC: {RetCode}");
                return RetCode;
            }

            WriteLogMessage(DeviceIndex, $"Update_DBList OK. RC: {RetCode}");

            RetCode = Update_Language(DeviceIndex, Location);
            if (RetCode != 0)
            {
                WriteLogMessage(DeviceIndex, $"Update_Language ERROR. RC: {RetCode}");
                return RetCode;
            }

            WriteLogMessage(DeviceIndex, $"Update_Language OK. RC: {RetCode}");

            RetCode = Update_Datalogging(DeviceIndex, Location);
            if (RetCode != 0)
            {
                WriteLogMessage(DeviceIndex, $"Update_Datalogging ERROR. RC: {RetCode}");
                return RetCode;
            }

            WriteLogMessage(DeviceIndex, $"Update_Datalogging OK. RC: {RetCode}");

            return 0;
        }

        /// <summary>
        /// For each listed file that exists in the backup folder, asks the device whether it is
        /// present, splitting the entry at the slash: "User/User.dat" becomes folder "User" and
        /// name "User.dat". Files absent from the backup are skipped, so an empty backup gives
        /// true. Any non-zero File_Exist result makes the answer false.
        /// </summary>
        private bool FilesHaveBeenCopied(int DeviceIndex, string serialNumber)
        {
            bool isCopied = true;

            List<string> listRestore = new List<string>();
            
            listRestore.Add("User/Reseller.dat");
            listRestore.Add("User/User.dat");
            listRestore.Add("User/HWRep.dat");
            listRestore.Add("Data/History.dat");
            listRestore.Add("Data/Unique.bin");
            listRestore.Add("Data/Last.dat");

            foreach (var fileCopied in listRestore)
            {
                if(File.Exists(Path.Combine(serialNumber, fileCopied)))
                {
                    isCopied &= (File_Exist(DeviceIndex, fileCopied.Substring(0, fileCopied.IndexOf("/")), fileCopied.Substring(fileCopied.IndexOf("/") + 1)) == 0);
                }
            }

            return isCopied;
        }

        /// <summary>
        /// Uploads every file under serialNumberDir, at any depth, to a backslash plus the name of
        /// its immediate parent folder. Example: &lt;dir&gt;\User\User.dat goes to \User\User.dat.
        /// Only that one parent name is kept in the device path. The first upload error is
        /// returned.
        /// </summary>
        public int RestoreFilesOnDeviceHID(int DeviceIndex, string Location, string serialNumberDir)
        {
            int rc = 0;

            List<FileInfo> serialNumberFileInfos = null;
            if (Directory.Exists(serialNumberDir))
            {
                DirectoryInfo directoryInfoSerialNumber = new DirectoryInfo(serialNumberDir);
                serialNumberFileInfos = (from f in directoryInfoSerialNumber.EnumerateFiles("*", SearchOption.AllDirectories) select f).ToList();
            }

            foreach (FileInfo fileInfo in serialNumberFileInfos)
            {
                string prtDevicePath = @"\" + fileInfo.Directory.Name;
                Byte[] prtFileBytes = File.ReadAllBytes(fileInfo.FullName);
                rc = Upload_Dir(DeviceIndex, prtDevicePath, fileInfo.Name, prtFileBytes);

                if (rc != 0)
                {
                    return rc;
                }
            }

            return rc;
        }

        /// <summary>
        /// Restores through the device's mass-storage mode in up to two passes. If PF0152.prt is in
        /// Location, it is installed to make the device appear as a drive. Backed-up files, and
        /// firmware files when skipUpgrade is false, are copied onto the drive and listed in
        /// end.txt before the method waits for HID again. If the backup has DATABASE files and
        /// PF0197.prt exists, a second pass feeds each .dev file alone. The first failing code is
        /// returned.
        /// </summary>
        private int RestoreFilesAndUpgradeDeviceMassStorage(int DeviceIndex, string Location, string serialNumberDir, bool skipUpgrade)
        {
            WriteLogMessage(DeviceIndex, "Inizio RestoreFilesAndUpgradeDeviceMassStorage");
            int rc = 0;
            string prtConvertPathFile = Path.Combine(Location, "PF0152.prt");
            if (File.Exists(prtConvertPathFile))
            {
                int sizePrtConvert = 0;
                string prtName = "152";
                string massStorageUnit = "";
                string textToWriteInEndFileAtStart;

                // Fixed first line of end.txt; the database pass opens its single-file lists with
                // the same text.
                textToWriteInEndFileAtStart = "Ho finito";
                WriteLogMessage(DeviceIndex, "Install 152");
                // On success massStorageUnit holds the drive name under which the device appears
                // in mass-storage mode.
                rc = InstallPrtToConvertSYRIMEX3InMassStorage(DeviceIndex, prtConvertPathFile, prtName, ref massStorageUnit);
                if (rc != 0)
                    return rc;
                string sdCardPath = massStorageUnit + "\\";

                // Room for the lines of end.txt, "f;\Folder;Name" and CR LF for each file: a firmware
                // file may be listed both under \Protocol and under \Language.
                long numberOfBytesToReceive = 0;
                List<FileInfo> serialNumberFileInfos = null;
                List<FileInfo> firmwareFileInfos = null;
                if (Directory.Exists(serialNumberDir))
                {
                    DirectoryInfo directoryInfoSerialNumber = new DirectoryInfo(serialNumberDir);
                    serialNumberFileInfos = (from f in directoryInfoSerialNumber.EnumerateFiles("*", SearchOption.AllDirectories) select f).ToList();
                    // Each backed-up file adds 6 bytes beyond its folder and file name: 'f', two
                    // ';', the leading backslash and CR LF. Example: User and User.dat take 4 + 8
                    // + 6 = 18 bytes.
                    numberOfBytesToReceive += serialNumberFileInfos.Sum(f => f.Directory.Name.Length + f.Name.Length + 6);
                }
                if (!skipUpgrade)
                {
                    DirectoryInfo directoryInfoLocation = new DirectoryInfo(Location);
                    // Only files at the top of Location; .zip and .mng files stay out of the
                    // firmware list.
                    firmwareFileInfos = (from f in directoryInfoLocation.EnumerateFiles("*", SearchOption.TopDirectoryOnly) where !(f.Extension.EndsWith(".zip") || f.Extension.EndsWith(".mng")) select f).ToList();
                    // 14 is the 9 characters of \Protocol or \Language plus 'f', two ';' and CR
                    // LF. Example: LANG.en reserves 2 × (7 + 14) = 42 bytes.
                    numberOfBytesToReceive += firmwareFileInfos.Sum(f => 2 * (f.Name.Length + 14));
                }

                // Adds room for the first line and its CR LF. Names are copied one byte per
                // character, so these sizes hold for ASCII names.
                byte[] bytesToReceive = new byte[numberOfBytesToReceive + textToWriteInEndFileAtStart.Length + 2];
                int fileLength = 0;
                Array.Copy(new ASCIIEncoding().GetBytes(textToWriteInEndFileAtStart), 0, bytesToReceive, fileLength, textToWriteInEndFileAtStart.Length);
                fileLength += textToWriteInEndFileAtStart.Length;
                bytesToReceive[fileLength++] = 13;
                bytesToReceive[fileLength++] = 10;

                if (Directory.Exists(serialNumberDir))
                {
                    if (this.LOC != null)
                        TextMessage(LOC.GetString("IDS_RESTORE_FILES"));
                    foreach (FileInfo fileInfo in serialNumberFileInfos)
                    {
                        // DATABASE files are left to the second pass, and MYFILE files are not
                        // copied to the drive.
                        if (fileInfo.Directory.Name != "DATABASE" && fileInfo.Directory.Name != "MYFILE")
                        {
                            string deviceFolderPath = @"\" + fileInfo.Directory.Name;

                            char typeFile = 'f';
                            // Each device folder is mirrored by a folder of the same name at the
                            // drive root, e.g. \User under E:\.
                            if (!Directory.Exists(sdCardPath + deviceFolderPath))
                            {
                                Directory.CreateDirectory(sdCardPath + deviceFolderPath);
                            }

                            if (this.LOC != null)
                                TextMessage(fileInfo.Name);

                            Byte[] data = File.ReadAllBytes(fileInfo.FullName);
                            File.WriteAllBytes(sdCardPath + deviceFolderPath + @"\" + fileInfo.Name, data);

                            bytesToReceive[fileLength++] = (byte)typeFile;
                            bytesToReceive[fileLength++] = (byte)';';
                            Array.Copy(Encoding.UTF8.GetBytes(deviceFolderPath), 0, bytesToReceive, fileLength, deviceFolderPath.Length);
                            fileLength += deviceFolderPath.Length;
                            bytesToReceive[fileLength++] = (byte)';';
                            string deviceFileName = fileInfo.Name;
                            Array.Copy(Encoding.UTF8.GetBytes(deviceFileName), 0, bytesToReceive, fileLength, deviceFileName.Length);
                            fileLength += deviceFileName.Length;
                            bytesToReceive[fileLength++] = 13;
                            bytesToReceive[fileLength++] = 10;
                            // Counts only files copied in this pass.
                            num_file_152++;
                        }
                    }
                }

                if (!skipUpgrade)
                {
                    if (this.LOC != null)
                        TextMessage(LOC.GetString("IDS_COPY_PROTOCOLS"));

                    string protocolFolderOnDevice = @"\Protocol";
                    if (!Directory.Exists(sdCardPath + protocolFolderOnDevice))
                    {
                        Directory.CreateDirectory(sdCardPath + protocolFolderOnDevice);
                    }

                    char typeFile = 'f';
                    foreach (FileInfo fileInfo in firmwareFileInfos)
                    {
                        #region -- PROTOCOLS --
                        // .prt and .dat files go to \Protocol and get one end.txt entry each.
                        if (Path.GetExtension(fileInfo.Name).Equals(".prt", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(fileInfo.Name).Equals(".dat", StringComparison.OrdinalIgnoreCase))
                        {
                            if (this.LOC != null)
                                TextMessage(fileInfo.Name);
                            byte[] data = File.ReadAllBytes(fileInfo.FullName);
                            sizePrtConvert += data.Length;
                            File.WriteAllBytes(sdCardPath + protocolFolderOnDevice + @"\" + fileInfo.Name, data);

                            bytesToReceive[fileLength++] = (byte)typeFile;
                            bytesToReceive[fileLength++] = (byte)';';
                            Array.Copy(Encoding.UTF8.GetBytes(protocolFolderOnDevice), 0, bytesToReceive, fileLength, protocolFolderOnDevice.Length);
                            fileLength += protocolFolderOnDevice.Length;
                            bytesToReceive[fileLength++] = (byte)';';
                            string deviceFileName = fileInfo.Name;
                            Array.Copy(Encoding.UTF8.GetBytes(deviceFileName), 0, bytesToReceive, fileLength, deviceFileName.Length);
                            fileLength += deviceFileName.Length;
                            bytesToReceive[fileLength++] = 13;
                            bytesToReceive[fileLength++] = 10;
                        }
                        #endregion
                    }

                    if (this.LOC != null)
                        TextMessage(LOC.GetString("IDS_COPY_LANGUAGES"));

                    #region -- LANGUAGE --
                    string languageFolderOnDevice = @"\Language";
                    if (!Directory.Exists(sdCardPath + languageFolderOnDevice))
                    {
                        Directory.CreateDirectory(sdCardPath + languageFolderOnDevice);
                    }
                    foreach (FileInfo fileInfo in firmwareFileInfos)
                    {
                        // LANG.*, DLOG.* and .fnt files go to \Language.
                        if ((Path.GetFileNameWithoutExtension(fileInfo.Name).Equals("LANG", StringComparison.OrdinalIgnoreCase) || Path.GetFileNameWithoutExtension(fileInfo.Name).Equals("DLOG", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(fileInfo.Name).Equals(".fnt", StringComparison.OrdinalIgnoreCase)))
                        {
                            if (this.LOC != null)
                                TextMessage(fileInfo.Name);
                            byte[] data = File.ReadAllBytes(fileInfo.FullName);
                            sizePrtConvert += data.Length;
                            File.WriteAllBytes(sdCardPath + languageFolderOnDevice + @"\" + fileInfo.Name, data);

                            bytesToReceive[fileLength++] = (byte)typeFile;
                            bytesToReceive[fileLength++] = (byte)';';
                            Array.Copy(Encoding.UTF8.GetBytes(languageFolderOnDevice), 0, bytesToReceive, fileLength, languageFolderOnDevice.Length);
                            fileLength += languageFolderOnDevice.Length;
                            bytesToReceive[fileLength++] = (byte)';';
                            string deviceFileName = fileInfo.Name;
                            Array.Copy(Encoding.UTF8.GetBytes(deviceFileName), 0, bytesToReceive, fileLength, deviceFileName.Length);
                            fileLength += deviceFileName.Length;
                            bytesToReceive[fileLength++] = 13;
                            bytesToReceive[fileLength++] = 10;
                        }
                    }
                    #endregion
                }

                // end.txt is written only after every listed file is on the drive, and the list is
                // trimmed to the bytes actually filled.
                string endFileName = "end.txt";
                byte[] endFileByte = new byte[fileLength];
                Array.Copy(bytesToReceive, endFileByte, fileLength);
                File.WriteAllBytes(sdCardPath + endFileName, endFileByte);
                Thread.Sleep(1000);

                // Waits for the device to enumerate as HID again, or returns -98.
                rc = ConvertSYRIMEX3InHID();
                if (rc != 0)
                    return rc;
                WriteLogMessage(DeviceIndex, "SYRIMEX tornato in HID dopo 152. File trasferiti: " + num_file_152);
            }

            // The second pass runs only when the backup has a non-empty DATABASE folder.
            if (Directory.Exists(Path.Combine(serialNumberDir, "DATABASE")) && Directory.EnumerateFiles(Path.Combine(serialNumberDir, "DATABASE")).Count() > 0)
            {
                string prtConvertPathFile197 = Path.Combine(Location, "PF0197.prt");
                if (File.Exists(prtConvertPathFile197))
                {
                    WriteLogMessage(DeviceIndex, "Install 197");

                    string massStorageUnit = "";
                    string sdCardPath = "";
                    string prtName = "197";

                    rc = InstallPrtToConvertSYRIMEX3InMassStorage(DeviceIndex, prtConvertPathFile197, prtName, ref massStorageUnit);
                    if (rc != 0)
                        return rc;
                    sdCardPath = massStorageUnit + "\\";

                    #region -- DATABASE
                    string databaseFolderOnDevice = @"\Database";
                    if (!Directory.Exists(sdCardPath + databaseFolderOnDevice))
                    {
                        Directory.CreateDirectory(sdCardPath + databaseFolderOnDevice);
                    }
                    DirectoryInfo directoryInfoFirmware = new DirectoryInfo(Path.Combine(serialNumberDir, "DATABASE"));
                    // Every file under DATABASE is enumerated, but only .dev files are copied;
                    // every enumerated file still counts in num_file_197.
                    List<FileInfo> firmwareFileInfos = (from f in directoryInfoFirmware.EnumerateFiles("*", SearchOption.AllDirectories) select f).ToList();
                    byte[] endFile = null;

                    foreach (FileInfo fileInfo in firmwareFileInfos)
                    {
                        if (fileInfo.Extension.Equals(".dev", StringComparison.OrdinalIgnoreCase))
                        {
                            byte[] data = File.ReadAllBytes(fileInfo.FullName);
                            if (this.LOC != null)
                                TextMessage(fileInfo.Name);

                            string pathFileDev = sdCardPath + databaseFolderOnDevice + @"\" + fileInfo.Name;
                            File.WriteAllBytes(pathFileDev, data);
                            // Each .dev file gets its own end.txt naming just that file under
                            // \Database.
                            endFile = CreateEndFile("Ho finito", 'f', databaseFolderOnDevice, fileInfo.Name);
                            
                            File.WriteAllBytes(sdCardPath + "end.txt", endFile);
                            
                            // Waits 31 s in total before the first disk check, then runs chkdsk on
                            // the drive every 2 s until end.txt no longer exists at the drive
                            // root. Only then is the copied .dev file deleted and the next one
                            // written.
                            Thread.Sleep(1000);
                            
                            for (int i = 0; i < 30; i++)
                                Thread.Sleep(1000);
                            
                            LaunchChkDsk(massStorageUnit);
                            while (File.Exists(sdCardPath + "\\" + "end.txt"))
                            {
                                Thread.Sleep(2000);
                                LaunchChkDsk(massStorageUnit);
                            }

                            File.Delete(pathFileDev);
                        }

                        num_file_197++;
                    }
                    #endregion

                    // An end.txt with only its first line and no entries is written before
                    // switching back to HID.
                    endFile = CreateEndFile("Fine sessione");
                    File.WriteAllBytes(sdCardPath + "end.txt", endFile);
                    rc = ConvertSYRIMEX3InHID();
                    if (rc != 0)
                        return rc;

                    WriteLogMessage(DeviceIndex, "SYRIMEX tornato in HID dopo 197. File trasferiti: " + num_file_197);
                }
            }

            WriteLogMessage(DeviceIndex, $"Totale file trasferiti: " + (num_file_152 + num_file_197) + $" | (152: {num_file_152}) | (197: {num_file_197})");
            return rc;
        }

        /// <summary>
        /// Uploads PF0&lt;prtNumber&gt;.prt to \Protocol and installs it by its three ASCII digits,
        /// e.g. "152" sends '1', '5', '2'. Then it notes how many USB devices exist, starts mass
        /// storage and waits for the HID devices to disappear before looking for a new drive. The
        /// drive name goes to unit; -99 means none showed up.
        /// </summary>
        private int InstallPrtToConvertSYRIMEX3InMassStorage(int DeviceIndex, string prtConvertPathFile, string prtNumber, ref string unit)
        {
            int RetCode;
            byte[] arrayByte = File.ReadAllBytes(prtConvertPathFile);
            RetCode = Upload_Dir(DeviceIndex, @"\Protocol", "PF0" + prtNumber + ".prt", arrayByte);
            if (RetCode != 0)
                return RetCode;
            RetCode = Install_Protocol(DeviceIndex, Encoding.UTF8.GetBytes(prtNumber));
            if (RetCode != 0)
                return RetCode;

            USBDeviceInfo[] usbDevicesBeforeEntering = USBDeviceInfo.GetUSBDevices().ToArray();
            int prevNumberOfUsbDevices = usbDevicesBeforeEntering.Count();

            RetCode = Start_Mass_Storage(DeviceIndex);
            if (RetCode != 0)
                return RetCode;

            Thread.Sleep(3000);
            int ret_code = 1;
            int wait = 0;
            // USB_CONNECT sets ret_code to the number of HID devices found, so the loop ends once
            // none are left or after 360 polls 500 ms apart (about 180 s); the drive search runs
            // in both cases.
            while (ret_code != 0 && wait++ < 360)
            {
                USB_CONNECT(ref ret_code);
                Thread.Sleep(500);
            }
            Thread.Sleep(1000);

            int retry = 0;
            bool found = false;
            // Up to 20 checks, 3 s apart. A drive is accepted only when the total USB device count
            // has grown and an entry's PnP ID contains both fixed substrings.
            while (!found && retry++ < 20)
            {
                List<USBDeviceInfo> usbDevicesAfterEntering = USBDeviceInfo.GetUSBDevices();
                if (usbDevicesAfterEntering.Count() > prevNumberOfUsbDevices)
                {
                    foreach (var usbDevice in usbDevicesAfterEntering)
                    {
                        if (usbDevice.pnpDeviceID.Contains("VEN_ALIEN") && usbDevice.pnpDeviceID.Contains("PROD_MSC_DEVICE&REV_1.0"))
                        {
                            unit = usbDevice.nome;
                            found = true;
                            break;
                        }
                    }
                }
                if (!found)
                    Thread.Sleep(3000);
            }

            if (!found)
                return -99;

            return RetCode;
        }

        /// <summary>
        /// Polls enumeration every 500 ms until at least one device with the class VID/PID is
        /// found, which is the device back in HID mode. It returns -98 once its wait counter
        /// reaches 180 s. Later commands use the deviceList left by the last successful poll.
        /// </summary>
        private int ConvertSYRIMEX3InHID()
        {
            if (LOC != null)
                TextMessage(LOC.GetString("IDS_PROTOCOLS"));

            long wait = 0;
            int timeoutConversionMs = 180 * 1000;
            int refreshText = 0;
            int ret_code = 0;

            while (ret_code == 0)
            {
                USB_CONNECT(ref ret_code);
                if (wait >= timeoutConversionMs)
                    return -98;
                refreshText++;

                if (refreshText % 10000 == 0 && LOC != null)
                    TextMessage(LOC.GetString("IDS_PROTOCOLS"));
                Thread.Sleep(500);
                wait += 500;
            }

            if (LOC != null)
                TextMessage(LOC.GetString("IDS_UPGRADE_OK"));

            Thread.Sleep(1000);

            return 0;
        }

        /// <summary>
        /// List with only its first line; the null folder skips the file entry.
        /// </summary>
        public byte[] CreateEndFile(string textToWriteAtStart)
        {
            return CreateEndFile(textToWriteAtStart, '0', null, null);
        }

        /// <summary>
        /// Builds the list text: the given line and CR LF, then, when DirectoryOfFile is not null,
        /// one entry "&lt;type&gt;;&lt;folder&gt;;&lt;name&gt;" and CR LF. Example: ("X", 'f',
        /// "\Database", "a.dev") yields 22 bytes. It fills a 5000-byte scratch buffer one byte per
        /// character and returns a copy trimmed to the written length.
        /// </summary>
        public byte[] CreateEndFile(string textToWriteAtStart, char TipoFile, string DirectoryOfFile, string FileName)
        {
            int fileLength = 0;
            byte[] endFileFirstPartArray = new byte[5000];

            Array.Copy(new ASCIIEncoding().GetBytes(textToWriteAtStart), 0, endFileFirstPartArray, fileLength, textToWriteAtStart.Length);
            fileLength += textToWriteAtStart.Length;
            endFileFirstPartArray[fileLength++] = 13;
            endFileFirstPartArray[fileLength++] = 10;

            if (DirectoryOfFile != null)//Se c'è un File mi ci devo attaccare
            {
                endFileFirstPartArray[fileLength++] = (byte)TipoFile;
                endFileFirstPartArray[fileLength++] = (byte)';';
                Array.Copy(Encoding.UTF8.GetBytes(DirectoryOfFile), 0, endFileFirstPartArray, fileLength, DirectoryOfFile.Length);
                fileLength += DirectoryOfFile.Length;
                endFileFirstPartArray[fileLength++] = (byte)';';
                Array.Copy(Encoding.UTF8.GetBytes(FileName), 0, endFileFirstPartArray, fileLength, FileName.Length);
                fileLength += FileName.Length;
                endFileFirstPartArray[fileLength++] = 13;
                endFileFirstPartArray[fileLength++] = 10;
            }

            byte[] endFileByte = new byte[fileLength];
            Array.Copy(endFileFirstPartArray, endFileByte, fileLength);

            return endFileByte;
        }



        /// <summary>
        /// Runs chkdsk with /f on the drive through a hidden cmd.exe and blocks until it exits.
        /// unit must have the form "E:" or "E:\"; anything else, null included, returns at once
        /// without starting a process.
        /// </summary>
        public void LaunchChkDsk(string unit)
        {
            if (unit == null || !Regex.IsMatch(unit, @"^[A-Za-z]:\\?$"))
                return;

            Process process = new Process
            {
                StartInfo =
                {
                    FileName = "CMD.exe",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                }
            };

            process.Start();
            // Closing standard input ends the shell after this one command; reading all output
            // before WaitForExit keeps the redirected pipe from filling up and stalling the
            // process.
            process.StandardInput.WriteLine("ChkDsk.exe " + unit + " /f ");
            process.StandardInput.Flush();
            process.StandardInput.Close();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Dispose();
        }


        /// <summary>
        /// Reads a big-endian 32-bit payload size from bytes 4 to 7 of the .mng image, e.g. 00 01
        /// 00 00 gives 65536. It moves that many bytes from offset 16 to the start of Data,
        /// overwriting the header in place. It then switches to the boot session and re-enumerates,
        /// up to five attempts one second apart, returning -1 if no device appears. Last, it
        /// uploads the payload.
        /// </summary>
        public int Update_Manager(int DeviceIndex, byte[] Data)
        {
            int RetCode, i;
            int Size = 0;

            for (i = 0; i < 4; i++)
            {
                Size <<= 8;
                Size |= Data[4 + i];
            }
            Array.Copy(Data, 16, Data, 0, Size);

            // The Start_Boot result is replaced by the device count from Connect.
            RetCode = Start_Boot(DeviceIndex);

            // Waiting for device connected in bootloader mode
            RetCode = Connect();
            for (i = 0; i < 4; i++)
            {
                if (RetCode > 0)
                    break;
                Thread.Sleep(1000);
                RetCode = Connect();
            }
            if (RetCode <= 0)
                return -1;

            // DeviceIndex now refers to the list built by the latest Connect.
            RetCode = Upload_Manager(DeviceIndex, Data, Size);
            if (RetCode != 0)
                return RetCode;

            return 0;
        }

        /// <summary>
        /// Announces the total size, then sends 4096-byte blocks with their offsets; e.g. 10000
        /// bytes go as 4096, 4096 and 1808. Then it installs the application and waits 3 s.
        /// Progress messages report bytes sent.
        /// </summary>
        private int Upload_Manager(int DeviceIndex, byte[] Data, int Length)
        {
            int RetCode;

            RetCode = Request_Upload_Application(DeviceIndex, Length);
            if (RetCode != 0)
                return RetCode;

            ProgressMessage(PROGRESS_MESSAGE.START, Length);
            int BlockSize = IO_SIZE;
            int Offset = 0;
            while (Offset < Length)
            {
                if (Offset + BlockSize > Length)
                    BlockSize = Length - Offset;

                RetCode = Upload_Application(DeviceIndex, Data, Offset, BlockSize);
                if (RetCode != 0)
                    return RetCode;

                Offset += BlockSize;
                ProgressMessage(PROGRESS_MESSAGE.STEP, Offset);
            }
            ProgressMessage(PROGRESS_MESSAGE.END);

            if (LOC != null)
                TextMessage(LOC.GetString("IDS_INSTALL_MANAGER"));

            RetCode = Install_Application(DeviceIndex);
            if (RetCode != 0)
                return RetCode;

            Thread.Sleep(3000);
            return 0;
        }

        /// <summary>
        /// Uploads every top-level .prt file in Location to \Protocol and stops at the first error.
        /// </summary>
        public int Update_Protocol(int DeviceIndex, string Location)
        {
            int RetCode;
            DirectoryInfo Dir = new DirectoryInfo(Location);

            foreach (FileInfo Info in Dir.GetFiles("*.*"))
            {
                if (Info.Extension.Equals(".prt", StringComparison.OrdinalIgnoreCase))
                {
                    TextMessage(Info.Name);
                    byte[] Data = File.ReadAllBytes(Info.FullName);
                    RetCode = Upload_Dir(DeviceIndex, @"\Protocol", Info.Name, Data);
                    if (RetCode != 0)
                        return RetCode;
                }
            }
            return 0;
        }

        /// <summary>
        /// Creates \Test when File_Exist does not return 0 for it at the root, then uploads there
        /// the .prt files whose names start with PT. The New_Dir result is overwritten by the
        /// uploads and never returned.
        /// </summary>
        public int Update_Test(int DeviceIndex, string Location)
        {
            int RetCode;

            RetCode = File_Exist(DeviceIndex, __PWGIIIROOT__, "Test");
            if (RetCode != 0)
                RetCode = New_Dir(DeviceIndex, @"\Test");

            DirectoryInfo Dir = new DirectoryInfo(Location);
            foreach (FileInfo Info in Dir.GetFiles("*.*"))
            {
                if (Info.Extension.Equals(".prt", StringComparison.OrdinalIgnoreCase) && Info.Name.StartsWith("PT", StringComparison.OrdinalIgnoreCase))
                {
                    TextMessage(Info.Name);
                    byte[] Data = File.ReadAllBytes(Info.FullName);
                    RetCode = Upload_Dir(DeviceIndex, @"\Test", Info.Name, Data);
                    if (RetCode != 0)
                        return RetCode;
                }
            }
            return 0;
        }

        /// <summary>
        /// Database list files (.dat) go to \Protocol, next to the protocol files.
        /// </summary>
        public int Update_DBList(int DeviceIndex, string Location)
        {
            int RetCode;
            DirectoryInfo Dir = new DirectoryInfo(Location);

            foreach (FileInfo Info in Dir.GetFiles("*.*"))
            {
                if (Info.Extension.Equals(".dat", StringComparison.OrdinalIgnoreCase))
                {
                    TextMessage(Info.Name);
                    byte[] Data = File.ReadAllBytes(Info.FullName);
                    RetCode = Upload_Dir(DeviceIndex, @"\Protocol", Info.Name, Data);
                    if (RetCode != 0)
                        return RetCode;
                }
            }
            return 0;
        }

        /// <summary>
        /// Joins folder and name with a backslash and uploads the whole buffer.
        /// </summary>
        public int Upload_Dir(int DeviceIndex, string DestPath, string FileName, byte[] Data)
        {
            return UploadFile(DeviceIndex, DestPath + "\\" + FileName, Data, Data.Length);
        }

        /// <summary>
        /// Picks LANG.* in any letter case and files whose extension is exactly ".fnt"
        /// (case-sensitive compare), uploading each to \Language under its own name.
        /// </summary>
        public int Update_Language(int DeviceIndex, string Location)
        {
            int RetCode;
            DirectoryInfo Dir = new DirectoryInfo(Location);

            foreach (FileInfo Info in Dir.GetFiles("*.*"))
            {
                if (Path.GetFileNameWithoutExtension(Info.Name).Equals("LANG", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(Info.Name).Equals(".fnt"))
                {
                    TextMessage(Info.Name);
                    RetCode = Upload_Language(DeviceIndex, Info.FullName);
                    if (RetCode != 0)
                        return RetCode;
                }
            }
            return 0;
        }

        /// <summary>
        /// Picks DLOG.* files and uploads them to \Language just like language files.
        /// </summary>
        public int Update_Datalogging(int DeviceIndex, string Location)
        {
            int RetCode;
            DirectoryInfo Dir = new DirectoryInfo(Location);

            foreach (FileInfo Info in Dir.GetFiles("*.*"))
            {
                if (Path.GetFileNameWithoutExtension(Info.Name).Equals("DLOG", StringComparison.OrdinalIgnoreCase))
                {
                    TextMessage(Info.Name);
                    RetCode = Upload_Language(DeviceIndex, Info.FullName);
                    if (RetCode != 0)
                        return RetCode;
                }
            }
            return 0;
        }

        /// <summary>
        /// Every overload ends here. The destination is \Language\ plus the file-name part of
        /// FileName, so a full local path keeps only its last segment.
        /// </summary>
        public int Upload_Language(int DeviceIndex, byte[] Data, string FileName)
        {
            return UploadFile(DeviceIndex, "\\Language\\" + Path.GetFileName(FileName), Data, Data.Length);
        }

        public int Upload_Language(int DeviceIndex, MemoryStream M, string FileName)
        {
            return Upload_Language(DeviceIndex, M.ToArray(), FileName);
        }

        public int Upload_Language(int DeviceIndex, string FileName)
        {
            byte[] Data = File.ReadAllBytes(FileName);
            return Upload_Language(DeviceIndex, Data, FileName);
        }

        /// <summary>
        /// Uploads a local file under the fixed name LANG.&lt;EXT&gt;, e.g. EXT "it" gives
        /// \Language\LANG.it.
        /// </summary>
        public int Upload_Language(int DeviceIndex, string FileName, string EXT)
        {
            byte[] Data = File.ReadAllBytes(FileName);
            return Upload_Language(DeviceIndex, Data, "LANG." + EXT);
        }

        public int Upload_Datalogging_Language(int DeviceIndex, string FileName, string EXT)
        {
            byte[] Data = File.ReadAllBytes(FileName);
            return Upload_Language(DeviceIndex, Data, "DLOG." + EXT);
        }

        /// <summary>
        /// Redraws the bitmap into 16-bit RGB565 and flips it vertically (a 180° turn plus a
        /// horizontal flip). It saves the result as BMP and uploads the bytes to
        /// IMG\&lt;FileName&gt;. The caller keeps ownership of LoadedBitmap; only the converted
        /// copy is disposed here.
        /// </summary>
        public int Upload_Image(int DeviceIndex, Bitmap LoadedBitmap, string FileName)
        {
            Bitmap Converted = new Bitmap(LoadedBitmap.Width, LoadedBitmap.Height, PixelFormat.Format16bppRgb565);
            MemoryStream Stream;

            using (Graphics G = Graphics.FromImage(Converted))
            {
                G.DrawImage(LoadedBitmap, new Rectangle(0, 0, LoadedBitmap.Width, LoadedBitmap.Height));
            }
            Converted.RotateFlip(RotateFlipType.Rotate180FlipX);

            Stream = new MemoryStream();
            Converted.Save(Stream, ImageFormat.Bmp);
            Converted.Dispose();
            return UploadFile(DeviceIndex, "IMG\\" + FileName, Stream.ToArray(), (int)Stream.Length);
        }

        /// <summary>
        /// Loads the image from disk and disposes it after the upload; the device name is only the
        /// file-name part of the path.
        /// </summary>
        public int Upload_Image(int DeviceIndex, string FileName)
        {
            using (Bitmap LoadedBitmap = new Bitmap(FileName))
                return Upload_Image(DeviceIndex, LoadedBitmap, Path.GetFileName(FileName));
        }

        public int Upload_Image(int DeviceIndex, Stream StreamName, string FileName)
        {
            using (Bitmap LoadedBitmap = new Bitmap(StreamName))
                return Upload_Image(DeviceIndex, LoadedBitmap, Path.GetFileName(FileName));
        }

        /// <summary>
        /// Uploads the buffer to UNIQUE.TMP in the device temp folder.
        /// </summary>
        public int Upload_Unique(int DeviceIndex, byte[] Data)
        {
            int RetCode = UploadFile(DeviceIndex, __PWGIIITEMPDIR__ + "\\UNIQUE.TMP", Data, Data.Length);
            if (RetCode != 0)
                return RetCode;
            return 0;
        }

        /// <summary>
        /// Reads UNIQUE.BIN from the device data folder into Data.
        /// </summary>
        public int Download_Unique(int DeviceIndex, ref byte[] Data)
        {
            int RetCode = DownloadFile(DeviceIndex, __PWGIIIDATADIR__ + "\\UNIQUE.BIN", ref Data);
            if (RetCode != 0)
                return RetCode;
            return 0;
        }

        /// <summary>
        /// Opens the file to learn its 24-bit length and reads it in 4096-byte blocks into a new
        /// array; e.g. 9000 bytes arrive as 4096, 4096 and 808. The close call carries the CRC32 of
        /// the received bytes, and its result is returned like any other step. A zero-length file
        /// skips the loop but is still closed. After an error Data may hold a partly filled array.
        /// </summary>
        public int DownloadFile(int DeviceIndex, string FileName, ref byte[] Data)
        {
            int RetCode, BlockSize, Offset;
            int FileLength = 0;

            RetCode = Open_Read_File(DeviceIndex, FileName, ref FileLength);
            if (RetCode != 0)
                return RetCode;

            ProgressMessage(PROGRESS_MESSAGE.START, FileLength);
            Data = new byte[FileLength];
            BlockSize = IO_SIZE;
            Offset = 0;
            while (Offset < FileLength)
            {
                if (Offset + BlockSize > FileLength)
                    BlockSize = FileLength - Offset;

                RetCode = Read_File(DeviceIndex, Data, Offset, BlockSize);
                if (RetCode != 0)
                    return RetCode;

                Offset += BlockSize;
                ProgressMessage(PROGRESS_MESSAGE.STEP, Offset);
            }

            ulong Crc32 = new CRC32().Calculate(Data);
            RetCode = Close_Read_File(DeviceIndex, Crc32);
            if (RetCode != 0)
                return RetCode;

            ProgressMessage(PROGRESS_MESSAGE.END);
            return 0;
        }

        /// <summary>
        /// Opens a write of Length bytes and sends 4096-byte blocks. The destination name and the
        /// CRC32 are given only at close, so the device learns the target path last. The 24-bit
        /// size field caps Length at 16777215. The CRC covers all of Data, which matches the bytes
        /// sent because every caller here passes Data.Length.
        /// </summary>
        public int UploadFile(int DeviceIndex, string FileName, byte[] Data, int Length)
        {
            int RetCode;

            RetCode = Open_Write_File(DeviceIndex, Length);
            if (RetCode != 0)
                return RetCode;

            ProgressMessage(PROGRESS_MESSAGE.START, Length);
            int BlockSize = IO_SIZE;
            int Offset = 0;
            while (Offset < Length)
            {
                if (Offset + BlockSize > Length)
                    BlockSize = Length - Offset;

                RetCode = Write_File(DeviceIndex, Data, Offset, BlockSize);
                if (RetCode != 0)
                    return RetCode;

                Offset += BlockSize;
                ProgressMessage(PROGRESS_MESSAGE.STEP, Offset);
            }

            ulong Crc32 = new CRC32().Calculate(Data);
            RetCode = Close_Write_File(DeviceIndex, FileName, Crc32);
            if (RetCode != 0)
                return RetCode;

            ProgressMessage(PROGRESS_MESSAGE.END);
            return 0;
        }

        /// <summary>
        /// Collects into the dictionary only, keeping every directory.
        /// </summary>
        public bool BackupFilesForRecovery(int DeviceIndex, string ThisDir, List<s_FILEDESC> FileList, Dictionary<string, byte[]> files)
        {
            return BackupFilesForRecovery(DeviceIndex, ThisDir, FileList, files, false, false, "");
        }

        /// <summary>
        /// Walks a device listing recursively. Type 0 entries are listed with View_Dir and
        /// descended into. Type 1 entries are downloaded, then either written under root on disk
        /// (counting num_file_to_backup) or added to files keyed by device path. With
        /// checkDirectoryToBackup, every directory at every level must pass IsADirectoryToBackup.
        /// The first failed listing or download returns false and leaves what was saved so far.
        /// </summary>
        public bool BackupFilesForRecovery(int DeviceIndex, string ThisDir, List<s_FILEDESC> FileList, Dictionary<string, byte[]> files, bool saveFileOnDisk, bool checkDirectoryToBackup, string root)
        {
            // At the root the prefix is empty, so top-level paths are bare names such as User;
            // deeper ones join with a backslash, e.g. User\User.dat.
            if (ThisDir == DeviceRoot())
            {
                ThisDir = "";
                if (saveFileOnDisk)
                    Directory.CreateDirectory(root);
            }
            else
            {
                ThisDir += "\\";
            }

            foreach (s_FILEDESC Desc in FileList)
            {
                string Name = Desc.Name;
                // Names may carry a NUL terminator; only the text before it is compared with "."
                // and "..".
                Name = Name.Split(new char[1])[0];
                if (Name == "." || Name == "..")
                    continue;

                string FullPath = ThisDir + Desc.Name;
                if (Desc.Type == 0)
                {
                    if (!checkDirectoryToBackup || IsADirectoryToBackup(Desc.Name))
                    {
                        // Skips any entry whose path would resolve outside root, for example a
                        // name containing "..", so a device name cannot place folders or files
                        // elsewhere on disk.
                        if (saveFileOnDisk && !IsPathInsideFolder(root, Path.Combine(root, FullPath)))
                            continue;

                        List<s_FILEDESC> SubList = new List<s_FILEDESC>();
                        if (View_Dir(DeviceIndex, FullPath, ref SubList) == 0)
                        {
                            if (saveFileOnDisk)
                                Directory.CreateDirectory(Path.Combine(root, FullPath));
                            if (!BackupFilesForRecovery(DeviceIndex, FullPath, SubList, files, saveFileOnDisk, checkDirectoryToBackup, root))
                                return false;
                        }
                        else
                            return false;
                    }
                }
                else if (Desc.Type == 1)
                {
                    try
                    {
                        if (saveFileOnDisk && !IsPathInsideFolder(root, Path.Combine(root, FullPath)))
                            continue;

                        byte[] Data = null;
                        if (DownloadFile(DeviceIndex, FullPath, ref Data) == 0)
                        {
                            if (saveFileOnDisk)
                            {
                                File.WriteAllBytes(Path.Combine(root, FullPath), Data);
                                num_file_to_backup++;
                            }
                            else
                            {
                                // A duplicate key makes Add throw, and the catch turns that into
                                // false.
                                files.Add(FullPath, Data);
                            }
                        }
                        else
                            return false;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Resolves both paths to absolute form and compares them case-insensitively. A separator
        /// is appended to the folder so that a sibling such as SN10 does not count as inside SN1.
        /// An empty folder stands for the current directory. Example: folder SN1 and path
        /// SN1\User\..\..\x resolve outside SN1, giving false.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts database, user, data, img and language in any letter case.
        /// </summary>
        private bool IsADirectoryToBackup(string dirName)
        {
            bool toBackup = false;
            if (dirName.ToLower() == "database" || dirName.ToLower() == "user" || dirName.ToLower() == "data" || dirName.ToLower() == "img" || dirName.ToLower() == "language")
                toBackup = true;
            return toBackup;
        }

        /// <summary>
        /// Restores a backup folder over HID; true only when every upload returned 0.
        /// </summary>
        public bool RestoreFilesForRecoveryFromDirectory(int DeviceIndex, string location)
        {
            return RestoreFilesOnDeviceHID(DeviceIndex, location, location) == 0;
        }

        /// <summary>
        /// Uploads each collected file back under the device path it was stored with.
        /// </summary>
        public void RestoreFilesForRecovery(int DeviceIndex, Dictionary<string, byte[]> files)
        {
            foreach (KeyValuePair<string, byte[]> File in files)
            {
                UploadFile(DeviceIndex, File.Key, File.Value, File.Value.Length);
            }
        }

        /// <summary>
        /// Same block transfer as UploadFile, but closed with USB_CRYPT_CLOSE_WRITE, which carries
        /// the name and the CRC32.
        /// </summary>
        public int UploadAndCryptFile(int DeviceIndex, string FileName, byte[] Data, int Length)
        {
            int RetCode;

            RetCode = Open_Write_File(DeviceIndex, Length);
            if (RetCode != 0)
                return RetCode;

            ProgressMessage(PROGRESS_MESSAGE.START, Length);
            int BlockSize = IO_SIZE;
            int Offset = 0;
            while (Offset < Length)
            {
                if (Offset + BlockSize > Length)
                    BlockSize = Length - Offset;

                RetCode = Write_File(DeviceIndex, Data, Offset, BlockSize);
                if (RetCode != 0)
                    return RetCode;

                Offset += BlockSize;
                ProgressMessage(PROGRESS_MESSAGE.STEP, Offset);
            }

            ulong Crc32 = new CRC32().Calculate(Data);
            RetCode = Close_Crypt_Write_File(DeviceIndex, FileName, Crc32);
            if (RetCode != 0)
                return RetCode;

            ProgressMessage(PROGRESS_MESSAGE.END);
            return 0;
        }

        /// <summary>
        /// Sends a buffer with no file name. Instead of a file close, Get_DBRecord_fromFile passes
        /// the CRC32 and fills Rule with a 68-byte record from the reply.
        /// </summary>
        public int UploadRamFile(int DeviceIndex, byte[] Data, int Length, ref byte[] Rule)
        {
            int RetCode;

            RetCode = Open_Write_File(DeviceIndex, Length);
            if (RetCode != 0)
                return RetCode;

            ProgressMessage(PROGRESS_MESSAGE.START, Length);
            int BlockSize = IO_SIZE;
            int Offset = 0;
            while (Offset < Length)
            {
                if (Offset + BlockSize > Length)
                    BlockSize = Length - Offset;

                RetCode = Write_File(DeviceIndex, Data, Offset, BlockSize);
                if (RetCode != 0)
                    return RetCode;

                Offset += BlockSize;
                ProgressMessage(PROGRESS_MESSAGE.STEP, Offset);
            }

            ulong Crc32 = new CRC32().Calculate(Data);
            RetCode = Get_DBRecord_fromFile(DeviceIndex, ref Rule, Crc32);
            if (RetCode != 0)
                return RetCode;

            ProgressMessage(PROGRESS_MESSAGE.END);
            return 0;
        }

        /// <summary>
        /// Reads Length bytes of a section in 4096-byte blocks. The caller supplies the length, and
        /// no close or CRC step follows.
        /// </summary>
        public int DownloadSection(int DeviceIndex, int Section, int Length, ref byte[] Data)
        {
            int RetCode;

            RetCode = Open_Read_Section(DeviceIndex, Section);
            if (RetCode != 0)
                return RetCode;

            Data = new byte[Length];
            ProgressMessage(PROGRESS_MESSAGE.START, Length);
            int BlockSize = IO_SIZE;
            int Offset = 0;
            while (Offset < Length)
            {
                if (Offset + BlockSize > Length)
                    BlockSize = Length - Offset;

                RetCode = Read_Section(DeviceIndex, Section, Data, Offset, BlockSize);
                if (RetCode != 0)
                    return RetCode;

                Offset += BlockSize;
                ProgressMessage(PROGRESS_MESSAGE.STEP, Offset);
            }
            ProgressMessage(PROGRESS_MESSAGE.END);
            return 0;
        }

        /// <summary>
        /// Opens the section with its total length, writes 4096-byte blocks and closes with the
        /// CRC32 of the whole Data array.
        /// </summary>
        public int UploadSection(int DeviceIndex, int Section, byte[] Data, int Length)
        {
            int RetCode;

            RetCode = Open_Write_Section(DeviceIndex, Section, Length);
            if (RetCode != 0)
                return RetCode;

            ProgressMessage(PROGRESS_MESSAGE.START, Length);
            int BlockSize = IO_SIZE;
            int Offset = 0;
            while (Offset < Length)
            {
                if (Offset + BlockSize > Length)
                    BlockSize = Length - Offset;

                RetCode = Write_Section(DeviceIndex, Section, Data, Offset, BlockSize);
                if (RetCode != 0)
                    return RetCode;

                Offset += BlockSize;
                ProgressMessage(PROGRESS_MESSAGE.STEP, Offset);
            }

            ulong Crc32 = new CRC32().Calculate(Data);
            RetCode = Close_Write_Section(DeviceIndex, Section, Crc32);
            if (RetCode != 0)
                return RetCode;

            ProgressMessage(PROGRESS_MESSAGE.END);
            return 0;
        }

        /// <summary>
        /// Reads the identification reply, whose payload starts at Answer[4]. Type and Contracts
        /// are built from two bytes each but cast through byte, so only the low bytes Answer[5] and
        /// Answer[7] survive. OwnerID is 5 ASCII bytes and Locked one byte. SN is 8 bytes shown as
        /// 16 hex digits, e.g. 0A 1B ... becomes "0A1B...".
        /// </summary>
        public int Get_Identification(int DeviceIndex, ref s_DEVICE_INFO DeviceInfo)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            // Request layout shared by every command: ID, a big-endian length counting the command
            // byte and its parameters, the command byte, the parameters, then the checksum.
            // USB_COMMAND later inserts the phase byte and recomputes the checksum.
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_GET_IDENTIFICATION;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode != 0)
                return RetCode;

            int Type = Answer[4];
            Type <<= 8;
            Type |= Answer[5];
            DeviceInfo.Type = (DEV_TYPE)(byte)Type;

            int Contracts = Answer[6];
            Contracts <<= 8;
            Contracts |= Answer[7];
            DeviceInfo.Contracts = (CONTRACTS)(byte)Contracts;

            DeviceInfo.OwnerID = Encoding.ASCII.GetString(Answer, 8, 5);
            DeviceInfo.Locked = Answer[13];
            DeviceInfo.SN = BitConverter.ToString(Answer, 14, 8).Replace("-", string.Empty);
            return 0;
        }

        /// <summary>
        /// Byte sum modulo 256 of the first len bytes, e.g. 10 00 01 10 gives 0x21.
        /// </summary>
        private byte CommandCks(byte[] buf, int len)
        {
            byte Cks = 0;
            for (int i = 0; i < len; i++)
                Cks += buf[i];
            return Cks;
        }

        /// <summary>
        /// Takes only the mode from the version reply and drops the version fields.
        /// </summary>
        public int Get_Mode(int DeviceIndex, ref byte Mode)
        {
            s_DEVICE_VER DeviceVersion = new s_DEVICE_VER();
            return Get_HwFw_Version(DeviceIndex, ref DeviceVersion, ref Mode);
        }

        public int Get_Device_Version(int DeviceIndex, ref s_DEVICE_VER DeviceVersion)
        {
            byte Mode = 0;
            return Get_HwFw_Version(DeviceIndex, ref DeviceVersion, ref Mode);
        }

        /// <summary>
        /// Reply payload: mode at Answer[4], then hardware and software versions as big-endian
        /// 16-bit values at 5-6 and 7-8. A successful read waits 1 s before returning.
        /// </summary>
        private int Get_HwFw_Version(int DeviceIndex, ref s_DEVICE_VER DeviceVersion, ref byte Mode)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_GET_HWSW_VERSION;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 10000);
            if (RetCode == 0)
            {
                Thread.Sleep(1000);
                Mode = Answer[4];
                DeviceVersion.HW = (ushort)((Answer[5] << 8) + Answer[6]);
                DeviceVersion.SW = (ushort)((Answer[7] << 8) + Answer[8]);
            }
            return RetCode;
        }

        /// <summary>
        /// Turns four big-endian bytes into an unsigned decimal string, e.g. 00 00 01 02 gives
        /// "258"; the string is left unchanged on error.
        /// </summary>
        public int Get_FileSytem_Version(int DeviceIndex, ref string fileSytemVersion)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_GET_FILE_SYSTEM_VERSION;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
            {
                Thread.Sleep(1000);
                uint Version = ((uint)Answer[4] << 24) + ((uint)Answer[5] << 16) + ((uint)Answer[6] << 8) + Answer[7];
                fileSytemVersion = Version.ToString();
            }
            return RetCode;
        }

        /// <summary>
        /// Eight ASCII bytes from Answer[4]; left unchanged on error.
        /// </summary>
        public int Get_NAND_Version(int DeviceIndex, ref string nandVersion)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_GET_NAND_VERSION;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
            {
                Thread.Sleep(1000);
                nandVersion = Encoding.ASCII.GetString(Answer, 4, 8);
            }
            return RetCode;
        }

        /// <summary>
        /// IsFormatted gets Answer[4]; UpgradeDevice treats 0x01 as formatted.
        /// </summary>
        public int Is_File_System_Formatted(int DeviceIndex, ref byte IsFormatted)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_IS_FILE_SYSTEM_FORMATTED;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
                IsFormatted = Answer[4];
            return RetCode;
        }

        /// <summary>
        /// Uses a 600 ms reply timeout.
        /// </summary>
        public int Test_Vector(int DeviceIndex)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_TEST_VECTOR;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 600);
        }

        /// <summary>
        /// Builds multi-line text only for a known device type; Contracts is shown for every type
        /// except DEVICE_MASTER. Versions print as four hex digits with a dot after the second,
        /// e.g. 0x0102 gives 01.02. LOC is used without a null check, so SetTranslate must have
        /// been called first.
        /// </summary>
        public string DeviceInfo(s_DEVICE myDevice)
        {
            string Text = "";

            if (!myDevice.Info.Type.Equals(DEV_TYPE.DEVICE_UNKNOWN))
            {
                Text = LOC.GetString("IDS_TYPE") + ": " + Common.GetEnumDescriptionFromValue(myDevice.Info.Type) + Environment.NewLine;
                if (myDevice.Info.Type != DEV_TYPE.DEVICE_MASTER)
                    Text = Text + LOC.GetString("IDS_VEHICLES") + ": " + Common.GetEnumDescriptionFromValue(myDevice.Info.Contracts) + Environment.NewLine;
                Text = Text + "ID: " + myDevice.Info.OwnerID + Environment.NewLine;
                Text = Text + "SN: " + myDevice.Info.SN + Environment.NewLine;
                Text = Text + "HW: " + string.Format("{0:X4}", myDevice.Version.HW).Insert(2, ".") + Environment.NewLine;
                Text = Text + "FW: " + string.Format("{0:X4}", myDevice.Version.SW).Insert(2, ".");
            }
            return Text;
        }

        /// <summary>
        /// Requests a session change with a 3 s timeout. For mode 0x00 it returns 0 whatever the
        /// reply, so Start_Boot goes on to re-enumerate even if the answer failed.
        /// </summary>
        public int Change_Session(int DeviceIndex, byte Mode)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x02;
            Cmd[Len++] = USB_CHANGE_SESSION;
            Cmd[Len++] = Mode;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 3000);
            if (Mode == 0x00)
                return 0;
            return RetCode;
        }

        /// <summary>
        /// Eight bytes from Answer[4] shown as 16 hex digits without separators.
        /// </summary>
        public int Get_Serial_Number(int DeviceIndex, ref string SerialNumber)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_GET_SERIAL_NUMBER;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
                SerialNumber = BitConverter.ToString(Answer, 4, 8).Replace("-", "");
            return RetCode;
        }

        /// <summary>
        /// Has the device build the log file that Download_Log reads next.
        /// </summary>
        private int Prepare_LOG(int DeviceIndex)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_PREPARE_LOG;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Prepares the log, then downloads log.bin from the device temp folder.
        /// </summary>
        public int Download_Log(int DeviceIndex, ref byte[] Data)
        {
            int RetCode;

            RetCode = Prepare_LOG(DeviceIndex);
            if (RetCode != 0)
                return RetCode;

            RetCode = DownloadFile(DeviceIndex, __PWGIIITEMPDIR__ + "\\log.bin", ref Data);
            if (RetCode != 0)
                return RetCode;

            return 0;
        }

        /// <summary>
        /// Flag 0 is sent before Download_Backup reads backup.tmp; flag 1 is sent after
        /// Upload_Backup has written it.
        /// </summary>
        private int Prepare_Backup(int DeviceIndex, byte Flag)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x02;
            Cmd[Len++] = USB_BACKUP;
            Cmd[Len++] = Flag;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Prepares, reads, then deletes backup.tmp on the device; the first failing step's code is
        /// returned.
        /// </summary>
        public int Download_Backup(int DeviceIndex, ref byte[] Data)
        {
            int RetCode;
            string FileName = __PWGIIITEMPDIR__ + "\\backup.tmp";

            RetCode = Prepare_Backup(DeviceIndex, 0);
            if (RetCode != 0)
                return RetCode;

            RetCode = DownloadFile(DeviceIndex, FileName, ref Data);
            if (RetCode != 0)
                return RetCode;

            RetCode = Delete_File(DeviceIndex, FileName);
            if (RetCode != 0)
                return RetCode;

            return 0;
        }

        /// <summary>
        /// Writes a local file to the device as backup.tmp, sends the flag-1 backup command, then
        /// deletes the temporary file.
        /// </summary>
        public int Upload_Backup(int DeviceIndex, string FileName)
        {
            int RetCode;
            string DeviceFileName = __PWGIIITEMPDIR__ + "\\backup.tmp";
            byte[] Data = File.ReadAllBytes(FileName);

            RetCode = UploadFile(DeviceIndex, DeviceFileName, Data, Data.Length);
            if (RetCode != 0)
                return RetCode;

            RetCode = Prepare_Backup(DeviceIndex, 1);
            if (RetCode != 0)
                return RetCode;

            RetCode = Delete_File(DeviceIndex, DeviceFileName);
            if (RetCode != 0)
                return RetCode;

            return 0;
        }

        /// <summary>
        /// Sends Size raw bytes in a single frame; the length field counts them plus the command
        /// byte. The frame is Size + 5 bytes in an 8192-byte buffer, so Size can be at most 8187.
        /// </summary>
        public int Upload_CFG(int DeviceIndex, byte[] Data, int Size)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;
            int DataLength = Size + 1;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_UPLOAD_CFG;
            Array.Copy(Data, 0, Cmd, Len, Size);
            Len += Size;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Sub-command 0: the reply holds the credit count as a big-endian 16-bit value at
        /// Answer[4].
        /// </summary>
        public int Credits_Request(int DeviceIndex, ref int Credits)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x02;
            Cmd[Len++] = USB_CREDITS_MANAGEMENT;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
            {
                Credits = Answer[4];
                Credits <<= 8;
                Credits |= Answer[5];
            }
            return RetCode;
        }

        /// <summary>
        /// Sub-command 1: the reply holds a 256-byte seed from Answer[4].
        /// </summary>
        public int Credits_Seed(int DeviceIndex, ref byte[] bufSeed)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x02;
            Cmd[Len++] = USB_CREDITS_MANAGEMENT;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
            {
                bufSeed = new byte[CREDITS_SIZE];
                Array.Copy(Answer, 4, bufSeed, 0, CREDITS_SIZE);
            }
            return RetCode;
        }

        /// <summary>
        /// Sub-command 2 sends exactly 256 bytes from Data; the length field is 258 for the command
        /// byte, the sub-command and the block.
        /// </summary>
        public int Credits_Charge(int DeviceIndex, byte[] Data)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            DataLength = CREDITS_SIZE + 2;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_CREDITS_MANAGEMENT;
            Cmd[Len++] = 0x02;
            Array.Copy(Data, 0, Cmd, Len, CREDITS_SIZE);
            Len += CREDITS_SIZE;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Sub-command 1: the reply holds a big-endian 32-bit seed at Answer[4] to Answer[7].
        /// </summary>
        public int Get_Unlock_Seed(int DeviceIndex, ref uint Seed)
        {
            int i, Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x02;
            Cmd[Len++] = USB_UNLOCK_SYRIMEX;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
            {
                Seed = 0;
                for (i = 0; i < 4; i++)
                {
                    Seed <<= 8;
                    Seed |= Answer[4 + i];
                }
            }
            return RetCode;
        }

        /// <summary>
        /// Sub-command 2 sends Key big-endian, with a 1 s reply timeout.
        /// </summary>
        public int Unlock_Device(int DeviceIndex, uint Key)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x06;
            Cmd[Len++] = USB_UNLOCK_SYRIMEX;
            Cmd[Len++] = 0x02;
            Cmd[Len++] = (byte)(Key >> 24);
            Cmd[Len++] = (byte)(Key >> 16);
            Cmd[Len++] = (byte)(Key >> 8);
            Cmd[Len++] = (byte)Key;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 1000);
        }

        /// <summary>
        /// 10 s timeout; an END progress message follows whatever the result.
        /// </summary>
        public int Install_Unique(int DeviceIndex)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_INSTALL_UNIQUE;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 10000);
            ProgressMessage(PROGRESS_MESSAGE.END);
            return RetCode;
        }

        /// <summary>
        /// Has the device write report.txt in its temp folder, downloads it and reads each line as
        /// name;CRC;length, skipping lines that start with Report. The CRC and length fields lose
        /// their first two characters and are parsed as hex, e.g. "a.bin;0x1A2B3C4D;0x00000100"
        /// gives length 256. ReportList is cleared only after a successful download.
        /// </summary>
        public int Download_Report(int DeviceIndex, ref List<s_REPORT> ReportList)
        {
            int RetCode;

            RetCode = Create_Report(DeviceIndex);
            if (RetCode != 0)
                return RetCode;

            byte[] Data = null;
            RetCode = DownloadFile(DeviceIndex, __PWGIIITEMPDIR__ + "report.txt", ref Data);
            if (RetCode != 0)
                return RetCode;

            string[] Lines = Encoding.ASCII.GetString(Data).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            ReportList.Clear();
            foreach (string Line in Lines)
            {
                string[] Fields = Line.Split(';');
                if (!Fields[0].StartsWith("Report"))
                {
                    s_REPORT Report = new s_REPORT();
                    Report.FileName = Fields[0];
                    Report.CRC32 = uint.Parse(Fields[1].Substring(2, Fields[1].Length - 2), NumberStyles.HexNumber);
                    Report.Length = uint.Parse(Fields[2].Substring(2, Fields[2].Length - 2), NumberStyles.HexNumber);
                    ReportList.Add(Report);
                }
            }
            return 0;
        }

        public int Create_Report(int DeviceIndex)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_CREATE_REPORT;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Sends the first three bytes of PrtNum, so the array needs at least three.
        /// </summary>
        public int Install_Protocol(int DeviceIndex, byte[] PrtNum)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x04;
            Cmd[Len++] = USB_INSTALL_PRT;
            Cmd[Len++] = PrtNum[0];
            Cmd[Len++] = PrtNum[1];
            Cmd[Len++] = PrtNum[2];
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 1000);
        }

        /// <summary>
        /// InstallPrtToConvertSYRIMEX3InMassStorage calls this, then polls for the HID device to
        /// disappear and a drive to appear.
        /// </summary>
        public int Start_Mass_Storage(int DeviceIndex)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_START_MASS_STORAGE;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 1000);
        }

        /// <summary>
        /// Only the low byte of Brightness is sent.
        /// </summary>
        public int Set_Brightness(int DeviceIndex, int Brightness)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x02;
            Cmd[Len++] = USB_SET_BRIGHTNESS;
            Cmd[Len++] = (byte)Brightness;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 1000);
        }

        /// <summary>
        /// Gestione goes out as 1 or 0, followed by TipoGestione.
        /// </summary>
        public int Set_EcuManagement(int DeviceIndex, bool Gestione, byte TipoGestione)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x03;
            Cmd[Len++] = USB_SET_ECU_MANAGEMENT;
            Cmd[Len++] = Convert.ToByte(Gestione);
            Cmd[Len++] = TipoGestione;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 1000);
        }

        /// <summary>
        /// last gets Answer[5].
        /// </summary>
        public int Get_Status(int DeviceIndex, ref byte last)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_GET_STATUS;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
                last = Answer[5];
            return RetCode;
        }

        /// <summary>
        /// Copies 643 bytes from Answer[4] as the seed.
        /// </summary>
        public int Erase_SYRIMEX_GetSeed(int DeviceIndex, ref byte[] Data)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x02;
            Cmd[Len++] = USB_ERASE_SYRIMEX;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
            {
                Data = new byte[643];
                Array.Copy(Answer, 4, Data, 0, 643);
            }
            return RetCode;
        }

        /// <summary>
        /// Sends Key after sub-command 1; the length field is Key.Length + 2, and the whole frame
        /// must fit in 8192 bytes.
        /// </summary>
        public int Erase_SYRIMEX_SendKey(int DeviceIndex, byte[] Key)
        {
            int Len, DataLength, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            DataLength = 2 + Key.Length;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_ERASE_SYRIMEX;
            Cmd[Len++] = 0x01;
            Array.Copy(Key, 0, Cmd, Len, Key.Length);
            Len += Key.Length;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            ProgressMessage(PROGRESS_MESSAGE.END);
            return RetCode;
        }

        /// <summary>
        /// The CRC is read with BitConverter in machine byte order (little-endian on Windows PCs),
        /// unlike the big-endian fields elsewhere; 1 s timeout.
        /// </summary>
        public int File_CRC32(int DeviceIndex, string FileName, ref uint CRC32)
        {
            int Len, DataLength, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;
            int NameLength = FileName.Length;

            DataLength = NameLength + 2;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_FILE_CRC;
            Cmd[Len++] = (byte)NameLength;
            Array.Copy(new UTF8Encoding().GetBytes(FileName), 0, Cmd, Len, NameLength);
            Len += NameLength;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 1000);
            if (RetCode == 0)
                CRC32 = BitConverter.ToUInt32(Answer, 4);
            return RetCode;
        }

        /// <summary>
        /// The name goes as a length byte plus one byte per character. The reply gives a 24-bit
        /// big-endian size, e.g. 00 23 28 is 9000. FileLength is set to 0 on failure.
        /// </summary>
        public int Open_Read_File(int DeviceIndex, string FileName, ref int FileLength)
        {
            int Len, DataLength, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;
            int NameLength = FileName.Length;

            DataLength = NameLength + 2;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_OPEN_FILE_READ;
            Cmd[Len++] = (byte)NameLength;
            Array.Copy(new UTF8Encoding().GetBytes(FileName), 0, Cmd, Len, NameLength);
            Len += NameLength;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 1000);
            if (RetCode == 0)
            {
                FileLength = (Answer[4] << 16) + (Answer[5] << 8) + Answer[6];
                return RetCode;
            }
            FileLength = 0;
            return RetCode;
        }

        /// <summary>
        /// Asks for Size bytes at Offset, as a 24-bit offset and a 16-bit size. Reply byte 4 is a
        /// flag: 0x80 means the block is one byte repeated, sent at Answer[5] and expanded here.
        /// Otherwise the data starts at Answer[6].
        /// </summary>
        public int Read_File(int DeviceIndex, byte[] Data, int Offset, int Size)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x06;
            Cmd[Len++] = USB_READ_FILE_EX;
            Cmd[Len++] = (byte)(Offset >> 16);
            Cmd[Len++] = (byte)(Offset >> 8);
            Cmd[Len++] = (byte)Offset;
            Cmd[Len++] = (byte)(Size >> 8);
            Cmd[Len++] = (byte)Size;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
            {
                if (Answer[4] == 0x80)
                {
                    Array.Copy(Enumerable.Repeat(Answer[5], Size).ToArray(), 0, Data, Offset, Size);
                    return RetCode;
                }
                Array.Copy(Answer, 6, Data, Offset, Size);
            }
            return RetCode;
        }

        /// <summary>
        /// The CRC goes out big-endian; only its low 32 bits are sent.
        /// </summary>
        public int Close_Read_File(int DeviceIndex, ulong CRC32)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x05;
            Cmd[Len++] = USB_CLOSE_FILE_READ;
            Cmd[Len++] = (byte)(CRC32 >> 24);
            Cmd[Len++] = (byte)(CRC32 >> 16);
            Cmd[Len++] = (byte)(CRC32 >> 8);
            Cmd[Len++] = (byte)CRC32;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 1000);
        }

        /// <summary>
        /// Announces a 24-bit length before any block; the name is sent only at close.
        /// </summary>
        public int Open_Write_File(int DeviceIndex, int FileLength)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x04;
            Cmd[Len++] = USB_OPEN_FILE_WRITE;
            Cmd[Len++] = (byte)(FileLength >> 16);
            Cmd[Len++] = (byte)(FileLength >> 8);
            Cmd[Len++] = (byte)FileLength;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Copies the block, and when every byte equals the first, sends only that byte and the
        /// size. Example: a 4096-byte run of 0xFF fits in one report instead of 65. A one-byte
        /// block always takes this path.
        /// </summary>
        public int Write_File(int DeviceIndex, byte[] Data, int Offset, int Size)
        {
            int RetCode;
            byte[] Block = new byte[Size];
            Array.Copy(Data, Offset, Block, 0, Size);

            if (Block.All(x => x == Block[0]))
                RetCode = Write_File_Compressed(DeviceIndex, Block[0], Offset, Size);
            else
                RetCode = Write_File_Standard(DeviceIndex, Block, Offset, Size);
            return RetCode;
        }

        /// <summary>
        /// Flag 0x00 with fill 0xFF marks plain data. The length field counts command, flag, fill,
        /// offset, size and data (Size + 8).
        /// </summary>
        private int Write_File_Standard(int DeviceIndex, byte[] Data, int Offset, int Size)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            DataLength = Size + 8;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_WRITE_FILE_EX;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0xFF;
            Cmd[Len++] = (byte)(Offset >> 16);
            Cmd[Len++] = (byte)(Offset >> 8);
            Cmd[Len++] = (byte)Offset;
            Cmd[Len++] = (byte)(Size >> 8);
            Cmd[Len++] = (byte)Size;
            Array.Copy(Data, 0, Cmd, Len, Size);
            Len += Size;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Flag 0x80 and the fill byte replace the data, so the length field stays at 8 whatever
        /// Size is.
        /// </summary>
        private int Write_File_Compressed(int DeviceIndex, byte Data, int Offset, int Size)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x08;
            Cmd[Len++] = USB_WRITE_FILE_EX;
            Cmd[Len++] = 0x80;
            Cmd[Len++] = Data;
            Cmd[Len++] = (byte)(Offset >> 16);
            Cmd[Len++] = (byte)(Offset >> 8);
            Cmd[Len++] = (byte)Offset;
            Cmd[Len++] = (byte)(Size >> 8);
            Cmd[Len++] = (byte)Size;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Gives the destination name and the big-endian CRC32; 2 s timeout.
        /// </summary>
        public int Close_Write_File(int DeviceIndex, string FileName, ulong CRC32)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;
            int NameLength = FileName.Length;

            DataLength = NameLength + 6;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_CLOSE_FILE_WRITE;
            Cmd[Len++] = (byte)NameLength;
            Array.Copy(new UTF8Encoding().GetBytes(FileName), 0, Cmd, Len, NameLength);
            Len += NameLength;
            Cmd[Len++] = (byte)(CRC32 >> 24);
            Cmd[Len++] = (byte)(CRC32 >> 16);
            Cmd[Len++] = (byte)(CRC32 >> 8);
            Cmd[Len++] = (byte)CRC32;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 2000);
        }

        /// <summary>
        /// Same layout as Close_Write_File, under the USB_CRYPT_CLOSE_WRITE command.
        /// </summary>
        public int Close_Crypt_Write_File(int DeviceIndex, string FileName, ulong CRC32)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;
            int NameLength = FileName.Length;

            DataLength = NameLength + 6;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_CRYPT_CLOSE_WRITE;
            Cmd[Len++] = (byte)NameLength;
            Array.Copy(new UTF8Encoding().GetBytes(FileName), 0, Cmd, Len, NameLength);
            Len += NameLength;
            Cmd[Len++] = (byte)(CRC32 >> 24);
            Cmd[Len++] = (byte)(CRC32 >> 16);
            Cmd[Len++] = (byte)(CRC32 >> 8);
            Cmd[Len++] = (byte)CRC32;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 2000);
        }

        /// <summary>
        /// Only the low length byte is sent, so the name can be at most 253 characters.
        /// </summary>
        public int Delete_File(int DeviceIndex, string FileName)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;
            int NameLength = FileName.Length;

            DataLength = NameLength + 2;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_DELETE_FILE;
            Cmd[Len++] = (byte)NameLength;
            Array.Copy(new UTF8Encoding().GetBytes(FileName), 0, Cmd, Len, NameLength);
            Len += NameLength;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Erases the device file system, then sends an END progress message.
        /// </summary>
        public int Format_NAND(int DeviceIndex)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_FORMAT_NAND;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            ProgressMessage(PROGRESS_MESSAGE.END);
            return RetCode;
        }

        /// <summary>
        /// 10 s timeout, then an END progress message.
        /// </summary>
        public int Delete_UniqueFile(int DeviceIndex)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_DELETE_FILE_UNIQUE;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 10000);
            ProgressMessage(PROGRESS_MESSAGE.END);
            return RetCode;
        }

        /// <summary>
        /// Same single-byte length limit as Delete_File; 10 s timeout.
        /// </summary>
        public int New_Dir(int DeviceIndex, string PathName)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;
            int NameLength = PathName.Length;

            DataLength = NameLength + 2;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_NEW_DIR;
            Cmd[Len++] = (byte)NameLength;
            Array.Copy(new UTF8Encoding().GetBytes(PathName), 0, Cmd, Len, NameLength);
            Len += NameLength;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 10000);
        }

        /// <summary>
        /// Sends the full 16-bit length; 1 s timeout.
        /// </summary>
        public int Delete_Dir(int DeviceIndex, string PathName)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;
            int NameLength = PathName.Length;

            DataLength = NameLength + 2;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_REMOVE_DIR;
            Cmd[Len++] = (byte)NameLength;
            Array.Copy(new UTF8Encoding().GetBytes(PathName), 0, Cmd, Len, NameLength);
            Len += NameLength;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 1000);
        }

        /// <summary>
        /// Two length-prefixed names; their lengths plus 3 must fit in the single length byte that
        /// is sent.
        /// </summary>
        public int Rename_File(int DeviceIndex, string OldName, string NewName)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;
            int OldLength = OldName.Length;
            int NewLength = NewName.Length;

            DataLength = OldLength + NewLength + 3;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_RENAME_FILE;
            Cmd[Len++] = (byte)OldLength;
            Array.Copy(new UTF8Encoding().GetBytes(OldName), 0, Cmd, Len, OldLength);
            Len += OldLength;
            Cmd[Len++] = (byte)NewLength;
            Array.Copy(new UTF8Encoding().GetBytes(NewName), 0, Cmd, Len, NewLength);
            Len += NewLength;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// The reply payload from Answer[4] is a list of entries ended by 0xFF: type byte,
        /// big-endian 32-bit size, name length, ASCII name. Its length is the reply length minus
        /// the status byte. Entries are appended to FileList; existing items stay. Example: 01 00
        /// 00 10 00 05 a.bin FF gives one type-1 entry of 4096 bytes named a.bin.
        /// BackupFilesForRecovery treats type 0 as a directory and type 1 as a file.
        /// </summary>
        public int View_Dir(int DeviceIndex, string PathName, ref List<s_FILEDESC> FileList)
        {
            int Index, i, Len, DataLength, ListLength, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;
            byte[] Entries;
            byte Type;
            int FileSize, NameLength;
            int PathLength = PathName.Length;

            DataLength = PathLength + 2;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_VIEW_DIR;
            Cmd[Len++] = (byte)PathLength;
            Array.Copy(new UTF8Encoding().GetBytes(PathName), 0, Cmd, Len, PathLength);
            Len += PathLength;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
            {
                ListLength = Answer[1];
                ListLength <<= 8;
                ListLength |= Answer[2];
                ListLength--;
                Entries = new byte[ListLength];
                Array.Copy(Answer, 4, Entries, 0, ListLength);

                Index = 0;
                while (true)
                {
                    Type = Entries[Index++];
                    if (Type == 0xFF)
                        break;

                    FileSize = 0;
                    for (i = 0; i < 4; i++)
                    {
                        FileSize <<= 8;
                        FileSize |= Entries[Index++];
                    }
                    NameLength = Entries[Index++];

                    s_FILEDESC Desc = new s_FILEDESC();
                    Desc.Name = Encoding.ASCII.GetString(Entries, Index, NameLength);
                    Desc.Type = Type;
                    Desc.Size = FileSize;
                    FileList.Add(Desc);
                    Index += NameLength;
                }
            }
            return RetCode;
        }

        /// <summary>
        /// Returns 0 when the device reports the folder plus name as present; FilesHaveBeenCopied
        /// and Update_Test read any other code as missing.
        /// </summary>
        public int File_Exist(int DeviceIndex, string PathName, string Name)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            DataLength = 3 + PathName.Length + Name.Length;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_FILE_EXIST;
            Cmd[Len++] = (byte)PathName.Length;
            Array.Copy(new UTF8Encoding().GetBytes(PathName), 0, Cmd, Len, PathName.Length);
            Len += PathName.Length;
            Cmd[Len++] = (byte)Name.Length;
            Array.Copy(new UTF8Encoding().GetBytes(Name), 0, Cmd, Len, Name.Length);
            Len += Name.Length;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Size goes as 24 bits; the reply holds a 68-byte record at Answer[4].
        /// </summary>
        public int Get_DBRecord(int DeviceIndex, int Size, ref byte[] Rule)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x04;
            Cmd[Len++] = USB_GET_DB;
            Cmd[Len++] = (byte)(Size >> 16);
            Cmd[Len++] = (byte)(Size >> 8);
            Cmd[Len++] = (byte)Size;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode != 0)
                return RetCode;

            Rule = new byte[68];
            Array.Copy(Answer, 4, Rule, 0, 68);
            return RetCode;
        }

        /// <summary>
        /// 5 s timeout; Rule is replaced only on success.
        /// </summary>
        public int Get_DBRecord_fromFile(int DeviceIndex, ref byte[] Rule, ulong Crc32)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x05;
            Cmd[Len++] = USB_GET_DB_FILE;
            Cmd[Len++] = (byte)(Crc32 >> 24);
            Cmd[Len++] = (byte)(Crc32 >> 16);
            Cmd[Len++] = (byte)(Crc32 >> 8);
            Cmd[Len++] = (byte)Crc32;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 5000);
            if (RetCode == 0)
            {
                Rule = new byte[68];
                Array.Copy(Answer, 4, Rule, 0, 68);
            }
            return RetCode;
        }

        public int Open_Unique(int DeviceIndex)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_OPEN_UNIQUE;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// The section count is big-endian at Answer[16] and Answer[17], which is offset 12 of the
        /// copied block. Data gets count + 1 records of 16 bytes from Answer[4], e.g. 3 sections
        /// give 64 bytes.
        /// </summary>
        public int Read_Header(int DeviceIndex, ref byte[] Data)
        {
            int Len, Sections, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_SECTION_GET_INDEX;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
            {
                Sections = Answer[16];
                Sections <<= 8;
                Sections |= Answer[17];
                Data = new byte[(Sections + 1) * 16];
                Array.Copy(Answer, 4, Data, 0, Data.Length);
            }
            return RetCode;
        }

        /// <summary>
        /// Section number as one byte; 1 s timeout.
        /// </summary>
        public int Open_Read_Section(int DeviceIndex, int section)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x02;
            Cmd[Len++] = USB_OPEN_SECTION_READ;
            Cmd[Len++] = (byte)section;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 1000);
        }

        /// <summary>
        /// Same reply handling as Read_File, with the section number before the offset; the length
        /// field is 7.
        /// </summary>
        public int Read_Section(int DeviceIndex, int Section, byte[] Data, int Offset, int Size)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x07;
            Cmd[Len++] = USB_READ_SECTION_EX;
            Cmd[Len++] = (byte)Section;
            Cmd[Len++] = (byte)(Offset >> 16);
            Cmd[Len++] = (byte)(Offset >> 8);
            Cmd[Len++] = (byte)Offset;
            Cmd[Len++] = (byte)(Size >> 8);
            Cmd[Len++] = (byte)Size;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
            {
                if (Answer[4] == 0x80)
                {
                    Array.Copy(Enumerable.Repeat(Answer[5], Size).ToArray(), 0, Data, Offset, Size);
                    return RetCode;
                }
                Array.Copy(Answer, 6, Data, Offset, Size);
            }
            return RetCode;
        }

        /// <summary>
        /// Reply: text length at Answer[4], UTF-8 text from Answer[5].
        /// </summary>
        public int Read_Description(int DeviceIndex, int Section, ref string Description)
        {
            int Len, TextLength, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x02;
            Cmd[Len++] = USB_SECTION_GET_DESC;
            Cmd[Len++] = (byte)Section;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
            {
                TextLength = Answer[4];
                byte[] Text = new byte[TextLength];
                Array.Copy(Answer, 5, Text, 0, TextLength);
                Description = Encoding.UTF8.GetString(Text);
            }
            return RetCode;
        }

        /// <summary>
        /// Section byte plus a 24-bit total length.
        /// </summary>
        public int Open_Write_Section(int DeviceIndex, int Section, int Length)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x05;
            Cmd[Len++] = USB_OPEN_SECTION_WRITE;
            Cmd[Len++] = (byte)Section;
            Cmd[Len++] = (byte)(Length >> 16);
            Cmd[Len++] = (byte)(Length >> 8);
            Cmd[Len++] = (byte)Length;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Same run test as Write_File; Data[Offset] is the first byte of the block.
        /// </summary>
        public int Write_Section(int DeviceIndex, int Section, byte[] Data, int Offset, int Size)
        {
            int RetCode;
            byte[] locData = new byte[Size];
            Array.Copy(Data, Offset, locData, 0, Size);

            if (locData.All(x => x == locData[0]))
                RetCode = Write_Section_Compressed(DeviceIndex, Section, Data[Offset], Offset, Size);
            else
                RetCode = Write_Section_Standard(DeviceIndex, Section, Data, Offset, Size);
            return RetCode;
        }

        /// <summary>
        /// Copies straight from Data at Offset. The length field, Size + 9, adds the section byte
        /// to the file-write layout.
        /// </summary>
        private int Write_Section_Standard(int DeviceIndex, int Section, byte[] Data, int Offset, int Size)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            DataLength = Size + 9;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_WRITE_SECTION_EX;
            Cmd[Len++] = (byte)Section;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0xFF;
            Cmd[Len++] = (byte)(Offset >> 16);
            Cmd[Len++] = (byte)(Offset >> 8);
            Cmd[Len++] = (byte)Offset;
            Cmd[Len++] = (byte)(Size >> 8);
            Cmd[Len++] = (byte)Size;
            Array.Copy(Data, Offset, Cmd, Len, Size);
            Len += Size;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// The length field stays at 9: command, section, flag, fill, offset and size.
        /// </summary>
        private int Write_Section_Compressed(int DeviceIndex, int Section, byte Data, int Offset, int Size)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x09;
            Cmd[Len++] = USB_WRITE_SECTION_EX;
            Cmd[Len++] = (byte)Section;
            Cmd[Len++] = 0x80;
            Cmd[Len++] = Data;
            Cmd[Len++] = (byte)(Offset >> 16);
            Cmd[Len++] = (byte)(Offset >> 8);
            Cmd[Len++] = (byte)Offset;
            Cmd[Len++] = (byte)(Size >> 8);
            Cmd[Len++] = (byte)Size;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Section byte plus the big-endian CRC32; 1 s timeout.
        /// </summary>
        public int Close_Write_Section(int DeviceIndex, int Section, ulong CRC32)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x06;
            Cmd[Len++] = USB_CLOSE_SECTION_WRITE;
            Cmd[Len++] = (byte)Section;
            Cmd[Len++] = (byte)(CRC32 >> 24);
            Cmd[Len++] = (byte)(CRC32 >> 16);
            Cmd[Len++] = (byte)(CRC32 >> 8);
            Cmd[Len++] = (byte)CRC32;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 1000);
        }

        public int Close_Unique(int DeviceIndex)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_CLOSE_UNIQUE;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Clears the one section named by its ID byte.
        /// </summary>
        public int Clear_Unique(int DeviceIndex, byte SectionID)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x02;
            Cmd[Len++] = USB_CLEAR_UNIQUE;
            Cmd[Len++] = SectionID;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Sends the 24-bit total image size before any block.
        /// </summary>
        public int Request_Upload_Application(int DeviceIndex, int Size)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x04;
            Cmd[Len++] = USB_APP_REQUEST_UPLOAD;
            Cmd[Len++] = (byte)(Size >> 16);
            Cmd[Len++] = (byte)(Size >> 8);
            Cmd[Len++] = (byte)Size;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Length field Size + 6: the command byte, a 24-bit offset and a 16-bit size, plus the
        /// data copied from Data at Offset.
        /// </summary>
        public int Upload_Application(int DeviceIndex, byte[] Data, int Offset, int Size)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            DataLength = Size + 6;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_APP_UPLOAD;
            Cmd[Len++] = (byte)(Offset >> 16);
            Cmd[Len++] = (byte)(Offset >> 8);
            Cmd[Len++] = (byte)Offset;
            Cmd[Len++] = (byte)(Size >> 8);
            Cmd[Len++] = (byte)Size;
            Array.Copy(Data, Offset, Cmd, Len, Size);
            Len += Size;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// 10 s timeout for the install step.
        /// </summary>
        public int Install_Application(int DeviceIndex)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x01;
            Cmd[Len++] = USB_APP_INSTALL;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 10000);
        }

        /// <summary>
        /// Sends exactly the first 8 bytes of Data.
        /// </summary>
        public int Write_Serial_Number(int DeviceIndex, byte[] Data)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x09;
            Cmd[Len++] = USB_WRITE_SERIAL_NUMBER;
            Array.Copy(Data, 0, Cmd, Len, 8);
            Len += 8;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        public int Set_Language(int DeviceIndex, byte[] Lang)
        {
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x03;
            Cmd[Len++] = USB_SET_LANGUAGE;
            Cmd[Len++] = Lang[0];
            Cmd[Len++] = Lang[1];
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Only the low 32 bits of Seed are sent, big-endian. The 128-byte reply at Answer[4] is
        /// copied after a 1 s pause.
        /// </summary>
        public int Generate_Signature(int DeviceIndex, long Seed, ref byte[] Data)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x05;
            Cmd[Len++] = USB_MAKE_SIGNATURE;
            Cmd[Len++] = (byte)(Seed >> 24);
            Cmd[Len++] = (byte)(Seed >> 16);
            Cmd[Len++] = (byte)(Seed >> 8);
            Cmd[Len++] = (byte)Seed;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
            if (RetCode == 0)
            {
                Thread.Sleep(1000);
                Data = new byte[128];
                Array.Copy(Answer, 4, Data, 0, 128);
            }
            return RetCode;
        }

        /// <summary>
        /// Logs local date and time, the executable name and the product version to the device.
        /// </summary>
        public int WriteToLog(int DeviceIndex)
        {
            string Message = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " - " + Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) + " " + Application.ProductVersion;
            return WriteLogMessage(DeviceIndex, Message);
        }

        /// <summary>
        /// Adds an ASCII message to the device log with the MESSAGE_ENCRYPTED flag. The length byte
        /// keeps only Message.Length modulo 256, so messages must stay within 255 characters.
        /// UpgradeDevice calls this at each step and ignores the result, so every step also costs
        /// one device round trip.
        /// </summary>
        public int WriteLogMessage(int DeviceIndex, string Message)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            DataLength = Message.Length + 3;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_ADD_TO_LOG;
            Cmd[Len++] = MESSAGE_ENCRYPTED;
            Cmd[Len++] = (byte)Message.Length;
            Array.Copy(new ASCIIEncoding().GetBytes(Message), 0, Cmd, Len, Message.Length);
            Len += Message.Length;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Same as WriteLogMessage, with the MESSAGE_UNENCRYPTED flag.
        /// </summary>
        public int WriteLogMessageUnencrypted(int DeviceIndex, string Message)
        {
            int Len, DataLength;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            DataLength = Message.Length + 3;
            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = (byte)(DataLength >> 8);
            Cmd[Len++] = (byte)DataLength;
            Cmd[Len++] = USB_ADD_TO_LOG;
            Cmd[Len++] = MESSAGE_UNENCRYPTED;
            Cmd[Len++] = (byte)Message.Length;
            Array.Copy(new ASCIIEncoding().GetBytes(Message), 0, Cmd, Len, Message.Length);
            Len += Message.Length;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// Sends the PC's local time: the year as two big-endian bytes, then month, day, hour,
        /// minute and second as one byte each. Each field reads DateTime.Now separately.
        /// </summary>
        public int Set_TimeDate(int DeviceIndex)
        {
            int Year = DateTime.Now.Year;
            int Month = DateTime.Now.Month;
            int Day = DateTime.Now.Day;
            int Hour = DateTime.Now.Hour;
            int Minute = DateTime.Now.Minute;
            int Second = DateTime.Now.Second;
            int Len;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x08;
            Cmd[Len++] = USB_SET_TIME_DATE;
            Cmd[Len++] = (byte)(Year >> 8);
            Cmd[Len++] = (byte)Year;
            Cmd[Len++] = (byte)Month;
            Cmd[Len++] = (byte)Day;
            Cmd[Len++] = (byte)Hour;
            Cmd[Len++] = (byte)Minute;
            Cmd[Len++] = (byte)Second;
            Cmd[Len++] = CommandCks(Cmd, Len);

            return USB_cmd(DeviceIndex, Cmd, Len, ref Answer, TIMEOUT_ms);
        }

        /// <summary>
        /// 600 ms reply timeout, then a fixed wait before returning: 60 s for option 1, 2 s for any
        /// other option.
        /// </summary>
        public int RIV_SpecialCommand(int DeviceIndex, byte Option)
        {
            int Len, RetCode;
            byte[] Cmd = new byte[MAX_SIZE];
            byte[] Answer = null;

            Len = 0;
            Cmd[Len++] = ID;
            Cmd[Len++] = 0x00;
            Cmd[Len++] = 0x02;
            Cmd[Len++] = RIV_SPECIAL_COMMAND;
            Cmd[Len++] = Option;
            Cmd[Len++] = CommandCks(Cmd, Len);

            RetCode = USB_cmd(DeviceIndex, Cmd, Len, ref Answer, 600);
            if (Option == 1)
            {
                Thread.Sleep(60000);
                return RetCode;
            }
            Thread.Sleep(2000);
            return RetCode;
        }

        /// <summary>
        /// Runs one command through the phase protocol. The start phase sends the request. While
        /// the reply is RUNNING, it reports the progress byte, pumps messages and sends a fixed
        /// status request every 250 ms in the status phase. On TERMINATED it fetches the result in
        /// the result phase. Only an ERR_NEGATIVE outcome gives a non-zero return: the byte in
        /// Answer[0], either a device error code or a local one such as ERR_TIMEOUT (0xE6).
        /// </summary>
        private int USB_cmd(int DeviceIndex, byte[] Command, int Length, ref byte[] Answer, int timeout)
        {
            int RetCode = 0;
            // One spare byte, because USB_COMMAND shifts the frame right by one to insert the
            // phase.
            byte[] Buffer = new byte[Length + 1];
            // Status request frame; its last byte ends up overwritten by the recomputed checksum.
            byte[] StatusRequest = new byte[] { ID, 0x00, 0x01, 0x55, 0x66 };

            Array.Copy(Command, Buffer, Length);
            ExecuteCommand(DeviceIndex, PHASE_START, Buffer, Length, ref Answer, ref RetCode, timeout);

            if (RetCode == ERR_RUNNING)
            {
                ProgressMessage(PROGRESS_MESSAGE.START, 100);
                do
                {
                    // Answer[0] holds the progress value from the latest RUNNING reply.
                    ProgressMessage(PROGRESS_MESSAGE.STEP, Answer[0]);
                    Application.DoEvents();
                    Thread.Sleep(RETRY_TIME_ms);
                    // Reuses Buffer: the status frame is 5 bytes, and every request built here is
                    // at least that long.
                    Array.Copy(StatusRequest, Buffer, StatusRequest.Length);
                    ExecuteCommand(DeviceIndex, PHASE_STATUS, Buffer, StatusRequest.Length, ref Answer, ref RetCode, timeout);
                } while (RetCode == ERR_RUNNING);

                if (RetCode == ERR_TERMINATED)
                {
                    Array.Copy(StatusRequest, Buffer, StatusRequest.Length);
                    ExecuteCommand(DeviceIndex, PHASE_RESULT, Buffer, StatusRequest.Length, ref Answer, ref RetCode, timeout);
                    ProgressMessage(PROGRESS_MESSAGE.END);
                }
            }

            if (RetCode == ERR_NEGATIVE)
                return Answer[0];
            return 0;
        }

        /// <summary>
        /// Holds LockHID for exactly one phase, so enumeration cannot replace deviceList in the
        /// middle of an exchange.
        /// </summary>
        private void ExecuteCommand(int DeviceIndex, byte Phase, byte[] Command, int Length, ref byte[] Answer, ref int RetCode, int timeout)
        {
            lock (LockHID)
            {
                USB_COMMAND(DeviceIndex, Phase, Command, Length, ref Answer, ref RetCode, timeout);
            }
        }

        /// <summary>
        /// Sends one framed request and reads one reply. An index past the list or a disconnected
        /// device fails at once with ERR_TIMEOUT. The reply must carry CMD_RETURN and a non-zero
        /// length. RUNNING, TERMINATED and NEGATIVE end after the first report with one byte in
        /// Answer; POSITIVE reads further reports until the whole reply is in, then checks its
        /// checksum. Failures return RetCode ERR_NEGATIVE with the cause in Answer[0].
        /// </summary>
        private void USB_COMMAND(int DeviceIndex, byte Phase, byte[] Command, int Length, ref byte[] Answer, ref int RetCode, int timeout)
        {
            if (DeviceIndex > deviceList.Count - 1 || !deviceList[DeviceIndex].IsConnected)
            {
                Answer = new byte[1];
                Answer[0] = ERR_TIMEOUT;
                RetCode = ERR_NEGATIVE;
                return;
            }

            int i;
            int Size = Length;
            // Moves everything after ID one byte right so the phase sits at index 1. The caller's
            // checksum lands at index Length and is replaced by a sum that includes the phase.
            // Example: 10 00 01 10 21 becomes 10 A0 00 01 10 C1.
            Array.Copy(Command, 1, Command, 2, Length - 1);
            Command[1] = Phase;
            Command[Size] = CommandCks(Command, Size);
            Size++;

            int Chunk, Offset;
            byte[] Packet = new byte[HID_PACKET_SIZE + 1];
            Offset = 0;
            // Sent as 65-byte reports: byte 0 stays 0 as the report ID, and up to 64 frame bytes
            // follow. A 4109-byte file-write frame takes 65 reports.
            for (; Size > 0; Size -= HID_PACKET_SIZE)
            {
                if (Size > HID_PACKET_SIZE)
                    Chunk = HID_PACKET_SIZE;
                else
                    Chunk = Size;

                Array.Copy(Command, Offset, Packet, 1, Chunk);
                deviceList[DeviceIndex].Write(Packet);
                Offset += HID_PACKET_SIZE;
            }

            HidDeviceData Report = deviceList[DeviceIndex].Read(timeout);
            if (Report.Status.Equals(HidDeviceData.ReadStatus.WaitTimedOut))
            {
                Answer = new byte[1];
                Answer[0] = ERR_TIMEOUT;
                RetCode = ERR_NEGATIVE;
                return;
            }

            int Received = 0;
            // Reply data starts at Data[1], since Data[0] is the report ID: return ID, 16-bit
            // length, status byte, then payload.
            int AnswerLength = (Report.Data[2] << 8) + Report.Data[3];
            if (AnswerLength == 0)
            {
                Answer = new byte[1];
                Answer[0] = ERR_LENG;
                RetCode = ERR_NEGATIVE;
                return;
            }

            if (Report.Data[1] != CMD_RETURN)
            {
                Answer = new byte[1];
                Answer[0] = ERR_ID;
                RetCode = ERR_NEGATIVE;
                return;
            }

            // For these statuses the reply carries one progress or error byte and no payload.
            switch (Report.Data[4])
            {
                case RUNNING:
                    Answer = new byte[1];
                    Answer[0] = Report.Data[5];
                    RetCode = ERR_RUNNING;
                    break;

                case TERMINATED:
                    Answer = new byte[1];
                    Answer[0] = Report.Data[5];
                    RetCode = ERR_TERMINATED;
                    break;

                case NEGATIVE:
                    Answer = new byte[1];
                    Answer[0] = Report.Data[6];
                    RetCode = ERR_NEGATIVE;
                    break;
            }

            // Any status other than POSITIVE returns here; an unlisted status with Answer still
            // null becomes ERR_COMMAND with 0xFF.
            if (Report.Data[4] != POSITIVE)
            {
                if (Answer == null)
                {
                    Answer = new byte[1];
                    Answer[0] = 0xFF;
                    RetCode = ERR_COMMAND;
                }
                return;
            }

            // Rebuilds the reply from Data[1] onward, 64 bytes per report, until length + 4 bytes
            // are in: ID, two length bytes, the counted bytes and the checksum. Example: a length
            // of 4099 needs 4103 bytes, which is 65 reports.
            Answer = new byte[MAX_SIZE];
            Array.Copy(Report.Data, 1, Answer, Received, HID_PACKET_SIZE);
            Received += HID_PACKET_SIZE;
            for (; Received < AnswerLength + 4; Received += HID_PACKET_SIZE)
            {
                Report = deviceList[DeviceIndex].Read(timeout);
                if (Report.Status.Equals(HidDeviceData.ReadStatus.WaitTimedOut))
                {
                    Answer = new byte[1];
                    Answer[0] = ERR_TIMEOUT;
                    RetCode = ERR_NEGATIVE;
                    return;
                }
                Array.Copy(Report.Data, 1, Answer, Received, HID_PACKET_SIZE);
            }

            // The byte sum over ID, length and the counted bytes must equal the byte right after
            // them.
            byte Cks = 0;
            for (i = 0; i < AnswerLength + 3; i++)
                Cks += Answer[i];

            if (Cks != Answer[i])
            {
                Answer = new byte[1];
                Answer[0] = ERR_CKS;
                RetCode = ERR_NEGATIVE;
                return;
            }

            RetCode = 0;
        }
    }
}
