using System;
using ImageGear.Core;
using capability = App.FixedPoint.CapabilityBlock;
using container = App.FixedPoint.ItemType;
using oneValueContainer = TwainStructs.OneValueLayout;

namespace ImageGear.TWAIN {
    /// <summary>
    /// Container holding a single item whose storage size depends on the item type.
    /// </summary>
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
        internal override container GetValueType()
        {
            IntPtr fieldPtr = GetContainerFieldPtr(typeof(oneValueContainer), App.Text.EnumFieldNames.GetString(0x74c3f629));
            return (container)System.Runtime.InteropServices.Marshal.ReadInt16(fieldPtr);
        }
        /// <summary>
        /// The single-value form rebuilds and resizes the whole container rather than patching only
        /// the type field.
        /// </summary>
        internal override void SetValueType(container valueType)
        {
            SetContainerValueType(valueType);
        }
        [Obsolete("Init is an internal method which will be removed from the public API in a future release.")]
        protected override void Init()
        {
            containerInfo.ConType = 5;
        }

        /// <summary>
        /// The block is grown only when the new type needs more room. A smaller type reuses the
        /// existing block.
        /// </summary>
        internal override void SetContainerValueType(container valueType)
        {
            IntPtr newContainer;
            int size = GetContainerSize(valueType);

            if (m_Data == IntPtr.Zero) {
                this.containerInfo.hContainer = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                m_Data = GlobalLock(this.containerInfo.hContainer);
                if (m_Data == IntPtr.Zero) {
                    ImGearException.ThrowError(ImGearErrorCodes.UnableToLockMemory, App.Text.EnumFieldNames.GetString(0x74c3f60f));
                }
            }
            else if (GetContainerSize(GetValueType()) < size) {
                GlobalUnlock(this.containerInfo.hContainer);
                newContainer = System.Runtime.InteropServices.Marshal.ReAllocHGlobal(this.containerInfo.hContainer, (IntPtr)size);
                this.containerInfo.hContainer = newContainer;

                m_Data = GlobalLock(this.containerInfo.hContainer);
                if (m_Data == IntPtr.Zero) {
                    ImGearException.ThrowError(ImGearErrorCodes.UnableToLockMemory, App.Text.ValueFieldNames.GetString(0x74c3f629));
                }
            }

            // Overwrites the header with a zeroed layout carrying only the type, so any previous
            // value is dropped. The true flag releases any old structure contents first.
            System.Runtime.InteropServices.Marshal.StructureToPtr(new oneValueContainer() { ItemType = (ushort)valueType }, m_Data, true);
        }

        /// <summary>
        /// The layout already reserves 4 bytes for the item, so those are replaced by the real
        /// value size. For example, an 8-byte value gives layout + 8 - 4.
        /// </summary>
        private int GetContainerSize(container valueType) {
            return System.Runtime.InteropServices.Marshal.SizeOf(typeof(oneValueContainer)) + GetValueSize(valueType) - System.Runtime.InteropServices.Marshal.SizeOf(typeof(System.UInt32));
        }
    }
}
