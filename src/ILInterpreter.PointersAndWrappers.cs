/*
 * Wraps interpreter stack values that hold unmanaged pointers, boxed structs, arrays, forwarding
 * accessors and barrier-guarded cells. BoxedPointerValue keeps a reflection Pointer box and an
 * integer view of the address, and passes numeric conversions to that view. Its static helpers
 * add, subtract and compare pointers at 32 or 64 bits, chosen from the pointer operand's type
 * code. Arithmetic results come back as a new box of the same pointer type, and comparisons as an
 * Int32Value code. In the members it overrides, BarrierValueWrapper places a full memory fence
 * after each read it forwards and before each write.
 */
using System;
using System.Reflection;
using System.Threading;

public partial class ILInterpreter
{
    private sealed partial class BoxedPointerValue : CellHandle
    {
        /// <summary>
        /// Result codes of CompareValues; each is a single distinct bit, so no two outcomes share a
        /// value.
        /// </summary>
        public const int CompareResultEqual = 4;
        public const int CompareResultGreater = 32;
        public const int CompareResultLess = 64;

        /// <summary>
        /// Numeric conversions go to inner, the integer form of the held address built by
        /// WrapNativeInteger, so the result follows that integer value's narrowing or widening
        /// rules.
        /// </summary>
        public override byte ToByte()
        {
            return inner.ToByte();
        }

        public override int ToInt32()
        {
            return inner.ToInt32();
        }

        public override bool ToBoolean()
        {
            // The result depends on the address the box holds, so a null pointer is false.
            return inner.ToBoolean();
        }

        /// <summary>
        /// Both fields are replaced together; updating only boxedValue would leave conversions
        /// reporting the old address. valueType is kept, so the pointer type does not change.
        /// </summary>
        public override void SetValue(object value)
        {
            boxedValue = value;
            inner = WrapNativeInteger(value);
        }

