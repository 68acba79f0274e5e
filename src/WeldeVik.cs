/*
 * Lists the logical drives on USB-attached disks by walking WMI from each USB disk drive to its
 * partitions, then to the logical disks on those partitions. Each logical disk found becomes one
 * USBDeviceInfo holding the disk's IDs and description along with the drive's name and volume
 * label. The s_DEVICE struct is separate from that query and only fills a device record with empty
 * or zero defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using HidLibrary;

namespace WELDEVIK
{
    public struct s_DEVICE
    {
        public s_DEVICE_INFO Info;
        public s_DEVICE_VER Version;

        /// <summary>
        /// Takes only the device type from the caller; owner ID and serial start empty, and
        /// contracts, Locked and both version numbers start at zero.
        /// </summary>
        public s_DEVICE( DEV_TYPE Type )
        {
            this.Info.OwnerID = "";
            this.Info.SN = "";
            this.Info.Type = Type;
            this.Info.Contracts = (CONTRACTS)0;
            this.Info.Locked = 0;
            this.Version.HW = 0;
            this.Version.SW = 0;
        }
    }

    // =====================================================================================================================
    public class USBDeviceInfo
    {
        public string deviceId;
        public string pnpDeviceID;
        public string description;
        public string volume;
        public string nome;

        public USBDeviceInfo( string deviceID, string pnpDeviceID, string description, string Volumename, string Nome )
        {
            this.deviceId = deviceID;
            this.pnpDeviceID = pnpDeviceID;
            this.description = description;
            this.volume = Volumename;
            this.nome = Nome;
        }

        public string DeviceID { get { return deviceId; } }
        public string PnpDeviceID { get { return pnpDeviceID; } }
        public string Description { get { return description; } }
        public string Volume { get { return volume; } }
        public string name { get { return nome; } }

        /// <summary>
        /// Returns one entry per logical disk, not per physical disk. A USB disk with two
        /// partitions that each hold a volume gives two entries with the same DeviceID, PnpDeviceID
        /// and Description. A disk with no volumes gives none, so an empty list can still mean USB
        /// disks are attached.
        /// </summary>
        public static List<USBDeviceInfo> GetUSBDevices()
        {
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();

            ManagementObjectCollection collection;
            var searcher = new ManagementObjectSearcher( @"select * from Win32_DiskDrive where InterfaceType='USB'" );
            collection = searcher.Get();


            foreach ( var device in collection )
            {
                string deviceId = (string)device["DeviceID"];
                string pnpDeviceId = (string)device["PNPDeviceID"];
                string description = (string)device["Description"];

                //find disk partition
                var partitionSearcher = new ManagementObjectSearcher( "ASSOCIATORS OF {Win32_DiskDrive.DeviceID='" + device["DeviceID"] + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition" );

                // The first ASSOCIATORS hop links this disk's DeviceID to its partitions.
                var partitions = partitionSearcher.Get();

                foreach ( var partition in partitions )
                {
                    // The second hop links each partition to the logical disks it holds, and their
                    // Name becomes the drive name.
                    var driveSearcher = new ManagementObjectSearcher( "ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"] + "'} WHERE AssocClass = Win32_LogicalDiskToPartition" );

                    var drives = driveSearcher.Get();

                    foreach ( var drive in drives )
                    {
                        string Nome = (string)drive.GetPropertyValue( "Name" );
                        // VolumeName holds the volume label, and may be null or empty when the
                        // volume has no label.
                        string volumeName = (string)drive.GetPropertyValue( "VolumeName" );

                        USBDeviceInfo d = new USBDeviceInfo( deviceId, pnpDeviceId, description, volumeName, Nome );
                        devices.Add( d );
                    }
                    // Each collection and searcher is disposed once its loop ends, so WMI objects
                    // are released on every pass.
                    drives.Dispose();
                    driveSearcher.Dispose();
                }
                partitions.Dispose();
                partitionSearcher.Dispose();
            }
            collection.Dispose();
            searcher.Dispose();

            return devices;
        }
    }
}
