/*
 * Declares plain structs for device identity, version, folder entries and file reports, plus enums
 * whose attributes carry display text or lookup keys read by CommonFunctions.
 */
using System.ComponentModel;

namespace WELDEVIK
{
    public struct s_DEVICE_INFO
    {
        public string OwnerID;
        public string SN;
        public DEV_TYPE Type;
        public CONTRACTS Contracts;
        public byte Locked;
    }

    public struct s_DEVICE_VER
    {
        public ushort HW;
        public ushort SW;
    }

    /// <summary>
    /// GetEnumDescriptionFromValue turns these into "Unknown" and "Master".
    /// </summary>
    public enum DEV_TYPE
    {
        [Description("Unknown")]
        DEVICE_UNKNOWN = 0,
        [Description("Master")]
        DEVICE_MASTER = 1
    }

    /// <summary>
    /// With no named values, any CONTRACTS value passed to GetEnumDescriptionFromValue comes back
    /// as its number, for example "0".
    /// </summary>
    public enum CONTRACTS
    {
    }

    public struct s_FILEDESC
    {
        public string Name;
        /// <summary>
        /// The example program shows an entry with Type 0 as a folder.
        /// </summary>
        public byte Type;
        public int Size;
    }

    public struct s_REPORT
    {
        public string FileName;
        public uint CRC32;
        public uint Length;
    }

    /// <summary>
    /// The transport errors that WeldeVik itself reports; each value's [DefaultValue] is its Translate key.
    /// </summary>
    public enum SYRIMEX_ERROR
    {
        /// <summary>
        /// The codes run from 0xE0 to 0xE7 without gaps; any other code has no field here, so
        /// GetEnumDefaultValue gives null for it.
        /// </summary>
        [DefaultValue("IDS_ERR_WRITE")]
        ERR_WRITE = 0xE0,
        [DefaultValue("IDS_ERR_ID")]
        ERR_ID = 0xE1,
        [DefaultValue("IDS_ERR_LENG")]
        ERR_LENG = 0xE2,
        [DefaultValue("IDS_ERR_COMMAND")]
        ERR_COMMAND = 0xE3,
        [DefaultValue("IDS_ERR_CKS")]
        ERR_CKS = 0xE4,
        [DefaultValue("IDS_ERR_CRC")]
        ERR_CRC = 0xE5,
        [DefaultValue("IDS_ERR_TIMEOUT")]
        ERR_TIMEOUT = 0xE6,
        [DefaultValue("IDS_ERR_DISCONNECTED")]
        ERR_DISCONNECTED = 0xE7
    }
}