        public static unsafe StackValue AddPointerValues(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
        {
            // One operand must be a BoxedPointerValue; the other may be a plain integer. If neither
            // is one, the cast throws InvalidCastException. The pointer operand's type code picks
            // the width, with UInt32 meaning 32-bit arithmetic.
            BoxedPointerValue pointer = left as BoxedPointerValue ?? (BoxedPointerValue)right;
            IntPtr address;
            if (pointer.GetTypeCode() == TypeCode.UInt32)
            {
                int sum;
                if (isUnsigned)
                {
                    uint x = left.ToUInt32();
                    uint y = right.ToUInt32();
                    // The sum is taken in uint so checked mode catches unsigned wraparound, then
                    // its bits are reinterpreted as int; for example 0xFFFFFFF0 + 0x20 throws
                    // OverflowException when checkOverflow is set, and otherwise wraps to 0x10.
                    sum = unchecked((int)(checkOverflow ? checked(x + y) : unchecked(x + y)));
                }
                else
                {
                    int x = left.ToInt32();
                    int y = right.ToInt32();
                    // Signed checked addition throws only when the result leaves the int range,
                    // e.g. int.MaxValue + 1.
                    sum = checkOverflow ? checked(x + y) : unchecked(x + y);
                }
                // On a 64-bit process IntPtr(int) sign-extends, so a 32-bit result of -16 becomes
                // the address 0xFFFFFFFFFFFFFFF0.
                address = new IntPtr(sum);
            }
            else
            {
                long sum;
                if (isUnsigned)
                {
                    ulong x = left.ToUInt64();
                    ulong y = right.ToUInt64();
                    sum = unchecked((long)(checkOverflow ? checked(x + y) : unchecked(x + y)));
                }
                else
                {
                    long x = left.ToInt64();
                    long y = right.ToInt64();
                    sum = checkOverflow ? checked(x + y) : unchecked(x + y);
                }
                // On a 32-bit process IntPtr(long) throws OverflowException if the 64-bit sum does
                // not fit in 32 bits.
                address = new IntPtr(sum);
            }
            // The result is reboxed with the pointer operand's type, so 4 + p and p + 4 both yield
            // p's pointer type.
            object boxed = Pointer.Box(address.ToPointer(), pointer.GetClrType());
            return new BoxedPointerValue(boxed, pointer.GetClrType());
        }

        /// <summary>
        /// A null box becomes address zero. IntPtr.Size selects Int32Value in a 32-bit process and
        /// Int64Value in a 64-bit one, so ToInt32 is only called where it cannot overflow.
        /// </summary>
        private static unsafe StackValue WrapNativeInteger(object value)
        {
            IntPtr address = value == null ? IntPtr.Zero : new IntPtr(Pointer.Unbox(value));
            if (IntPtr.Size == 4)
            {
                return new Int32Value(address.ToInt32());
            }
            return new Int64Value(address.ToInt64());
        }

        public override ushort ToUInt16()
        {
            return inner.ToUInt16();
        }

        /// <summary>
        /// Same operand rule, width choice and reboxing as AddPointerValues, with subtraction
        /// instead of addition.
        /// </summary>
        public static unsafe StackValue SubtractPointerValues(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
        {
            BoxedPointerValue pointer = left as BoxedPointerValue ?? (BoxedPointerValue)right;
            IntPtr address;
            if (pointer.GetTypeCode() == TypeCode.UInt32)
            {
                int difference;
                if (isUnsigned)
                {
                    uint x = left.ToUInt32();
                    uint y = right.ToUInt32();
                    // Unsigned checked subtraction throws when right exceeds left, e.g. 0x10 -
                    // 0x20. Unchecked, it gives 0xFFFFFFF0, stored as int -16.
                    difference = unchecked((int)(checkOverflow ? checked(x - y) : unchecked(x - y)));
                }
                else
                {
                    int x = left.ToInt32();
                    int y = right.ToInt32();
                    difference = checkOverflow ? checked(x - y) : unchecked(x - y);
                }
                address = new IntPtr(difference);
            }
            else
            {
                long difference;
                if (isUnsigned)
                {
                    ulong x = left.ToUInt64();
                    ulong y = right.ToUInt64();
                    difference = unchecked((long)(checkOverflow ? checked(x - y) : unchecked(x - y)));
                }
                else
                {
                    long x = left.ToInt64();
                    long y = right.ToInt64();
                    difference = checkOverflow ? checked(x - y) : unchecked(x - y);
                }
                address = new IntPtr(difference);
            }
            object boxed = Pointer.Box(address.ToPointer(), pointer.GetClrType());
            return new BoxedPointerValue(boxed, pointer.GetClrType());
        }

        public override UIntPtr ToNativeUInt()
        {
            return inner.ToNativeUInt();
        }

        public override ulong ToUInt64()
        {
            return inner.ToUInt64();
        }

        public override short ToInt16()
        {
            return inner.ToInt16();
        }

        /// <summary>
        /// Uses the same width and signedness choice as the arithmetic helpers and compares the
        /// converted operands, not the boxes. For example, 32-bit signed -1 against 1 gives
        /// CompareResultLess (64), while unsigned 0xFFFFFFFF against 1 gives CompareResultGreater
        /// (32).
        /// </summary>
        public static StackValue CompareValues(StackValue left, StackValue right, bool isUnsigned)
        {
            BoxedPointerValue pointer = left as BoxedPointerValue ?? (BoxedPointerValue)right;
            int result;
            if (pointer.GetTypeCode() == TypeCode.UInt32)
            {
                if (isUnsigned)
                {
                    uint x = left.ToUInt32();
                    uint y = right.ToUInt32();
                    result = x == y ? CompareResultEqual : (x < y ? CompareResultLess : CompareResultGreater);
                }
                else
                {
                    int x = left.ToInt32();
                    int y = right.ToInt32();
                    result = x == y ? CompareResultEqual : (x < y ? CompareResultLess : CompareResultGreater);
                }
            }
            else
            {
                if (isUnsigned)
                {
                    ulong x = left.ToUInt64();
                    ulong y = right.ToUInt64();
                    result = x == y ? CompareResultEqual : (x < y ? CompareResultLess : CompareResultGreater);
                }
                else
                {
                    long x = left.ToInt64();
                    long y = right.ToInt64();
                    result = x == y ? CompareResultEqual : (x < y ? CompareResultLess : CompareResultGreater);
                }
            }
            return new Int32Value(result);
        }

        /// <summary>
        /// Returns the pointer type given at construction; the arithmetic helpers reuse it for
        /// their results.
        /// </summary>
        public override Type GetClrType()
        {
            return valueType;
        }

        public override sbyte ToSByte()
        {
            return inner.ToSByte();
        }

        public override long ToInt64()
        {
            return inner.ToInt64();
        }

        public override double ToDouble()
        {
            return inner.ToDouble();
        }

        /// <summary>
        /// Unboxes the stored Pointer directly instead of going through inner.
        /// </summary>
        public override unsafe void* ToPointer()
        {
            return Pointer.Unbox(boxedValue);
        }

        /// <summary>
        /// The clone shares the same Pointer object and type, and its constructor rebuilds inner
        /// from that box.
        /// </summary>
        public override StackValue Clone()
        {
            return new BoxedPointerValue(boxedValue, valueType);
        }

        public override float ToSingle()
        {
            return inner.ToSingle();
        }

        /// <summary>
        /// inner must be built from the same box as boxedValue so conversions and ToPointer agree
        /// on the address.
        /// </summary>
        public BoxedPointerValue(object value, Type type)
        {
            boxedValue = value;
            valueType = type;
            inner = WrapNativeInteger(value);
        }
    }

    private sealed partial class StructValue : CellHandle
    {
        private object wrappedObject;

        /// <summary>
        /// Accepts null or any boxed value type, including enums. A reference-type object throws
        /// ArgumentException and leaves the old value in place.
        /// </summary>
        public override void SetValue(object value)
        {
            if (value != null && !(value is ValueType))
            {
                throw new ArgumentException();
            }
            wrappedObject = value;
        }

        public override object GetRawValue()
        {
            return wrappedObject;
        }

        /// <summary>
        /// Makes a separate box by creating a default instance of the runtime type and copying
        /// every public and non-public instance field through reflection. The copy is shallow:
        /// reference-typed fields point to the same objects. A null value clones to null.
        /// </summary>
        public override StackValue Clone()
        {
            object copy = null;
            if (wrappedObject != null)
            {
                Type type = wrappedObject.GetType();
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                copy = Activator.CreateInstance(type);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    field.SetValue(copy, field.GetValue(wrappedObject));
                }
            }
            return new StructValue(copy);
        }

        /// <summary>
        /// Reports typeof(ValueType) whatever struct is wrapped, so the concrete type is only
        /// available through GetRawValue.
        /// </summary>
        public override Type GetClrType()
        {
            return typeof(ValueType);
        }

        public StructValue(object wrappedObject)
        {
            this.wrappedObject = wrappedObject;
        }
    }

