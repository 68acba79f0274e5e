/*
 * Checks the rules and error paths the jobs depend on. A negative device answer comes back as its
 * own code, and a failed CRC check leaves no file. A long command ends in its final result,
 * manager calls are refused outside boot mode, and DeviceInfo formats by device type.
 */
using System;
using WELDEVIK;
using Xunit;

namespace WeldeVik.Tests
{
    // The rules and error paths that the jobs rest on.
    public class RuleTests
    {
        [Fact]
        public void NegativeAnswerGivesItsCode()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            byte[] Data = null;
            Assert.Equal(0x8F, Vik.DownloadFile(0, @"\Data\missing.bin", ref Data));

            byte[] Block = Host.Bytes(50, 20);
            Assert.Equal(0, Vik.Open_Write_File(0, Block.Length));
            Assert.Equal(0, Vik.Write_File(0, Block, 0, Block.Length));
            // 0x12345678 is not the CRC of the 50 bytes written, so the close fails with 0xE5 and
            // no file is created.
            Assert.Equal(0xE5, Vik.Close_Write_File(0, @"\Data\bad.bin", 0x12345678));
            Assert.Equal(0x8F, Vik.File_Exist(0, "Data", "bad.bin"));
            Assert.Equal("The data's CRC does not match", Vik.ErrorText(0xE5));
        }

        [Fact]
        public void LongCommandEndsInItsResult()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            // Running, then terminated, then the result: here a negative one.
            Vik.Delete_File(0, @"tmp\UNIQUE.TMP");
            Assert.Equal(0x8F, Vik.Install_Unique(0));
        }

        [Fact]
        public void ManagerUploadIsRefusedOutsideBootMode()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            // Switching to the application first makes sure the device is not in boot mode.
            Assert.Equal(0, Vik.Start_Application(0));
            Assert.Equal(0xE3, Vik.Request_Upload_Application(0, 100));
            Assert.Equal(0xE3, Vik.Upload_Application(0, new byte[100], 0, 100));
            Assert.Equal(0xE3, Vik.Install_Application(0));
        }

        [Fact]
        public void DeviceInfoByType()
        {
            WELDEVIK.WeldeVik Vik = Host.Connect();
            // An unknown type gives an empty string. Type 2 prints its number and adds a Vehicles
            // line, and 0x0203 prints as 02.03.
            Assert.Equal("", Vik.DeviceInfo(new s_DEVICE(DEV_TYPE.DEVICE_UNKNOWN)));
            s_DEVICE Other = new s_DEVICE((DEV_TYPE)2);
            Other.Version.HW = 0x0203;
            Assert.Equal(
                "Type: 2" + Environment.NewLine + "Vehicles: 0" + Environment.NewLine + "ID: " + Environment.NewLine + "SN: " + Environment.NewLine +
                "HW: 02.03" + Environment.NewLine + "FW: 00.00", Vik.DeviceInfo(Other));
        }
    }
}
