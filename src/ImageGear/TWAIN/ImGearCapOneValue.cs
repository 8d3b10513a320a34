/*
 * Keeps a single capability value in an unmanaged block that holds the one-value header, with the
 * item in place of its 32-bit value slot. SetContainerValueType allocates the block on first use,
 * grows it when the new item type needs more room, then rewrites the header with the new type.
 * Value reads and writes the item through GetItem and SetItem at the header's value field.
 * SetValueType goes through the same path, so changing the type also resets the stored header.
 */
using System;
using System.Runtime.InteropServices;
using ImageGear.Core;
using capability = App.FixedPoint.CapabilityBlock;
using itemType = App.FixedPoint.ItemType;
using oneValueContainer = TwainStructs.OneValueLayout;

namespace ImageGear.TWAIN {
    public sealed class ImGearCapOneValue : ImGearCap
    {
        public ImGearCapOneValue(ImGearCapabilities capabilityId)
        {
            Init();
            ID = capabilityId;
        }
        internal ImGearCapOneValue(capability capabilityInfo)
        {
            this.SetContainerInfo(capabilityInfo);
        }
        public object Value {
            get {
                IntPtr fieldPtr = GetContainerFieldPtr(typeof(oneValueContainer), App.Text.StringResolver.GetString(0x74c3f60e));
                return GetItem(fieldPtr);
            }
            set {
                IntPtr fieldPtr = GetContainerFieldPtr(typeof(oneValueContainer), App.Text.StringCatalog.GetString(0x74c3f60f));
                SetItem(fieldPtr, value);
            }
        }
        internal override itemType GetValueType()
        {
            IntPtr fieldPtr = GetContainerFieldPtr(typeof(oneValueContainer), App.Text.EnumFieldNames.GetString(0x74c3f629));
            return (itemType)Marshal.ReadInt16(fieldPtr);
        }
        internal override void SetValueType(itemType valueType)
        {
            // Unlike the array and range containers, which only write the type field, changing the
            // type here may reallocate the block and rewrite the whole header.
            SetContainerValueType(valueType);
        }
        [Obsolete("Init is an internal method which will be removed from the public API in a future release.")]
        protected override void Init()
        {
            containerInfo.ConType = (ushort)ImGearContainerType.ONEVALUE;
        }

        internal override void SetContainerValueType(itemType valueType)
        {
            int size = GetContainerSize(valueType);

            // On the first call the block is allocated at exactly the size this item type needs.
            if (m_Data == IntPtr.Zero) {
                this.containerInfo.hContainer = Marshal.AllocHGlobal(size);
                m_Data = GlobalLock(this.containerInfo.hContainer);
                if (m_Data == IntPtr.Zero) {
                    ImGearException.ThrowError(ImGearErrorCodes.UnableToLockMemory, App.Text.EnumFieldNames.GetString(0x74c3f60f));
                }
            }
            else if (GetContainerSize(GetValueType()) < size) {
                // The block only grows: it is reallocated when the current type's size is smaller
                // than the new one and kept as it is otherwise.
                GlobalUnlock(this.containerInfo.hContainer);
                this.containerInfo.hContainer = Marshal.ReAllocHGlobal(this.containerInfo.hContainer, (IntPtr)size);

                m_Data = GlobalLock(this.containerInfo.hContainer);
                if (m_Data == IntPtr.Zero) {
                    ImGearException.ThrowError(ImGearErrorCodes.UnableToLockMemory, App.Text.ValueFieldNames.GetString(0x74c3f629));
                }
            }

            // A new header carrying only the item type overwrites the block, so any earlier value
            // is replaced by the header's defaults; passing true as fDeleteOld makes the
            // marshaller release what the old structure held first.
            Marshal.StructureToPtr(new oneValueContainer() { ItemType = (ushort)valueType }, m_Data, true);
        }

        private int GetContainerSize(itemType valueType) {
            // The layout reserves a 32-bit slot for the item, and that slot is swapped for the
            // real item size: an 8-byte item gives the layout size plus 4, and a 2-byte item gives
            // the layout size minus 2.
            return Marshal.SizeOf(typeof(oneValueContainer)) + GetValueSize(valueType) - Marshal.SizeOf(typeof(System.UInt32));
        }
    }
}
