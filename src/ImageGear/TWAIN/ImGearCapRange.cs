/*
 * Exposes the minimum, maximum, step, current and default values of a range capability, each kept
 * in a field of one fixed-size native range header. Every property goes through GetField or
 * SetField, which find the field's offset in the range layout and pass it to GetItem or SetItem.
 * SetContainerValueType allocates the header once and afterwards only updates the stored item
 * type.
 */
using System;
using System.Runtime.InteropServices;
using ImageGear.Core;
using capability = App.FixedPoint.CapabilityBlock;
using itemType = App.FixedPoint.ItemType;
using rangeContainer = TwainStructs.RangeLayout;

namespace ImageGear.TWAIN {
    public sealed class ImGearCapRange : ImGearCap
    {
        public ImGearCapRange(ImGearCapabilities capabilityId)
        {
            Init();
            ID = capabilityId;
        }
        internal ImGearCapRange(capability capabilityInfo)
        {
            base.SetContainerInfo(capabilityInfo);
        }
        public object MinValue {
            get {
                return this.GetField(App.Text.EnumFieldNames.GetString(0x74c3f60a));
            }
            set {
                // Like every setter here, this goes through SetField, which rejects values that
                // are not boxed Int64 or Double.
                this.SetField(App.Text.ValueFieldNames.GetString(0x74c3f601), value);
            }
        }
        public object MaxValue {
            get {
                return this.GetField(App.Text.StringResolver.GetString(0x74c3f608));
            }
            set {
                this.SetField(App.Text.StringCatalog.GetString(0x74c3f609), value);
            }
        }
        public object StepSize {
            get {
                return this.GetField(App.Text.EnumFieldNames.GetString(0x74c3f609));
            }
            set {
                this.SetField(App.Text.ValueFieldNames.GetString(0x74c3f600), value);
            }
        }
        public object CurrentValue {
            get {
                return this.GetField(App.Text.StringResolver.GetString(0x74c3f60f));
            }
            set {
                this.SetField(App.Text.StringCatalog.GetString(0x74c3f608), value);
            }
        }
        public object DefaultValue {
            get {
                return this.GetField(App.Text.EnumFieldNames.GetString(0x74c3f608));
            }
            set {
                this.SetField(App.Text.ValueFieldNames.GetString(0x74c3f607), value);
            }
        }
        internal override itemType GetValueType()
        {
            IntPtr fieldPtr = GetContainerFieldPtr(typeof(rangeContainer), App.Text.EnumFieldNames.GetString(0x74c3f629));
            return (itemType)Marshal.ReadInt16(fieldPtr);
        }
        internal override void SetValueType(itemType valueType)
        {
            IntPtr fieldPtr = GetContainerFieldPtr(typeof(rangeContainer), App.Text.ValueFieldNames.GetString(0x74c3f606));
            Marshal.WriteInt16(fieldPtr, Convert.ToInt16(valueType));
        }
        [Obsolete("Init is an internal method which will be removed from the public API in a future release.")]
        protected override void Init()
        {
            containerInfo.ConType = (ushort)ImGearContainerType.RANGE;
        }

        internal override void SetContainerValueType(itemType valueType)
        {
            if (m_Data == IntPtr.Zero) {
                // The block size does not depend on the item type, so it is allocated once and
                // reused across type changes.
                this.containerInfo.hContainer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(rangeContainer)));
                m_Data = GlobalLock(this.containerInfo.hContainer);
                if (m_Data == IntPtr.Zero) {
                    ImGearException.ThrowError(ImGearErrorCodes.UnableToLockMemory, App.Text.StringCatalog.GetString(0x74c3f62b));
                }
            }

            // The 16-bit type field is written after allocation because SetValueType writes into
            // the locked block.
            SetValueType(valueType);
        }

        private object GetField(string fieldName) {
            IntPtr fieldPtr = GetContainerFieldPtr(typeof(rangeContainer), fieldName);
            // Reading makes no type check; GetItem decides how to interpret the field.
            return GetItem(fieldPtr);
        }
        private void SetField(string fieldName, object value) {
            if (!IsSupportedValue(value)) {
                ImGearException.ThrowError(ImGearErrorCodes.InvalidArguments);
            }
            IntPtr fieldPtr = GetContainerFieldPtr(typeof(rangeContainer), fieldName);
            SetItem(fieldPtr, value);
        }

        private bool IsSupportedValue(object value) {
            // A boxed long matches here, so 5L passes, while a boxed int such as 5 is neither
            // Int64 nor Double and is rejected.
            if (value is Int64) {
                return true;
            }
            return value is Double;
        }
    }
}
