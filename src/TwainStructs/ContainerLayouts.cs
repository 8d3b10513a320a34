using System.Runtime.InteropServices;

namespace TwainStructs
{
	// The four capability containers of TWAIN. The container classes look their fields up by the
	// placeholder names of App.Text, so each slot carries one field per name used for it.

	/// <summary>TW_ARRAY: ItemType, NumItems, ItemList.</summary>
	[StructLayout(LayoutKind.Explicit, Pack = 2)]
	internal struct ArrayLayout
	{
		[FieldOffset(0)] public ushort StringCatalog_74c3f62a;
		[FieldOffset(0)] public ushort EnumFieldNames_74c3f629;
		[FieldOffset(2)] public uint StringCatalog_74c3f629;
		[FieldOffset(2)] public uint EnumFieldNames_74c3f628;
		[FieldOffset(6)] public byte StringCatalog_74c3f628;
	}

	/// <summary>TW_ENUMERATION: ItemType, NumItems, CurrentIndex, DefaultIndex, ItemList.</summary>
	[StructLayout(LayoutKind.Explicit, Pack = 2)]
	internal struct EnumerationLayout
	{
		[FieldOffset(0)] public ushort StringCatalog_74c3f62a;
		[FieldOffset(0)] public ushort EnumFieldNames_74c3f629;
		[FieldOffset(2)] public uint StringCatalog_74c3f629;
		[FieldOffset(2)] public uint EnumFieldNames_74c3f628;
		[FieldOffset(6)] public uint StringResolver_74c3f60a;
		[FieldOffset(6)] public uint StringCatalog_74c3f60a;
		[FieldOffset(10)] public uint EnumFieldNames_74c3f634;
		[FieldOffset(10)] public uint ValueFieldNames_74c3f602;
		[FieldOffset(14)] public byte StringCatalog_74c3f628;
	}

	/// <summary>TW_ONEVALUE: ItemType, Item.</summary>
	[StructLayout(LayoutKind.Explicit, Pack = 2)]
	internal struct OneValueLayout
	{
		[FieldOffset(0)] public ushort ItemType;
		[FieldOffset(0)] public ushort EnumFieldNames_74c3f629;
		[FieldOffset(2)] public uint StringResolver_74c3f60e;
		[FieldOffset(2)] public uint StringCatalog_74c3f60f;
	}

	/// <summary>TW_RANGE: ItemType, MinValue, MaxValue, StepSize, DefaultValue, CurrentValue.</summary>
	[StructLayout(LayoutKind.Explicit, Pack = 2)]
	internal struct RangeLayout
	{
		[FieldOffset(0)] public ushort EnumFieldNames_74c3f629;
		[FieldOffset(0)] public ushort ValueFieldNames_74c3f606;
		[FieldOffset(2)] public uint EnumFieldNames_74c3f60a;
		[FieldOffset(2)] public uint ValueFieldNames_74c3f601;
		[FieldOffset(6)] public uint StringResolver_74c3f608;
		[FieldOffset(6)] public uint StringCatalog_74c3f609;
		[FieldOffset(10)] public uint EnumFieldNames_74c3f609;
		[FieldOffset(10)] public uint ValueFieldNames_74c3f600;
		[FieldOffset(14)] public uint EnumFieldNames_74c3f608;
		[FieldOffset(14)] public uint ValueFieldNames_74c3f607;
		[FieldOffset(18)] public uint StringResolver_74c3f60f;
		[FieldOffset(18)] public uint StringCatalog_74c3f608;
	}
}
