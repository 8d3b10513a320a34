/*
 * Wraps a capability container whose fixed header is followed by a run of same-sized items in one
 * unmanaged block. SetContainerValueType allocates a block that holds only the header and no
 * items. AddValue grows the block by one item at a time and writes the new item. The indexer and
 * GetItemPtr turn an index into an address using the size of the stored item type. The item count
 * and item type live in the native header, not in managed fields, so every read goes back to that
 * memory, and m_ContainerType sets the header size and field offsets for all of these steps.
 */
using System;
using System.Runtime.InteropServices;
using ImageGear.Core;
using capability = App.FixedPoint.CapabilityBlock;
using itemType = App.FixedPoint.ItemType;
using arrayContainer = TwainStructs.ArrayLayout;
namespace ImageGear.TWAIN
{
    public class ImGearCapArray : ImGearCap
    {
        /// <summary>
        /// Layout type used for Marshal.SizeOf and for every field lookup; a derived class changes
        /// it in Init so the shared array code works on its own header.
        /// </summary>
        [Obsolete("m_ContainerType is an internal property which will be removed from the public API in a future release.")]
        protected Type m_ContainerType = typeof(arrayContainer);
        public ImGearCapArray(ImGearCapabilities capabilityId)
        {
            Init();
            ID = capabilityId;
        }
        internal ImGearCapArray(capability capabilityInfo)
        {
            this.SetContainerInfo(capabilityInfo);
        }
        [Obsolete("ImGearCapArray is an internal constructor which will be removed from the public API in a future release.")]
        protected ImGearCapArray()
        {
        }
        /// <summary>
        /// Reads and writes go straight into native memory. A negative index, or one at or past
        /// Count, raises ArrayOutOfRange.
        /// </summary>
        public object this[int index] {
            get {
                return GetValue(index);
            }
            set {
                SetValue(index, value);
            }
        }
        public int Count {
            get {
                return ArraySize;
            }
        }
        public void Add(System.Object value)
        {
            AddValue(value);
        }
        public void Clear()
        {
            // Drops all items by rebuilding a fresh header-only container typed for this
            // capability's ID, so ID must be set before Clear is called.
            this.SetContainerValueType(GetCapabilityValueType(ID));
        }
        internal override itemType GetValueType()
        {
            // The item type is kept as a 16-bit value inside the native header.
            IntPtr fieldPtr = GetContainerFieldPtr(m_ContainerType, App.Text.StringCatalog.GetString(0x74c3f62a));
            return (itemType)Marshal.ReadInt16(fieldPtr);
        }
        internal override void SetValueType(itemType valueType)
        {
            IntPtr fieldPtr = GetContainerFieldPtr(m_ContainerType, App.Text.EnumFieldNames.GetString(0x74c3f629));
            Marshal.WriteInt16(fieldPtr, Convert.ToInt16(valueType));
        }
        [Obsolete("Init is an internal method which will be removed from the public API in a future release.")]
        protected override void Init()
        {
            // Derived classes override Init to set their own container type and layout.
            containerInfo.ConType = (ushort)ImGearContainerType.ARRAY;
        }

        internal override void SetContainerValueType(itemType valueType)
        {
            // An existing block is unlocked and freed before a new one is allocated, so addresses
            // taken from the old block are no longer valid.
            if (m_Data != IntPtr.Zero) {
                GlobalUnlock(this.containerInfo.hContainer);
                m_Data = IntPtr.Zero;
                Marshal.FreeHGlobal(this.containerInfo.hContainer);
                this.containerInfo.hContainer = IntPtr.Zero;
            }
            // The new block holds only the header; items are added later by AddValue.
            this.containerInfo.hContainer = Marshal.AllocHGlobal(Marshal.SizeOf(m_ContainerType));
            m_Data = GlobalLock(this.containerInfo.hContainer);
            if (m_Data == IntPtr.Zero) {
                ImGearException.ThrowError(ImGearErrorCodes.UnableToLockMemory, App.Text.StringResolver.GetString(0x74c3f62b));
            }
            SetValueType(valueType);
            // The item count starts at zero in the fresh header.
            ArraySize = 0;
        }
        [Obsolete("ArraySize is an internal property which will be removed from the public API in a future release.")]
        protected int ArraySize {
            get {
                IntPtr fieldPtr = GetContainerFieldPtr(m_ContainerType, App.Text.StringCatalog.GetString(0x74c3f629));
                return Marshal.ReadInt32(fieldPtr);
            }
            set {
                IntPtr fieldPtr = GetContainerFieldPtr(m_ContainerType, App.Text.EnumFieldNames.GetString(0x74c3f628));
                Marshal.WriteInt32(fieldPtr, value);
            }
        }
        [Obsolete("GetValue is an internal method which will be removed from the public API in a future release.")]
        protected object GetValue(int index)
        {
            return GetItem(GetItemPtr(index));
        }
        [Obsolete("SetValue is an internal method which will be removed from the public API in a future release.")]
        protected void SetValue(int index, System.Object value)
        {
            SetItem(GetItemPtr(index), value);
        }
        [Obsolete("AddValue is an internal method which will be removed from the public API in a future release.")]
        protected void AddValue(System.Object value)
        {
            // increase size of data structure
            int newItems = ArraySize + 1;
            // The size is the header plus one slot per item: with a 4-byte item type and two items
            // already stored, adding a third asks for the header size plus 12 bytes.
            int newSize = Marshal.SizeOf(m_ContainerType) + GetValueSize(GetValueType()) * newItems;
            // reallocate memory
            GlobalUnlock(containerInfo.hContainer);
            m_Data = IntPtr.Zero;
            containerInfo.hContainer = Marshal.ReAllocHGlobal(containerInfo.hContainer, (IntPtr)newSize);
            m_Data = GlobalLock(containerInfo.hContainer);
            if (m_Data == IntPtr.Zero) {
                ImGearException.ThrowError(ImGearErrorCodes.UnableToLockMemory, App.Text.ValueFieldNames.GetString(0x74c3f629));
            }
            // The count is raised before the write so that GetItemPtr accepts index ArraySize - 1;
            // writing first would fail its bounds check.
            ArraySize = newItems;

            SetItem(GetItemPtr(ArraySize - 1), value);
        }

        private IntPtr GetItemPtr(int index) {
            // The bounds come from the live count in native memory, not from a managed copy.
            if (index < 0 || index >= ArraySize) ImGearException.ThrowError(ImGearErrorCodes.ArrayOutOfRange);
            IntPtr itemList = GetContainerFieldPtr(m_ContainerType, App.Text.StringCatalog.GetString(0x74c3f628));

            // Items sit back to back from the item list field: with a 4-byte item type, index 2 is
            // 8 bytes past its start.
            return (IntPtr)(itemList.ToInt64() + GetValueSize(GetValueType()) * index);
        }
    }
}
