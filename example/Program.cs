/*
 * Each WeldeVik call returns an int, and 0 means success. Check prints the translated text of any
 * other code. Main stops with exit code 1 when no device is found, at the first failed call, or
 * when the bytes read back differ from those sent; otherwise it returns 0. The file keeps its own
 * name on the device, both in \Data and in the download path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TRANSLATE;
using WELDEVIK;

namespace Example
{
    // What a host program does: connect, identify the device, send a file to \Data, list it and read it back.
    public static class Program
    {
        private static WeldeVik Device;

        public static int Main(string[] args)
        {
            Device = new WeldeVik();
            // Translate reads Translate.txt from the program folder in its constructor, so a
            // missing file throws here, before any device call.
            Device.SetTranslate(new Translate());

            int Count = Device.Connect();
            Console.WriteLine("Devices: " + Count);
            if (Count == 0)
                return 1;

            s_DEVICE Info = new s_DEVICE(DEV_TYPE.DEVICE_UNKNOWN);
            if (!Check("IdentifyDevice", Device.IdentifyDevice(0, ref Info.Info)) || !Check("Get_Device_Version", Device.Get_Device_Version(0, ref Info.Version)))
                return 1;
            Console.WriteLine(Device.DeviceInfo(Info));

            // The first argument must be a file path; only its file name is used on the device.
            string Name = Path.GetFileName(args[0]);
            byte[] Data = File.ReadAllBytes(args[0]);
            if (!Check("Upload_Dir", Device.Upload_Dir(0, @"\Data", Name, Data)))
                return 1;

            List<s_FILEDESC> Files = new List<s_FILEDESC>();
            if (!Check("View_Dir", Device.View_Dir(0, @"\Data", ref Files)))
                return 1;
            Console.WriteLine(@"\Data:");
            foreach (s_FILEDESC File in Files)
                Console.WriteLine("  " + (File.Type == 0 ? "<dir> " : "") + File.Name + " " + File.Size + " bytes");

            byte[] Back = null;
            if (!Check("DownloadFile", Device.DownloadFile(0, @"\Data\" + Name, ref Back)))
                return 1;
            // SequenceEqual is true only when both arrays have equal lengths and equal bytes in
            // the same order.
            bool Match = Back.SequenceEqual(Data);
            Console.WriteLine(Match ? "Downloaded file matches" : "Downloaded file differs");
            return Match ? 0 : 1;
        }

        private static bool Check(string Call, int RetCode)
        {
            if (RetCode != 0)
                Console.WriteLine(Call + ": " + Device.ErrorText(RetCode));
            return RetCode == 0;
        }
    }
}
