/*
 * Shared helpers for the test classes. Connect plugs the device in, builds a WeldeVik with a
 * Translate and asserts that Connect returns 1. Read asserts that DownloadFile returns 0 and
 * returns what it fills in. Bytes gives repeatable data, and NewFolder makes an empty temp folder.
 */
using System.IO;
using HidLibrary;
using TRANSLATE;
using WELDEVIK;
using Xunit;

// The device stand-in is one device: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldeVik.Tests
{
    // Does what a host program does: creates WeldeVik, hands it a Translate and connects.
    internal static class Host
    {
        public static WELDEVIK.WeldeVik Connect()
        {
            // Set before connecting so every test starts plugged in, whatever an earlier test
            // left.
            Device.PluggedIn = true;
            WELDEVIK.WeldeVik Vik = new WELDEVIK.WeldeVik();
            Vik.SetTranslate(new Translate());
            Assert.Equal(1, Vik.Connect());
            return Vik;
        }

        public static byte[] Read(WELDEVIK.WeldeVik Vik, string FileName)
        {
            byte[] Data = null;
            Assert.Equal(0, Vik.DownloadFile(0, FileName, ref Data));
            return Data;
        }

        public static byte[] Bytes(int Length, int Seed)
        {
            byte[] Data = new byte[Length];
            // A given Length and Seed always give the same bytes.
            new System.Random(Seed).NextBytes(Data);
            return Data;
        }

        public static string NewFolder()
        {
            string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Folder);
            return Folder;
        }
    }
}
