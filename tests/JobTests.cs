/*
 * Runs each job of the WeldeVik library end to end through its public calls. Host.Connect gives
 * every test a freshly connected instance. Most calls return an int that is 0 on success, so each
 * step asserts that code before checking what came back through ref arguments or was read back
 * from the device. All tests share one device, so tests that unplug it or put it in boot mode undo
 * that in a finally block. Files on disk go into new temp folders from Host.NewFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CRCCOMPUTE;
using HidLibrary;
using WELDEVIK;
using Xunit;

namespace WeldeVik.Tests
{
    // One test for each job of the library, through WeldeVik's own calls against the device stand-in.
    public class JobTests
    {
        [Fact]
        public void FindDevices()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            Assert.Equal(1, Vik.numberOfConnectedDevices());

            // Unplugged, Connect finds no device and the count drops to zero. A command then gets
            // 0xE6, which ErrorText reports as a timeout. The finally sets the flag back so later
            // tests can connect.
            Device.PluggedIn = false;
            try
            {
                Assert.Equal(0, Vik.Connect());
                Assert.Equal(0, Vik.numberOfConnectedDevices());
                byte Mode = 0;
                Assert.Equal(0xE6, Vik.Get_Mode(0, ref Mode));
            }
            finally
            {
                Device.PluggedIn = true;
            }
        }

        [Fact]
        public void IdentifyDevice()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            // s_DEVICE starts with an unknown type. IdentifyDevice fills its Info and
            // Get_Device_Version fills its Version through ref, and DeviceInfo formats both.
            s_DEVICE Device = new s_DEVICE(DEV_TYPE.DEVICE_UNKNOWN);
            Assert.Equal(0, Vik.IdentifyDevice(0, ref Device.Info));
            Assert.Equal(0, Vik.Get_Device_Version(0, ref Device.Version));
            string Serial = "";
            Assert.Equal(0, Vik.Get_Serial_Number(0, ref Serial));
            Assert.Equal(Serial, Device.Info.SN);
            Assert.Equal(DEV_TYPE.DEVICE_MASTER, Device.Info.Type);
            Assert.Equal("STAND", Device.Info.OwnerID);

            // DeviceInfo writes one field per line, joined by Environment.NewLine. Each version
            // prints as two two-digit parts, as 01.00 and 01.02.
            Assert.Equal(
                "Type: Master" + Environment.NewLine + "ID: STAND" + Environment.NewLine + "SN: " + Serial + Environment.NewLine +
                "HW: 01.00" + Environment.NewLine + "FW: 01.02", Vik.DeviceInfo(Device));

            byte Mode = 0, Formatted = 0xFF, Last = 0;
            Assert.Equal(0, Vik.Get_Mode(0, ref Mode));
            Assert.Equal(0x11, Mode);
            Assert.Equal(0, Vik.Is_File_System_Formatted(0, ref Formatted));
            // Either 0 or 1 is accepted, because UpgradeDeviceWithFormatAndRestore may run first
            // and leaves the flag at 1.
            Assert.True(Formatted <= 1);
            Assert.Equal(0, Vik.Get_Status(0, ref Last));
            // The status value depends on the calls made before it: the same call gives 0x47 after
            // the Settings calls.
            Assert.Equal(0x53, Last);
            string FileSystem = "", Nand = "";
            Assert.Equal(0, Vik.Get_FileSytem_Version(0, ref FileSystem));
            Assert.Equal("3", FileSystem);
            Assert.Equal(0, Vik.Get_NAND_Version(0, ref Nand));
            Assert.Equal("NAND0001", Nand);
        }

        [Fact]
        public void ErrorText()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            Assert.Equal("The device did not answer in time", Vik.ErrorText(0xE6));
            // As the expected strings show, 66 and 98 print a group name with the decimal code,
            // 0x90 prints in hex and -97 keeps its sign.
            Assert.Equal("Device file system error (66)", Vik.ErrorText(66));
            Assert.Equal("Unique file error (98)", Vik.ErrorText(98));
            Assert.Equal("USB ERR 0x90", Vik.ErrorText(0x90));
            Assert.Equal("ERR BACKUP/RESTORE (-97)", Vik.ErrorText(-97));
        }

        [Fact]
        public void MoveFiles()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            // Three blocks; the middle one is one repeated byte and goes compressed both ways.
            byte[] Data = Host.Bytes(3 * 4096 - 100, 1);
            // Indexes 4096 to 8191 are exactly the second block.
            for (int i = 4096; i < 8192; i++)
                Data[i] = 0x5A;

            Assert.Equal(0, Vik.UploadFile(0, @"\Data\big.bin", Data, Data.Length));
            Assert.Equal(Data, Host.Read(Vik, @"\Data\big.bin"));
            uint Crc = 0;
            Assert.Equal(0, Vik.File_CRC32(0, @"\Data\big.bin", ref Crc));
            // The device's CRC32 must equal the library's own CRC32 of the same bytes. Calculate
            // returns a ulong, hence the cast of the uint.
            Assert.Equal(new CRC32().Calculate(Data), (ulong)Crc);
            // File_Exist takes the folder and the name apart, without the leading backslash, and
            // returns 0 when the file is there. Other tests expect 0x8F when it is not.
            Assert.Equal(0, Vik.File_Exist(0, "Data", "big.bin"));

            // Upload_Dir takes a folder and a file name, where UploadFile takes a full path and a
            // length.
            Assert.Equal(0, Vik.Upload_Dir(0, @"\Data", "small.bin", Data.Take(10).ToArray()));
            Assert.Equal(Data.Take(10).ToArray(), Host.Read(Vik, @"\Data\small.bin"));
            // Only the presence of the encrypted upload is checked; its content is not read back.
            Assert.Equal(0, Vik.UploadAndCryptFile(0, @"\Data\crypt.bin", Data, Data.Length));
            Assert.Equal(0, Vik.File_Exist(0, "Data", "crypt.bin"));
        }

        [Fact]
        public void KeepFolders()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            Assert.Equal(0, Vik.New_Dir(0, @"\Box"));
            Assert.Equal(0, Vik.Upload_Dir(0, @"\Box", "one.txt", Host.Bytes(300, 2)));

            List<s_FILEDESC> List = new List<s_FILEDESC>();
            Assert.Equal(0, Vik.View_Dir(0, @"\Box", ref List));
            // Each entry is reduced to name, size and Type. The uploaded file shows its 300 bytes
            // and Type 1.
            Assert.Equal(new[] { "one.txt 300 1" }, List.Select(d => d.Name + " " + d.Size + " " + d.Type));

            // Both paths are full paths, and the file stays in the same folder.
            Assert.Equal(0, Vik.Rename_File(0, @"\Box\one.txt", @"\Box\two.txt"));
            List.Clear();
            Assert.Equal(0, Vik.View_Dir(0, @"\Box", ref List));
            Assert.Equal(new[] { "two.txt" }, List.Select(d => d.Name));

            Assert.Equal(0, Vik.Delete_File(0, @"\Box\two.txt"));
            List.Clear();
            Assert.Equal(0, Vik.View_Dir(0, @"\Box", ref List));
            // The folder still lists after its only file is deleted, just empty, and is then
            // removed.
            Assert.Empty(List);

            Assert.Equal(0, Vik.Delete_Dir(0, @"\Box"));
            List.Clear();
            // DeviceRoot gives the path of the top folder. Listing it shows Box is gone, and
            // listing Box itself then fails with 0x8F.
            Assert.Equal(0, Vik.View_Dir(0, Vik.DeviceRoot(), ref List));
            Assert.DoesNotContain(List, d => d.Name == "Box");
            Assert.Equal(0x8F, Vik.View_Dir(0, @"\Box", ref List));
        }

        private static string UpgradeFolder()
        {
            string Folder = Host.NewFolder();
            byte[] Image = Host.Bytes(5000, 3);
            // The manager file is a 16-byte header followed by the image. The image length is
            // written big-endian in header bytes 4 to 7: 5000 = 0x1388 gives 00 00 13 88. The
            // other header bytes stay zero.
            byte[] Manager = new byte[16 + Image.Length];
            Manager[4] = (byte)(Image.Length >> 24);
            Manager[5] = (byte)(Image.Length >> 16);
            Manager[6] = (byte)(Image.Length >> 8);
            Manager[7] = (byte)Image.Length;
            Image.CopyTo(Manager, 16);
            File.WriteAllBytes(Path.Combine(Folder, "manager.mng"), Manager);
            // The other four files are read back by AssertUpgraded: the .prt and LIST.dat from
            // \Protocol, and LANG.ENG and DLOG.ENG from \Language.
            File.WriteAllBytes(Path.Combine(Folder, "PF0001.prt"), Host.Bytes(700, 4));
            File.WriteAllBytes(Path.Combine(Folder, "LIST.dat"), Host.Bytes(80, 5));
            File.WriteAllBytes(Path.Combine(Folder, "LANG.ENG"), Host.Bytes(90, 6));
            File.WriteAllBytes(Path.Combine(Folder, "DLOG.ENG"), Host.Bytes(60, 7));
            return Folder;
        }

        private static void AssertUpgraded(WELDEVIK.WeldeVik Vik, string Folder)
        {
            // Each of these files must be byte-identical on the device. Mode must be 0x11, the
            // mode the device is in after Start_Application in BootModeManagerUpload.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Folder, "PF0001.prt")), Host.Read(Vik, @"\Protocol\PF0001.prt"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Folder, "LIST.dat")), Host.Read(Vik, @"\Protocol\LIST.dat"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Folder, "LANG.ENG")), Host.Read(Vik, @"\Language\LANG.ENG"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Folder, "DLOG.ENG")), Host.Read(Vik, @"\Language\DLOG.ENG"));
            byte Mode = 0;
            Assert.Equal(0, Vik.Get_Mode(0, ref Mode));
            Assert.Equal(0x11, Mode);
        }

        [Fact]
        public void UpgradeDevice()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            string Folder = UpgradeFolder();
            // Only the folder is given here; the next test passes three more arguments.
            Assert.Equal(0, Vik.UpgradeDevice(0, Folder));
            AssertUpgraded(Vik, Folder);
        }

        // The only test that formats the device: a formatted device skips the backup.
        [Fact]
        public void UpgradeDeviceWithFormatAndRestore()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            byte[] History = Host.Bytes(6000, 8);
            // After the upgrade, History.dat under \Data is expected back, and lost.bin under
            // \Other is expected to be gone.
            Assert.Equal(0, Vik.Upload_Dir(0, @"\Data", "History.dat", History));
            Assert.Equal(0, Vik.Upload_Dir(0, @"\Other", "lost.bin", Host.Bytes(10, 9)));
            string Folder = UpgradeFolder();
            string Backup = Path.Combine(Folder, "backup");

            // The extra arguments are false, a backup folder inside the upgrade folder, and true.
            // Afterwards the device reads as formatted and the backup folder no longer exists.
            Assert.Equal(0, Vik.UpgradeDevice(0, Folder, false, Backup, true));
            AssertUpgraded(Vik, Folder);
            Assert.Equal(History, Host.Read(Vik, @"\Data\History.dat"));
            Assert.Equal(0x8F, Vik.File_Exist(0, "Other", "lost.bin"));
            byte Formatted = 0;
            Assert.Equal(0, Vik.Is_File_System_Formatted(0, ref Formatted));
            Assert.Equal(1, Formatted);
            Assert.False(Directory.Exists(Backup));
        }

        [Fact]
        public void BootModeManagerUpload()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            byte[] Image = Host.Bytes(4500, 10);
            byte Mode = 0xFF;
            try
            {
                // Start_Boot switches the mode to 0x00. The manager upload is announced with its
                // total length and sent as offset and count pieces: 4096 bytes, then the remaining
                // 4500 - 4096 = 404. It is then installed.
                Assert.Equal(0, Vik.Start_Boot(0));
                Assert.Equal(0, Vik.Get_Mode(0, ref Mode));
                Assert.Equal(0x00, Mode);
                Assert.Equal(0, Vik.Request_Upload_Application(0, Image.Length));
                Assert.Equal(0, Vik.Upload_Application(0, Image, 0, 4096));
                Assert.Equal(0, Vik.Upload_Application(0, Image, 4096, Image.Length - 4096));
                Assert.Equal(0, Vik.Install_Application(0));
            }
            finally
            {
                // Returning to the application in the finally keeps later tests from finding the
                // device in boot mode, even when an assert above fails.
                Assert.Equal(0, Vik.Start_Application(0));
            }
            Assert.Equal(0, Vik.Get_Mode(0, ref Mode));
            Assert.Equal(0x11, Mode);
        }

        [Fact]
        public void LanguagesAndPictures()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            string FileName = Path.Combine(Host.NewFolder(), "texts.txt");
            byte[] Data = Host.Bytes(200, 11);
            File.WriteAllBytes(FileName, Data);

            // With a file path and a three-letter code, the text lands as \Language\LANG.ITA, and
            // the data logging upload lands as DLOG.ITA. The Stream overload takes the full target
            // file name instead.
            Assert.Equal(0, Vik.Upload_Language(0, FileName, "ITA"));
            Assert.Equal(Data, Host.Read(Vik, @"\Language\LANG.ITA"));
            Assert.Equal(0, Vik.Upload_Datalogging_Language(0, FileName, "ITA"));
            Assert.Equal(Data, Host.Read(Vik, @"\Language\DLOG.ITA"));
            Assert.Equal(0, Vik.Upload_Language(0, new MemoryStream(Data), "font.fnt"));
            Assert.Equal(Data, Host.Read(Vik, @"\Language\font.fnt"));
        }

        [Fact]
        public void UniqueFileAndSections()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            byte[] Unique = Host.Bytes(5000, 12);
            Assert.Equal(0, Vik.Upload_Unique(0, Unique));
            // Install_Unique follows Upload_Unique. RuleTests shows it failing with 0x8F once
            // tmp\UNIQUE.TMP has been deleted.
            Assert.Equal(0, Vik.Install_Unique(0));
            byte[] Back = null;
            Assert.Equal(0, Vik.Download_Unique(0, ref Back));
            Assert.Equal(Unique, Back);
            Assert.Equal(0, Vik.Delete_UniqueFile(0));
            // Once the unique file is deleted, downloading it fails with 0x8F.
            Assert.Equal(0x8F, Vik.Download_Unique(0, ref Back));

            byte[] Section = Host.Bytes(5000, 13);
            // Open_Unique comes before the section calls, and Close_Unique ends them.
            Assert.Equal(0, Vik.Open_Unique(0));
            Assert.Equal(0, Vik.UploadSection(0, 3, Section, Section.Length));
            Assert.Equal(0, Vik.UploadSection(0, 7, new byte[100], 100));
            byte[] Header = null;
            Assert.Equal(0, Vik.Read_Header(0, ref Header));
            // The header is read as 3 entries of 16 bytes. Byte 13 is 2 after sections 3 and 7 are
            // written and drops to 1 once section 3 is cleared.
            Assert.Equal(3 * 16, Header.Length);
            Assert.Equal(2, Header[13]);
            string Description = "";
            Assert.Equal(0, Vik.Read_Description(0, 3, ref Description));
            Assert.Equal("Section 3: 5000 bytes", Description);
            // DownloadSection needs the section's length passed in, which matches what was
            // uploaded.
            Assert.Equal(0, Vik.DownloadSection(0, 3, Section.Length, ref Back));
            Assert.Equal(Section, Back);
            Assert.Equal(0, Vik.DownloadSection(0, 7, 100, ref Back));
            Assert.Equal(new byte[100], Back);

            Assert.Equal(0, Vik.Clear_Unique(0, 3));
            Assert.Equal(0, Vik.Read_Header(0, ref Header));
            Assert.Equal(1, Header[13]);
            // A cleared section can no longer be downloaded and gives 0x8F.
            Assert.Equal(0x8F, Vik.DownloadSection(0, 3, Section.Length, ref Back));
            Assert.Equal(0, Vik.Clear_Unique(0, 7));
            Assert.Equal(0, Vik.Close_Unique(0));
        }

        [Fact]
        public void DeviceLog()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            Assert.Equal(0, Vik.WriteLogMessage(0, "first message"));
            Assert.Equal(0, Vik.WriteLogMessageUnencrypted(0, "second message"));
            // WriteToLog adds a third line made of two parts joined by " - ". Its text varies, so
            // the pattern only requires both parts to be non-empty. Every line ends in CR LF.
            Assert.Equal(0, Vik.WriteToLog(0));
            byte[] Log = null;
            Assert.Equal(0, Vik.Download_Log(0, ref Log));
            string Text = Encoding.ASCII.GetString(Log);
            Assert.Matches("first message\r\nsecond message\r\n[^\r\n]+ - [^\r\n]+\r\n", Text);
        }

        [Fact]
        public void BackupAndRecovery()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            byte[] Data = Host.Bytes(5000, 14);
            Assert.Equal(0, Vik.Upload_Dir(0, @"\User", "User.dat", Data));

            // Device-side backup, downloaded and sent back.
            byte[] Backup = null;
            // The device builds the backup and hands it back as bytes. It is written to disk and
            // uploaded again after User.dat is deleted.
            Assert.Equal(0, Vik.Download_Backup(0, ref Backup));
            Assert.Equal(0, Vik.Delete_File(0, @"\User\User.dat"));
            string FileName = Path.Combine(Host.NewFolder(), "backup.tmp");
            File.WriteAllBytes(FileName, Backup);
            Assert.Equal(0, Vik.Upload_Backup(0, FileName));
            Assert.Equal(Data, Host.Read(Vik, @"\User\User.dat"));
            // After the restore, no backup.tmp is left in the device's tmp folder.
            Assert.Equal(0x8F, Vik.File_Exist(0, "tmp", "backup.tmp"));

            // Recovery in memory.
            List<s_FILEDESC> List = new List<s_FILEDESC>();
            Assert.Equal(0, Vik.View_Dir(0, Vik.DeviceRoot(), ref List));
            Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            // Files is keyed by the path below the root without a leading backslash, as
            // User\User.dat. The method returns false when an entry can't be read, as the last two
            // checks show.
            Assert.True(Vik.BackupFilesForRecovery(0, Vik.DeviceRoot(), List, Files));
            Assert.Equal(Data, Files[@"User\User.dat"]);
            Assert.Equal(0, Vik.Delete_File(0, @"\User\User.dat"));
            // RestoreFilesForRecovery returns nothing, so the read that follows is the check.
            Vik.RestoreFilesForRecovery(0, Files);
            Assert.Equal(Data, Host.Read(Vik, @"\User\User.dat"));

            // Recovery through a folder on disk.
            string Folder = Path.Combine(Host.NewFolder(), "saved");
            // With both flags true and a folder, the files are written to disk under that folder,
            // mirroring the device paths, as User\User.dat.
            Assert.True(Vik.BackupFilesForRecovery(0, Vik.DeviceRoot(), List, Files, true, true, Folder));
            Assert.Equal(Data, File.ReadAllBytes(Path.Combine(Folder, "User", "User.dat")));
            Assert.Equal(0, Vik.Delete_File(0, @"\User\User.dat"));
            Assert.True(Vik.RestoreFilesForRecoveryFromDirectory(0, Folder));
            Assert.Equal(Data, Host.Read(Vik, @"\User\User.dat"));

            // A file that can't be downloaded fails the backup: it is not left out.
            Assert.Equal(0, Vik.UploadFile(0, @"\gone.bin", Data, Data.Length));
            List<s_FILEDESC> Stale = new List<s_FILEDESC>();
            // This listing is taken before the delete, so it holds an entry the backup can no
            // longer download.
            Assert.Equal(0, Vik.View_Dir(0, Vik.DeviceRoot(), ref Stale));
            Assert.Equal(0, Vik.Delete_File(0, @"\gone.bin"));
            Assert.False(Vik.BackupFilesForRecovery(0, Vik.DeviceRoot(), Stale, new Dictionary<string, byte[]>()));

            // So does a folder that can't be listed.
            Assert.Equal(0, Vik.New_Dir(0, @"\Gone"));
            Stale = new List<s_FILEDESC>();
            Assert.Equal(0, Vik.View_Dir(0, Vik.DeviceRoot(), ref Stale));
            Assert.Equal(0, Vik.Delete_Dir(0, @"\Gone"));
            Assert.False(Vik.BackupFilesForRecovery(0, Vik.DeviceRoot(), Stale, new Dictionary<string, byte[]>()));
        }

        [Fact]
        public void ReportOfFiles()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            byte[] Data = Host.Bytes(1234, 15);
            Assert.Equal(0, Vik.UploadFile(0, @"\a.b", Data, Data.Length));
            List<s_REPORT> Report = new List<s_REPORT>();
            Assert.Equal(0, Vik.Download_Report(0, ref Report));
            // Download_Report gives a line per file with its full path, CRC32 and length. Single
            // requires exactly one line for \a.b.
            s_REPORT Line = Assert.Single(Report, r => r.FileName == @"\a.b");
            Assert.Equal(new CRC32().Calculate(Data), (ulong)Line.CRC32);
            Assert.Equal(1234u, Line.Length);
        }

        [Fact]
        public void CreditsAreNeverCharged()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            int Credits = -1, After = -1;
            Assert.Equal(0, Vik.Credits_Request(0, ref Credits));
            byte[] Seed = null;
            Assert.Equal(0, Vik.Credits_Seed(0, ref Seed));
            // The seed is 256 bytes. Sending it back unchanged as the charge is refused, and the
            // credit count stays the same.
            Assert.Equal(256, Seed.Length);
            Assert.NotEqual(0, Vik.Credits_Charge(0, Seed));
            Assert.Equal(0, Vik.Credits_Request(0, ref After));
            Assert.Equal(Credits, After);
        }

        [Fact]
        public void UnlockAndEraseKeysAreRefused()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            uint Seed = 0;
            Assert.Equal(0, Vik.Get_Unlock_Seed(0, ref Seed));
            // The unlock seed sent back as the key is refused, and so are the first 16 bytes of
            // the 643-byte erase seed.
            Assert.NotEqual(0, Vik.Unlock_Device(0, Seed));
            byte[] EraseSeed = null;
            Assert.Equal(0, Vik.Erase_SYRIMEX_GetSeed(0, ref EraseSeed));
            Assert.Equal(643, EraseSeed.Length);
            Assert.NotEqual(0, Vik.Erase_SYRIMEX_SendKey(0, EraseSeed.Take(16).ToArray()));
        }

        [Fact]
        public void Settings()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            byte Last = 0;
            Assert.Equal(0, Vik.Upload_CFG(0, new byte[] { 1, 2, 3 }, 3));
            Assert.Equal(0, Vik.Set_Brightness(0, 80));
            Assert.Equal(0, Vik.Set_EcuManagement(0, true, 2));
            Assert.Equal(0, Vik.Set_Language(0, Encoding.ASCII.GetBytes("IT")));
            Assert.Equal(0, Vik.Set_TimeDate(0));
            Assert.Equal(0, Vik.RIV_SpecialCommand(0, 0));
            Assert.Equal(0, Vik.Test_Vector(0));
            Assert.Equal(0, Vik.Get_Status(0, ref Last));
            Assert.Equal(0x47, Last);

            string Serial = "";
            // The eight bytes read back as their sixteen hex digits in order: 20 26 12 13 then 00
            // 00 00 42.
            Assert.Equal(0, Vik.Write_Serial_Number(0, new byte[] { 0x20, 0x26, 0x12, 0x13, 0x00, 0x00, 0x00, 0x42 }));
            Assert.Equal(0, Vik.Get_Serial_Number(0, ref Serial));
            Assert.Equal("2026121300000042", Serial);
        }

        [Fact]
        public void Signature()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            byte[] First = null, Again = null, Other = null;
            Assert.Equal(0, Vik.Generate_Signature(0, 0x12345678, ref First));
            Assert.Equal(0, Vik.Generate_Signature(0, 0x12345678, ref Again));
            Assert.Equal(0, Vik.Generate_Signature(0, 0x12345679, ref Other));
            Assert.Equal(128, First.Length);
            // The signature is 128 bytes. The same number gives the same bytes, and the next
            // number gives different ones.
            Assert.Equal(First, Again);
            Assert.NotEqual(First, Other);
        }

        [Fact]
        public void DatabaseRecords()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            byte[] Data = Host.Bytes(100, 16);
            byte[] Rule = null, Again = null;
            Assert.Equal(0, Vik.UploadRamFile(0, Data, Data.Length, ref Rule));
            // UploadRamFile returns the first 68 bytes of the data as Rule, and Get_DBRecord with
            // the same length returns them again.
            Assert.Equal(Data.Take(68).ToArray(), Rule);
            Assert.Equal(0, Vik.Get_DBRecord(0, Data.Length, ref Again));
            Assert.Equal(Rule, Again);
        }

        [Fact]
        public void MassStorage()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            try
            {
                // Start_Mass_Storage is expected to leave the device unplugged, so Connect then
                // finds no device, as in FindDevices. The finally plugs it back in for later
                // tests.
                Assert.Equal(0, Vik.Start_Mass_Storage(0));
                Assert.Equal(0, Vik.Connect());
            }
            finally
            {
                Device.PluggedIn = true;
            }
            // CreateEndFile ends each line in CR LF. With the three extra arguments it adds a
            // second line of the character, the folder and the file name joined by semicolons.
            Assert.Equal("Fine sessione\r\n", Encoding.ASCII.GetString(Vik.CreateEndFile("Fine sessione")));
            Assert.Equal("Ho finito\r\nf;\\Database;a.dev\r\n", Encoding.ASCII.GetString(Vik.CreateEndFile("Ho finito", 'f', @"\Database", "a.dev")));
        }
    }
}