    private sealed partial class ArrayAdapter : CellHandle
    {
        private Array arrayValue;

        /// <summary>
        /// A non-array object throws InvalidCastException; null is accepted and stored.
        /// </summary>
        public override void SetValue(object value)
        {
            arrayValue = (Array)value;
        }

        /// <summary>
        /// True exactly when an array reference is held, so truth tests on this value check for
        /// null.
        /// </summary>
        public override bool ToBoolean()
        {
            return arrayValue != null;
        }

        public override object GetRawValue()
        {
            return arrayValue;
        }

        /// <summary>
        /// The clone holds the same array instance, so element writes through either one are
        /// visible through both.
        /// </summary>
        public override StackValue Clone()
        {
            return new ArrayAdapter(arrayValue);
        }

        public ArrayAdapter(Array arrayValue)
        {
            this.arrayValue = arrayValue;
        }
    }

    /// <summary>
    /// Base for cell handles that stand for a location rather than a value; each subclass answers
    /// true to IsAccessor.
    /// </summary>
    private abstract class Accessor : CellHandle
    {
        protected Accessor()
        {
        }

        public override bool IsAccessor()
        {
            return true;
        }
    }

    private sealed partial class ForwardingAdapter : Accessor
    {
        /// <summary>
        /// Every forwarded member dereferences this field, so a null inner throws
        /// NullReferenceException on use, except in ToBoolean.
        /// </summary>
        private StackValue innerAdapter;

