/*
 * Defines the evaluation-stack cells and storage locations the interpreter reads and writes.
 * Accessors send writes back to their storage: a struct field, an array slot, two mirrored values,
 * or unmanaged memory at an address. Native-sized integers and enums keep their raw value
 * alongside an Int32Value or Int64Value cell. That cell is chosen by IntPtr.Size or the enum's
 * underlying type, and numeric conversions forward to it. The barrier wrapper fences each numeric
 * read it forwards to its inner cell.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

public partial class ILInterpreter
{
    private sealed partial class BarrierValueWrapper : CellHandle
    {
        /// <summary>
        /// Reads the inner value first and then issues a full fence, so later memory operations of
        /// this thread can't move ahead of the read; ToInt64, ToInt32, ToUInt16 and ToByte keep the
        /// same read-then-barrier order.
        /// </summary>
        public override ulong ToUInt64()
        {
            var value = guardedInner.ToUInt64();
            Thread.MemoryBarrier();

            return value;
        }

        /// <summary>
        /// Returns the wrapper itself rather than the inner cell, so numeric reads made after this
        /// call still pass through the barrier.
        /// </summary>
        public override CellHandle AsNumeric()
        {
            return this;
        }

        /// <summary>
        /// Type queries forward to the inner cell with no barrier.
        /// </summary>
        public override TypeCode GetTypeCode()
        {
            return guardedInner.GetTypeCode();
        }

        public override long ToInt64()
        {
            var value = guardedInner.ToInt64();
            Thread.MemoryBarrier();

            return value;
        }

        public override Type GetClrType()
        {
            return guardedInner.GetClrType();
        }

        public override int ToInt32()
        {
            var value = guardedInner.ToInt32();
            Thread.MemoryBarrier();

            return value;
        }

        public override ushort ToUInt16()
        {
            var value = guardedInner.ToUInt16();
            Thread.MemoryBarrier();

            return value;
        }

        public override byte ToByte()
        {
            var value = guardedInner.ToByte();
            Thread.MemoryBarrier();

            return value;
        }
    }

    /// <summary>
    /// Location that reads only from primary and copies every write into secondary as well.
    /// </summary>
    private sealed class DualValueAccessor : Accessor
    {
        private StackValue secondary;

        private StackValue primary;

        public override object GetRawValue()
        {
            return primary.GetRawValue();
        }

        public override Type GetClrType()
        {
            return primary.GetClrType();
        }

        public override void SetValue(object value)
        {
            primary.SetValue(value);
            // Secondary receives primary's raw value as read back after the write, not the
            // original argument, so whatever primary stores is exactly what secondary gets.
            secondary.SetValue(primary.GetRawValue());
        }

        public override bool ToBoolean()
        {
            return primary.ToBoolean();
        }

        /// <summary>
        /// The clone refers to the same primary and secondary objects, so writes through either
        /// copy go to the same two values.
        /// </summary>
        public override StackValue Clone()
        {
            return new DualValueAccessor(primary, secondary);
        }

        public DualValueAccessor(StackValue primary, StackValue secondary)
        {
            this.primary = primary;
            this.secondary = secondary;
        }
    }

    private sealed partial class FieldAccess : Accessor
    {
        /// <summary>
        /// Writes are handed to the owner's SetFieldValue rather than done here, letting an owner
        /// such as ArrayAccess store a modified struct copy back into its slot.
        /// </summary>
        private StackValue owner;

        private FieldInfo field;

        public override StackValue Clone()
        {
            return new FieldAccess(field, owner);
        }

        public override void SetValue(object value)
        {
            owner.SetFieldValue(field, value);
        }

        public override object GetRawValue()
        {
            object instance;

            // When the owner holds a pointer to a struct, the struct is first copied out of
            // unmanaged memory, because FieldInfo.GetValue needs an instance, not an address.
            if (owner.GetClrType().IsPointer && field.DeclaringType.IsValueType)
            {
                instance = Marshal.PtrToStructure(owner.AsIntPtr(), field.DeclaringType);
            }
            else
            {
                instance = owner.GetRawValue();
            }

            return field.GetValue(instance);
        }

        public override Type GetClrType()
        {
            return field.FieldType;
        }

        public FieldAccess(FieldInfo field, StackValue owner)
        {
            this.field = field;
            this.owner = owner;
        }
    }

    private sealed partial class ArrayAccess : Accessor
    {
        private int index;

        private Array array;

        /// <summary>
        /// Array.GetValue returns a boxed copy for struct elements, so after the field is set on
        /// that copy it is stored back with SetValue; without that step the array would keep the
        /// old struct. Reference-type elements are changed in place and need no write-back.
        /// </summary>
        public override void SetFieldValue(FieldInfo fieldInfo, object value)
        {
            object element = GetRawValue();
            fieldInfo.SetValue(element, value);

            if (element is ValueType)
            {
                SetValue(element);
            }
        }

        public override Type GetClrType()
        {
            return array.GetType().GetElementType();
        }

        public override void SetValue(object value)
        {
            // Array.SetValue won't narrow a boxed value, so integer element types are converted
            // first; for example an Int32 65 stored into a char array becomes 'A', while 300 into
            // a byte array makes Convert.ToByte throw OverflowException instead of truncating.
            // Other element types get the value unchanged.
            TypeCode elementCode = Type.GetTypeCode(array.GetType().GetElementType());

            switch (elementCode)
            {
                case TypeCode.Char:
                    value = Convert.ToChar(value);
                    break;
                case TypeCode.SByte:
                    value = Convert.ToSByte(value);
                    break;
                case TypeCode.Byte:
                    value = Convert.ToByte(value);
                    break;
                case TypeCode.Int16:
                    value = Convert.ToInt16(value);
                    break;
                case TypeCode.UInt16:
                    value = Convert.ToUInt16(value);
                    break;
                case TypeCode.Int32:
                    value = Convert.ToInt32(value);
                    break;
                case TypeCode.UInt32:
                    value = Convert.ToUInt32(value);
                    break;
                case TypeCode.Int64:
                    value = Convert.ToInt64(value);
                    break;
                case TypeCode.UInt64:
                    value = Convert.ToUInt64(value);
                    break;
            }

            array.SetValue(value, index);
        }

        public override object GetRawValue()
        {
            return array.GetValue(index);
        }

        public override StackValue Clone()
        {
            return new ArrayAccess(array, index);
        }

        public ArrayAccess(Array array, int index)
        {
            this.array = array;
            this.index = index;
        }
    }

    private sealed partial class MethodValue : CellHandle
    {
        /// <summary>
        /// Holds a method as a stack cell; GetRawValue returns the MethodBase itself.
        /// </summary>
        private MethodBase method;

        public override object GetRawValue()
        {
            return method;
        }

        public override StackValue Clone()
        {
            return new MethodValue(method);
        }

        /// <summary>
        /// Uses the address of the method's code taken from its runtime handle when the cell is
        /// read as a native integer.
        /// </summary>
        public override nint AsIntPtr()
        {
            return method.MethodHandle.GetFunctionPointer();
        }

        public override bool ToBoolean()
        {
            // The cell counts as true only when it holds a method.
            return method != null;
        }

        public override void SetValue(object value)
        {
            method = (MethodBase)value;
        }

        public MethodValue(MethodBase method)
        {
            this.method = method;
        }
    }

    private sealed partial class NativeIntValue : CellHandle
    {
        /// <summary>
        /// Integer cell with the same bits as address: Int32Value in a 32-bit process, Int64Value
        /// in a 64-bit one; every numeric conversion goes through it so the value behaves like an
        /// integer of the current pointer width.
        /// </summary>
        private StackValue target;

        private nint address;

        public override long ToInt64() => target.ToInt64();

        private static StackValue WrapNativeInteger(IntPtr value)
        {
            if (IntPtr.Size == 4)
            {
                return new Int32Value(value.ToInt32());
            }

            return new Int64Value(value.ToInt64());
        }

        public override StackValue Clone()
        {
            return new NativeIntValue(address);
        }

        /// <summary>
        /// The argument must be a boxed nint for the unboxing cast; address and target are replaced
        /// together so the conversions stay in step with the raw value.
        /// </summary>
        public override void SetValue(object value)
        {
            address = (nint)value;
            target = WrapNativeInteger(address);
        }

        public override short ToInt16()
        {
            return target.ToInt16();
        }

        public override nint AsIntPtr()
        {
            return address;
        }

        public override ulong ToUInt64()
        {
            return target.ToUInt64();
        }

        public override int ToInt32()
        {
            return target.ToInt32();
        }

        /// <summary>
        /// A zero address counts as false.
        /// </summary>
        public override bool ToBoolean()
        {
            return address != IntPtr.Zero;
        }

        public override object GetRawValue()
        {
            return address;
        }

        public override ushort ToUInt16()
        {
            return target.ToUInt16();
        }

        public override uint ToUInt32()
        {
            return target.ToUInt32();
        }

        public override double ToDouble()
        {
            return target.ToDouble();
        }

        public override byte ToByte()
        {
            return target.ToByte();
        }

        public override float ToSingle()
        {
            return target.ToSingle();
        }

        public override unsafe void* ToPointer()
        {
            return address.ToPointer();
        }

        public override object ConvertTo(Type type, bool checkOverflow)
        {
            return target.ConvertTo(type, checkOverflow);
        }

        public override sbyte ToSByte()
        {
            return target.ToSByte();
        }

        public override nuint ToNativeUInt()
        {
            return target.ToNativeUInt();
        }

        public override TypeCode GetTypeCode()
        {
            return target.GetTypeCode();
        }

        public NativeIntValue(nint address)
        {
            this.address = address;
            target = WrapNativeInteger(this.address);
        }
    }

    private sealed partial class NativeUIntValue : CellHandle
    {
        /// <summary>
        /// Same role as in NativeIntValue: a signed integer cell of pointer width holding the bits
        /// of address, used by the numeric conversions.
        /// </summary>
        private StackValue target;

        private nuint address;

        public override sbyte ToSByte()
        {
            return target.ToSByte();
        }

        /// <summary>
        /// The argument must be a boxed nuint; both fields are refreshed together.
        /// </summary>
        public override void SetValue(object value)
        {
            address = (nuint)value;
            target = WrapNativeInteger(address);
        }

        public override object GetRawValue()
        {
            return address;
        }

        /// <summary>
        /// Goes through target, so the unsigned bits are reinterpreted as a signed pointer-sized
        /// value.
        /// </summary>
        public override nint AsIntPtr()
        {
            return target.AsIntPtr();
        }

        public override nuint ToNativeUInt()
        {
            return address;
        }

        public override bool ToBoolean()
        {
            return address != UIntPtr.Zero;
        }

        public override double ToDouble()
        {
            return target.ToDouble();
        }

        public override StackValue Clone()
        {
            return new NativeUIntValue(address);
        }

        public override unsafe void* ToPointer()
        {
            return address.ToPointer();
        }

        public override byte ToByte()
        {
            return target.ToByte();
        }

        public override uint ToUInt32()
        {
            return target.ToUInt32();
        }

        public override long ToInt64()
        {
            return target.ToInt64();
        }

        public override ulong ToUInt64()
        {
            return target.ToUInt64();
        }

        public override short ToInt16()
        {
            return target.ToInt16();
        }

        public override float ToSingle()
        {
            return target.ToSingle();
        }

        /// <summary>
        /// The casts keep bits, not magnitude: in a 32-bit process 0xFFFFFFFF becomes
        /// Int32Value(-1), and in a 64-bit one values from 2^63 up become negative longs, so
        /// unsigned reads rely on the integer cell's own unsigned conversions.
        /// </summary>
        private static StackValue WrapNativeInteger(UIntPtr value)
        {
            if (IntPtr.Size == 4)
            {
                return new Int32Value((int)value.ToUInt32());
            }

            return new Int64Value((long)value.ToUInt64());
        }

        public override object ConvertTo(Type type, bool checkOverflow)
        {
            return target.ConvertTo(type, checkOverflow);
        }

        public override int ToInt32()
        {
            return target.ToInt32();
        }

        public override ushort ToUInt16()
        {
            return target.ToUInt16();
        }

        public override TypeCode GetTypeCode()
        {
            return target.GetTypeCode();
        }

        public NativeUIntValue(nuint address)
        {
            this.address = address;
            target = WrapNativeInteger(this.address);
        }
    }

    private sealed partial class EnumValue : CellHandle
    {
        /// <summary>
        /// Int32Value or Int64Value holding the enum's underlying integer; numeric reads use it,
        /// while GetRawValue and GetClrType keep the enum itself and its type.
        /// </summary>
        private StackValue underlying;

        private Enum enumValue;

        public override ushort ToUInt16()
        {
            return underlying.ToUInt16();
        }

        public override void SetValue(object value)
        {
            // Null is rejected with ArgumentException before the cast and before the integer cell
            // is rebuilt.
            if (value == null)
            {
                throw new ArgumentException();
            }

            enumValue = (Enum)value;
            underlying = WrapUnderlyingInteger(enumValue);
        }

        public override nuint ToNativeUInt()
        {
            // Pointer width picks the read: the low 32 bits via ToUInt32 in a 32-bit process,
            // otherwise ToUInt64, then widened into a UIntPtr.
            ulong value = IntPtr.Size == 4 ? ToUInt32() : ToUInt64();

            return new UIntPtr(value);
        }

        public override long ToInt64()
        {
            return underlying.ToInt64();
        }

        public override double ToDouble()
        {
            return underlying.ToDouble();
        }

        /// <summary>
        /// Resolving forwards to the integer cell rather than returning this enum wrapper.
        /// </summary>
        public override StackValue Resolve()
        {
            return underlying.Resolve();
        }

        /// <summary>
        /// Enum.GetTypeCode reports the underlying integer type. Types of 32 bits or fewer go into
        /// Int32Value, and 64-bit ones into Int64Value. Unsigned values are cast without a check,
        /// so a uint enum of 0xFFFFFFFF is stored as -1. Any other code, such as Char, throws
        /// InvalidOperationException.
        /// </summary>
        private static StackValue WrapUnderlyingInteger(Enum value)
        {
            switch (value.GetTypeCode())
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                    return new Int32Value(Convert.ToInt32(value));
                case TypeCode.Byte:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                    return new Int32Value((int)Convert.ToUInt32(value));
                case TypeCode.Int64:
                    return new Int64Value(Convert.ToInt64(value));
                case TypeCode.UInt64:
                    return new Int64Value((long)Convert.ToUInt64(value));
                default:
                    throw new InvalidOperationException();
            }
        }

        public override nint AsIntPtr()
        {
            long value;

            // In a 32-bit process the Int32 read is sign-extended into value, so the IntPtr(long)
            // constructor gets a number that fits a 32-bit pointer.
            if (IntPtr.Size != 4)
            {
                value = ToInt64();
            }
            else
            {
                value = ToInt32();
            }

            return new IntPtr(value);
        }

        public override sbyte ToSByte()
        {
            return underlying.ToSByte();
        }

        public override ulong ToUInt64()
        {
            return underlying.ToUInt64();
        }

        public override int ToInt32()
        {
            return underlying.ToInt32();
        }

        public override uint ToUInt32()
        {
            return underlying.ToUInt32();
        }

        public override float ToSingle()
        {
            return underlying.ToSingle();
        }

        public override Type GetClrType()
        {
            return enumValue.GetType();
        }

        public override short ToInt16()
        {
            return underlying.ToInt16();
        }

        public override object GetRawValue()
        {
            return enumValue;
        }

        public override TypeCode GetTypeCode()
        {
            return underlying.GetTypeCode();
        }

        public override object ConvertTo(Type type, bool checkOverflow)
        {
            return underlying.ConvertTo(type, checkOverflow);
        }

        public override byte ToByte()
        {
            return underlying.ToByte();
        }

        public override StackValue Clone()
        {
            return new EnumValue(enumValue);
        }

        public EnumValue(Enum enumValue)
        {
            this.enumValue = enumValue;
            underlying = WrapUnderlyingInteger(this.enumValue);
        }
    }

    private sealed partial class PointerValue : Accessor
    {
        /// <summary>
        /// Type of the data at address; it decides how GetRawValue and SetValue marshal the memory.
        /// </summary>
        private Type elementType;

        private nint address;

        public override char ToChar()
        {
            // Reads two bytes and treats them as one UTF-16 code unit.
            return (char)Marshal.ReadInt16(address);
        }

        public override int ToInt32()
        {
            return Marshal.ReadInt32(address);
        }

        public override sbyte ToSByte()
        {
            return (sbyte)Marshal.ReadByte(address);
        }

        /// <summary>
        /// Reads eight bytes as a long and reinterprets them through a byte array, so the double
        /// keeps those exact bits instead of being converted numerically.
        /// </summary>
        public override double ToDouble()
        {
            var bytes = BitConverter.GetBytes(Marshal.ReadInt64(address));

            return BitConverter.ToDouble(bytes, 0);
        }

        public override StackValue Clone()
        {
            return new PointerValue(address, elementType);
        }

        /// <summary>
        /// Each read copies the element out of memory; changing the returned object doesn't touch
        /// memory until SetValue is called.
        /// </summary>
        public override object GetRawValue()
        {
            return Marshal.PtrToStructure(address, elementType);
        }

        /// <summary>
        /// Convert.ChangeType throws when the value can't be converted to elementType; passing
        /// false for fDeleteOld overwrites the old contents without freeing anything they point to.
        /// </summary>
        public override void SetValue(object value)
        {
            // The value is converted to the element type first, so only that many bytes are written.
            Marshal.StructureToPtr(Convert.ChangeType(value, elementType), address, false);
        }

        public override Type GetClrType()
        {
            return elementType;
        }

        /// <summary>
        /// Clone copies only the address and type, so every clone refers to the same memory.
        /// </summary>
        public PointerValue(nint address, Type elementType)
        {
            this.address = address;
            this.elementType = elementType;
        }
    }
}
