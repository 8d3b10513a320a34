/*
 * Extends the array container with a current index and a default index stored in the native header
 * next to the items. Init switches m_ContainerType to the enumeration layout, so the inherited
 * allocation, growth and item addressing use that header's size and offsets. Both index setters
 * check against the number of items already added, so items must be added before either index is
 * set.
 */
using System;
using System.Runtime.InteropServices;
using ImageGear.Core;
using capability = App.FixedPoint.CapabilityBlock;
using enumerationContainer = TwainStructs.EnumerationLayout;

namespace ImageGear.TWAIN
{
    public sealed class ImGearCapEnumeration : ImGearCapArray
    {
        public ImGearCapEnumeration(ImGearCapabilities capabilityId)
        {
            // Init runs before ID is assigned; the base parameterless constructor does nothing, so
            // the layout and container kind are set only here.
            Init();
            ID = capabilityId;
        }
        internal ImGearCapEnumeration(capability capabilityInfo)
        {
            this.SetContainerInfo(capabilityInfo);
        }
        public int CurrentValueIndex {
            get {
                IntPtr fieldPtr = GetContainerFieldPtr(m_ContainerType, App.Text.StringResolver.GetString(0x74c3f60a));
                return Marshal.ReadInt32(fieldPtr);
            }
            set {
                // With three items only 0 to 2 are accepted, and 3 throws ArrayOutOfRange; the
                // getter does no check and returns whatever the header holds.
                if (value < 0 || value >= ArraySize) {
                    ImGearException.ThrowError(ImGearErrorCodes.ArrayOutOfRange, App.Text.StringResolver.GetString(0x74c3f609));
                }
                IntPtr fieldPtr = GetContainerFieldPtr(m_ContainerType, App.Text.StringCatalog.GetString(0x74c3f60a));
                Marshal.WriteInt32(fieldPtr, value);
            }
        }
        public int DefaultValueIndex {
            get {
                IntPtr fieldPtr = GetContainerFieldPtr(m_ContainerType, App.Text.EnumFieldNames.GetString(0x74c3f634));
                return Marshal.ReadInt32(fieldPtr);
            }
            set {
                // Same range rule as CurrentValueIndex, based on the items added so far.
                if (value < 0 || value >= ArraySize) {
                    ImGearException.ThrowError(ImGearErrorCodes.ArrayOutOfRange, App.Text.EnumFieldNames.GetString(0x74c3f60b));
                }
                IntPtr fieldPtr = GetContainerFieldPtr(m_ContainerType, App.Text.ValueFieldNames.GetString(0x74c3f602));
                Marshal.WriteInt32(fieldPtr, value);
            }
        }

        [Obsolete("Init is an internal method which will be removed from the public API in a future release.")]
        protected override void Init()
        {
            m_ContainerType = typeof(enumerationContainer);
            containerInfo.ConType = (ushort)ImGearContainerType.ENUMERATION;
        }
    }
}