        public override void SetValue(object value)
        {
            innerAdapter.SetValue(value);
        }

        public override Type GetClrType()
        {
            return innerAdapter.GetClrType();
        }

        public override void SetFieldValue(FieldInfo field, object value)
        {
            innerAdapter.SetFieldValue(field, value);
        }

        public override StackValue Clone()
        {
            // The clone wraps the same inner value, so writes through either reach the same
            // target.
            return new ForwardingAdapter(innerAdapter);
        }

        public override object GetRawValue()
        {
            return innerAdapter.GetRawValue();
        }

        /// <summary>
        /// Tests whether an inner value is present, not the truth of the value it refers to.
        /// </summary>
        public override bool ToBoolean()
        {
            return innerAdapter != null;
        }

        public ForwardingAdapter(StackValue innerAdapter)
        {
            this.innerAdapter = innerAdapter;
        }
    }

    private sealed partial class BarrierValueWrapper : CellHandle
    {
        private StackValue guardedInner;

        /// <summary>
        /// Each read is followed by a full fence so that later memory accesses are not moved ahead
        /// of it.
        /// </summary>
        public override double ToDouble()
        {
            double result = guardedInner.ToDouble();
            Thread.MemoryBarrier();
            return result;
        }

        public override float ToSingle()
        {
            float result = guardedInner.ToSingle();
            Thread.MemoryBarrier();
            return result;
        }

        public override bool ToBoolean()
        {
            bool result = guardedInner.ToBoolean();
            Thread.MemoryBarrier();
            return result;
        }

        public override short ToInt16()
        {
            short result = guardedInner.ToInt16();
            Thread.MemoryBarrier();
            return result;
        }

        /// <summary>
        /// The fence comes before the write so that earlier memory accesses complete before the
        /// forwarded store.
        /// </summary>
        public override void SetFieldValue(FieldInfo field, object value)
        {
            Thread.MemoryBarrier();
            guardedInner.SetFieldValue(field, value);
        }

        public override StackValue Clone()
        {
            // This wrapper cannot be duplicated; any Clone call throws InvalidOperationException.
            throw new InvalidOperationException();
        }

        public override sbyte ToSByte()
        {
            sbyte result = guardedInner.ToSByte();
            Thread.MemoryBarrier();
            return result;
        }

        public override uint ToUInt32()
        {
            uint result = guardedInner.ToUInt32();
            Thread.MemoryBarrier();
            return result;
        }

        /// <summary>
        /// Reports the inner value's answer without a fence, since no memory is read.
        /// </summary>
        public override bool IsAccessor()
        {
            return guardedInner.IsAccessor();
        }

        public override object GetRawValue()
        {
            object result = guardedInner.GetRawValue();
            Thread.MemoryBarrier();
            return result;
        }

        /// <summary>
        /// As with SetFieldValue, the fence comes before the store is forwarded.
        /// </summary>
        public override void SetValue(object value)
        {
            Thread.MemoryBarrier();
            guardedInner.SetValue(value);
        }

        public BarrierValueWrapper(StackValue guardedInner)
        {
            this.guardedInner = guardedInner;
        }
    }
}
