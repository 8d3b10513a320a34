/*
 * Read-only view over a FileInfoData record filled inside the assembly; each property returns one
 * of its fields, converting only the file type and the device group mask.
 */
using System;

using NativeStructs;

namespace ImageGear.TWAIN
{
    public class ImGearFileInfo
    {
        /// <summary>
        /// Details starts as a new empty record, so the properties return its default values until
        /// it is filled or replaced.
        /// </summary>
        internal FileInfoData Details = new FileInfoData();
        public ImGearFileInfo()
        {
        }
        public String Name {
            get {
                return Details.InputName;
            }
        }
        public ImGearFileType Type {
            get {
                // The stored number is cast to ImGearFileType without a check, so a value with no
                // matching enum member still comes through as that number.
                return (ImGearFileType)Details.FileType;
            }
        }
        public Int64 Size {
            get {
                return Details.Size;
            }
        }
        public String CreateTimeDate {
            get {
                return Details.CreateTimeDate;
            }
        }
        public String ModifiedTimeDate {
            get {
                return Details.ModifiedTimeDate;
            }
        }
        public Int64 FreeSpace {
            get {
                return Details.FreeSpace;
            }
        }
        public Int32 newImageSize {
            get {
                return Details.newImageSize;
            }
        }
        public Int64 NumberOfFiles {
            get {
                return Details.NumberOfFiles;
            }
        }
        public Int64 NumberOfSnippets {
            get {
                return Details.NumberOfSnippets;
            }
        }
        public Int32 DeviceGroupMask {
            get {
                // The stored mask is cast to int so it can be returned as the public Int32 type.
                return (int)Details.DeviceGroupMask;
            }
        }
    }
}
