using System;
using System.Reflection;

public partial class ILInterpreter
{
	private sealed partial class DoubleValue : CellHandle
	{
		private double value;

		/// <summary>
		/// When resolve is true each operand is passed through Resolve before it is read; the base
		/// Resolve returns the value itself. This is IEEE division, so a zero divisor gives
		/// infinity or NaN instead of throwing: 1.0 / 0.0 gives +Infinity, 0.0 / 0.0 gives NaN.
		/// </summary>
		public static StackValue Divide(StackValue left, StackValue right, bool resolve)
		{
			StackValue first = resolve ? left.Resolve() : left;
			double x = first.ToDouble();
			StackValue second = resolve ? right.Resolve() : right;
			double y = second.ToDouble();
			return new DoubleValue(x / y);
		}

		public static StackValue Compare(StackValue left, StackValue right, bool resolve)
		{
			StackValue first = resolve ? left.Resolve() : left;
			double x = first.ToDouble();
			StackValue second = resolve ? right.Resolve() : right;
			double y = second.ToDouble();
			int result;
			// The equality test runs first, so the negated greater-than test sends every unordered
			// pair to Less. With x = NaN and y = 1, x == y and x > y are both false, so the result
			// is CompareResultLess. Equal infinities compare Equal.
			if (x == y)
			{
				result = BoxedPointerValue.CompareResultEqual;
			}
			else if (!(x > y))
			{
				result = BoxedPointerValue.CompareResultLess;
			}
			else
			{
				result = BoxedPointerValue.CompareResultGreater;
			}
			// The compare result is pushed as an Int32Value; the three codes come from
			// BoxedPointerValue's constants.
			return new Int32Value(result);
		}

		public override object GetRawValue()
		{
			return value;
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Double;
		}

		/// <summary>
		/// The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2. This override replaces
		/// CellHandle's Convert.ToInt64, which would round instead.
		/// </summary>
		public override long ToInt64()
		{
			return (long)value;
		}

		public override float ToSingle()
		{
			return (float)value;
		}

		public override ulong ToUInt64()
		{
			return (ulong)value;
		}

		public override byte ToByte()
		{
			return (byte)value;
		}

		public override bool ToBoolean()
		{
			// Convert.ToBoolean on a double is true for any nonzero value, and NaN counts as
			// nonzero.
			return Convert.ToBoolean(value);
		}

		public override double ToDouble()
		{
			return value;
		}

		public override uint ToUInt32()
		{
			return (uint)value;
		}

		public override int ToInt32()
		{
			return (int)value;
		}

		public static StackValue Multiply(StackValue left, StackValue right, bool checkOverflow, bool resolve)
		{
			StackValue first = resolve ? left.Resolve() : left;
			double x = first.ToDouble();
			StackValue second = resolve ? right.Resolve() : right;
			double y = second.ToDouble();
			return new DoubleValue(x * y);
		}

		public override sbyte ToSByte()
		{
			return (sbyte)value;
		}

		/// <summary>
		/// Truncates through int when the pointer size is 4 bytes and through long otherwise, so
		/// 3.7 gives a pointer value of 3 on either size.
		/// </summary>
		public override IntPtr ToIntPtr()
		{
			long result;
			if (IntPtr.Size == 4)
			{
				result = (int)value;
			}
			else
			{
				result = (long)value;
			}
			return new IntPtr(result);
		}

		public override short ToInt16()
		{
			return (short)value;
		}

		public override Type GetClrType()
		{
			return typeof(double);
		}

		public static StackValue Subtract(StackValue left, StackValue right, bool checkOverflow, bool resolve)
		{
			StackValue first = resolve ? left.Resolve() : left;
			double x = first.ToDouble();
			StackValue second = resolve ? right.Resolve() : right;
			double y = second.ToDouble();
			return new DoubleValue(x - y);
		}

		public override char ToChar()
		{
			// Goes through ushort first, so 65.9 becomes 65, which is 'A'.
			return (char)(ushort)value;
		}

		/// <summary>
		/// Unary minus on a double only flips the sign, so 0.0 gives -0.0 and NaN stays NaN. The
		/// operand is not resolved here.
		/// </summary>
		public static StackValue Negate(StackValue operand)
		{
			double x = operand.ToDouble();
			return new DoubleValue(-x);
		}

		/// <summary>
		/// Clone copies the double into a new cell, so a later SetValue on either cell leaves the
		/// other unchanged.
		/// </summary>
		public override StackValue Clone()
		{
			return new DoubleValue(value);
		}

		public override UIntPtr ToNativeUInt()
		{
			ulong result;
			if (IntPtr.Size == 4)
			{
				result = (uint)value;
			}
			else
			{
				result = (ulong)value;
			}
			return new UIntPtr(result);
		}

		public override ushort ToUInt16()
		{
			return (ushort)value;
		}

		public static StackValue Add(StackValue left, StackValue right, bool checkOverflow, bool resolve)
		{
			StackValue first = resolve ? left.Resolve() : left;
			double x = first.ToDouble();
			StackValue second = resolve ? right.Resolve() : right;
			double y = second.ToDouble();
			return new DoubleValue(x + y);
		}

		public override void SetValue(object obj)
		{
			value = Convert.ToDouble(obj);
		}

		public DoubleValue(double value)
		{
			this.value = value;
		}
	}

	private sealed partial class StringValue : CellHandle
	{
		private string text;

		/// <summary>
		/// Returns Object instead of the String code that the base GetTypeCode would derive from
		/// typeof(string).
		/// </summary>
		public override TypeCode GetTypeCode()
		{
			return TypeCode.Object;
		}

		public override StackValue Clone()
		{
			return new StringValue(text);
		}

		/// <summary>
		/// A null argument keeps the text null instead of passing it through Convert.ToString.
		/// </summary>
		public override void SetValue(object obj)
		{
			text = obj == null ? null : Convert.ToString(obj);
		}

		public override string ToString()
		{
			return text;
		}

		public override object GetRawValue()
		{
			return text;
		}

		/// <summary>
		/// Any non-null text is true, including an empty string. CellHandle's numeric reads instead
		/// parse the text through Convert, and null text reads as 0.
		/// </summary>
		public override bool ToBoolean()
		{
			return text != null;
		}

		public override Type GetClrType()
		{
			return typeof(string);
		}

		public StringValue(string text)
		{
			this.text = text;
		}
	}

	private sealed partial class Int16Value : StackValue
	{
		private short value;

		public override ushort ToUInt16()
		{
			return (ushort)value;
		}

		public override int ToInt32()
		{
			return value;
		}

		public override uint ToUInt32()
		{
			// Sign-extends, so -1 gives 4294967295.
			return (uint)value;
		}

		public override short ToInt16()
		{
			return value;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)value;
		}

		public override CellHandle AsNumeric()
		{
			return new Int32Value(ToInt32());
		}

		public override byte ToByte()
		{
			return (byte)value;
		}

		public override StackValue Clone()
		{
			return new Int16Value(value);
		}

		public override void SetValue(object obj)
		{
			value = Convert.ToInt16(obj);
		}

		public override object GetRawValue()
		{
			return value;
		}

		public Int16Value(short value)
		{
			this.value = value;
		}
	}

	private sealed partial class UInt16Value : StackValue
	{
		private ushort value;

		public override uint ToUInt32()
		{
			return value;
		}

		public override void SetValue(object obj)
		{
			value = Convert.ToUInt16(obj);
		}

		public override CellHandle AsNumeric()
		{
			return new Int32Value(ToInt32());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)value;
		}

		public override byte ToByte()
		{
			return (byte)value;
		}

		public override object GetRawValue()
		{
			return value;
		}

		public override ushort ToUInt16()
		{
			return value;
		}

		public override StackValue Clone()
		{
			return new UInt16Value(value);
		}

		public override Type GetClrType()
		{
			return typeof(ushort);
		}

		/// <summary>
		/// Reinterprets the 16 bits, so 65535 gives -1.
		/// </summary>
		public override short ToInt16()
		{
			return (short)value;
		}

		public override int ToInt32()
		{
			return value;
		}

		public UInt16Value(ushort value)
		{
			this.value = value;
		}
	}

	private sealed partial class BoolValue : StackValue
	{
		private bool value;

		public override StackValue Clone()
		{
			return new BoolValue(value);
		}

		public override CellHandle AsNumeric()
		{
			return new Int32Value(ToInt32());
		}

		public override object GetRawValue()
		{
			return value;
		}

		/// <summary>
		/// True maps to 1 and false to 0. Every other numeric read, and the base ToBoolean, goes
		/// through AsNumeric and this value.
		/// </summary>
		public override int ToInt32()
		{
			return value ? 1 : 0;
		}

		public override void SetValue(object obj)
		{
			value = Convert.ToBoolean(obj);
		}

		public BoolValue(bool value)
		{
			this.value = value;
		}
	}

	/// <summary>
	/// GetClrType and ToChar fall back to the base: the raw char's type, and the low 16 bits of the
	/// widened value.
	/// </summary>
	private sealed class CharValue : StackValue
	{
		private char value;

		public override int ToInt32()
		{
			return value;
		}

		public override byte ToByte()
		{
			return (byte)value;
		}

		public override object GetRawValue()
		{
			return value;
		}

		public override ushort ToUInt16()
		{
			return value;
		}

		public override short ToInt16()
		{
			return (short)value;
		}

		public override CellHandle AsNumeric()
		{
			return new Int32Value(ToInt32());
		}

		public override uint ToUInt32()
		{
			return value;
		}

		public override void SetValue(object obj)
		{
			// Convert.ToChar throws OverflowException for a number outside 0 to 65535; a
			// one-character string is accepted.
			value = Convert.ToChar(obj);
		}

		public override StackValue Clone()
		{
			return new CharValue(value);
		}

		public override sbyte ToSByte()
		{
			return (sbyte)value;
		}

		public CharValue(char value)
		{
			this.value = value;
		}
	}

	private sealed class ByteValue : StackValue
	{
		private byte value;

		public override Type GetClrType()
		{
			return typeof(byte);
		}

		public override void SetValue(object obj)
		{
			value = Convert.ToByte(obj);
		}

		public override int ToInt32()
		{
			return value;
		}

		public override short ToInt16()
		{
			return value;
		}

		public override CellHandle AsNumeric()
		{
			return new Int32Value(ToInt32());
		}

		public override StackValue Clone()
		{
			return new ByteValue(value);
		}

		public override object GetRawValue()
		{
			return value;
		}

		public override byte ToByte()
		{
			return value;
		}

		public override ushort ToUInt16()
		{
			return value;
		}

		public override uint ToUInt32()
		{
			return value;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)value;
		}

		public ByteValue(byte value)
		{
			this.value = value;
		}
	}

	private sealed class SByteValue : StackValue
	{
		private sbyte value;

		public override sbyte ToSByte()
		{
			return value;
		}

		/// <summary>
		/// Sign-extends: -1 gives 4294967295, and ToByte of -1 gives 255.
		/// </summary>
		public override uint ToUInt32()
		{
			return (uint)value;
		}

		public override StackValue Clone()
		{
			return new SByteValue(value);
		}

		public override object GetRawValue()
		{
			return value;
		}

		public override ushort ToUInt16()
		{
			return (ushort)value;
		}

		public override void SetValue(object obj)
		{
			value = Convert.ToSByte(obj);
		}

		public override int ToInt32()
		{
			return value;
		}

		public override byte ToByte()
		{
			return (byte)value;
		}

		public override CellHandle AsNumeric()
		{
			return new Int32Value(ToInt32());
		}

		public override short ToInt16()
		{
			return value;
		}

		public SByteValue(sbyte value)
		{
			this.value = value;
		}
	}

	private sealed partial class UInt32Value : StackValue
	{
		private uint value;

		public override StackValue Clone()
		{
			return new UInt32Value(value);
		}

		public override short ToInt16()
		{
			return (short)value;
		}

		public override int ToInt32()
		{
			return (int)value;
		}

		public override object GetRawValue()
		{
			return value;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)value;
		}

		public override CellHandle AsNumeric()
		{
			return new Int32Value(ToInt32());
		}

		public override uint ToUInt32()
		{
			return value;
		}

		public override ushort ToUInt16()
		{
			return (ushort)value;
		}

		public override Type GetClrType()
		{
			return typeof(uint);
		}

		public override void SetValue(object obj)
		{
			value = Convert.ToUInt32(obj);
		}

		public override byte ToByte()
		{
			return (byte)value;
		}

		public UInt32Value(uint value)
		{
			this.value = value;
		}
	}

	private sealed class UInt64Value : StackValue
	{
		private ulong value;

		public override ushort ToUInt16()
		{
			return (ushort)value;
		}

		public override long ToInt64()
		{
			return (long)value;
		}

		public override object GetRawValue()
		{
			return value;
		}

		public override short ToInt16()
		{
			return (short)value;
		}

		public override CellHandle AsNumeric()
		{
			return new Int64Value(ToInt64());
		}

		public override uint ToUInt32()
		{
			return (uint)value;
		}

		public override ulong ToUInt64()
		{
			return value;
		}

		public override StackValue Clone()
		{
			return new UInt64Value(value);
		}

		public override int ToInt32()
		{
			return (int)value;
		}

		public override byte ToByte()
		{
			return (byte)value;
		}

		public override void SetValue(object obj)
		{
			value = Convert.ToUInt64(obj);
		}

		public override sbyte ToSByte()
		{
			return (sbyte)value;
		}

		public UInt64Value(ulong value)
		{
			this.value = value;
		}
	}

	private sealed partial class ObjectValue : CellHandle
	{
		private object value;

		public override void SetValue(object obj)
		{
			value = obj;
		}

		/// <summary>
		/// Only the reference is copied, so a clone and its source share the same boxed or heap
		/// object.
		/// </summary>
		public override StackValue Clone()
		{
			return new ObjectValue(value);
		}

		public override Type GetClrType()
		{
			return typeof(object);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Object;
		}

		public override object GetRawValue()
		{
			return value;
		}

		/// <summary>
		/// True for any non-null object, even a boxed zero or false. CellHandle's numeric reads
		/// need the object to be IConvertible.
		/// </summary>
		public override bool ToBoolean()
		{
			return value != null;
		}

		/// <summary>
		/// Uses reference equality on the raw values, so two separately boxed equal numbers are not
		/// Equal. Past that test, a non-null right side gives Less and a null right side gives
		/// Greater. For example: null vs "a" is Less, "a" vs null is Greater, and two distinct
		/// non-null objects are Less in either order.
		/// </summary>
		public static StackValue CompareObjects(StackValue left, StackValue right)
		{
			object x = left.GetRawValue();
			object y = right.GetRawValue();
			int result;
			if (x == y)
			{
				result = BoxedPointerValue.CompareResultEqual;
			}
			else if (y != null)
			{
				result = BoxedPointerValue.CompareResultLess;
			}
			else
			{
				result = BoxedPointerValue.CompareResultGreater;
			}
			return new Int32Value(result);
		}

		public ObjectValue(object value)
		{
			this.value = value;
		}
	}

	private sealed partial class BoxedPointerValue : CellHandle
	{
		private Type valueType;

		/// <summary>
		/// Numeric reads and conversions go to this value. GetRawValue returns boxedValue instead,
		/// so the two can differ.
		/// </summary>
		private StackValue inner;

		private object boxedValue;

		public override object GetRawValue()
		{
			return boxedValue;
		}

		public override uint ToUInt32()
		{
			return inner.ToUInt32();
		}

		/// <summary>
		/// Reports the unsigned code that matches the pointer size: UInt32 with 4-byte pointers,
		/// UInt64 otherwise.
		/// </summary>
		public override TypeCode GetTypeCode()
		{
			if (IntPtr.Size != 4)
			{
				return TypeCode.UInt64;
			}
			return TypeCode.UInt32;
		}

		public override object ConvertTo(Type type, bool checkOverflow)
		{
			return inner.ConvertTo(type, checkOverflow);
		}

		public override IntPtr ToIntPtr()
		{
			return inner.ToIntPtr();
		}
	}

	private abstract class StackValue
	{
		/// <summary>
		/// Each kind creates a new cell of its own type holding the same value.
		/// </summary>
		public abstract StackValue Clone();

		public abstract object GetRawValue();

		public abstract void SetValue(object obj);

		/// <summary>
		/// The value in stack form. A kind that is not a CellHandle reads every value that it
		/// does not read itself through this widened cell.
		/// </summary>
		public abstract CellHandle AsNumeric();

		/// <summary>
		/// A null raw value reports typeof(object), so GetTypeCode on it gives Object instead of
		/// Empty.
		/// </summary>
		public virtual Type GetClrType()
		{
			object raw = GetRawValue();
			return raw == null ? typeof(object) : raw.GetType();
		}

		public virtual TypeCode GetTypeCode()
		{
			return Type.GetTypeCode(GetClrType());
		}

		/// <summary>
		/// Returns the value itself; the arithmetic helpers call it when their resolve flag is set,
		/// before reading operands.
		/// </summary>
		public virtual StackValue Resolve()
		{
			return this;
		}

		public virtual bool IsAccessor()
		{
			return false;
		}

		/// <summary>
		/// Sets the field on the raw value itself, so a boxed struct changes in place.
		/// </summary>
		public virtual void SetFieldValue(FieldInfo field, object value)
		{
			field.SetValue(GetRawValue(), value);
		}

		/// <summary>
		/// Boxes the value as the given primitive type through the matching read. With checkOverflow
		/// set an integer target is checked, and Convert throws OverflowException when the value
		/// does not fit. A type that is not primitive gets the raw value.
		/// </summary>
		public virtual object ConvertTo(Type type, bool checkOverflow)
		{
			// The pointer types are handled before the IsPrimitive test because IntPtr and UIntPtr
			// count as primitive. The switch's default case is therefore reached only for double.
			if (type == typeof(IntPtr))
			{
				return ToIntPtr();
			}
			if (type == typeof(UIntPtr))
			{
				return ToNativeUInt();
			}
			if (!type.IsPrimitive)
			{
				return GetRawValue();
			}
			TypeCode code = Type.GetTypeCode(type);
			// Checked targets go through Convert.ChangeType on the long value. With 300 and a byte
			// target this throws OverflowException, while the unchecked switch gives 300 & 0xFF =
			// 44. Char is checked this way as well.
			if (checkOverflow && code != TypeCode.Boolean && code != TypeCode.Single && code != TypeCode.Double)
			{
				return Convert.ChangeType(ToInt64(), type);
			}
			switch (code)
			{
				case TypeCode.Boolean:
					return ToBoolean();
				case TypeCode.Char:
					return ToChar();
				case TypeCode.SByte:
					return ToSByte();
				case TypeCode.Byte:
					return ToByte();
				case TypeCode.Int16:
					return ToInt16();
				case TypeCode.UInt16:
					return ToUInt16();
				case TypeCode.Int32:
					return ToInt32();
				case TypeCode.UInt32:
					return ToUInt32();
				case TypeCode.Int64:
					return ToInt64();
				case TypeCode.UInt64:
					return ToUInt64();
				case TypeCode.Single:
					return ToSingle();
				default:
					return ToDouble();
			}
		}

		/// <summary>
		/// Reads through AsNumeric; CellHandle overrides this, so reading a CellHandle does not
		/// call back into itself.
		/// </summary>
		public virtual long ToInt64()
		{
			return AsNumeric().ToInt64();
		}

		public virtual double ToDouble()
		{
			return AsNumeric().ToDouble();
		}

		/// <summary>
		/// Any nonzero long is true, so a value of 256 is true even though its ToByte is 0.
		/// </summary>
		public virtual bool ToBoolean()
		{
			return ToInt64() != 0;
		}

		public virtual byte ToByte()
		{
			// Keeps only the low bits of the long: 300 gives 44 and -1 gives 255. The narrower
			// reads below follow the same rule at their own widths.
			return unchecked((byte)ToInt64());
		}

		public virtual sbyte ToSByte()
		{
			return unchecked((sbyte)ToInt64());
		}

		public virtual short ToInt16()
		{
			return unchecked((short)ToInt64());
		}

		public virtual ushort ToUInt16()
		{
			return unchecked((ushort)ToInt64());
		}

		public virtual char ToChar()
		{
			// Takes the low 16 bits, so 65601 gives 'A' (65).
			return (char)ToUInt16();
		}

		public virtual int ToInt32()
		{
			return unchecked((int)ToInt64());
		}

		public virtual uint ToUInt32()
		{
			return unchecked((uint)ToInt64());
		}

		public virtual ulong ToUInt64()
		{
			return unchecked((ulong)ToInt64());
		}

		/// <summary>
		/// Rounds the double read to the nearest float; magnitudes beyond float range become
		/// infinity.
		/// </summary>
		public virtual float ToSingle()
		{
			return (float)ToDouble();
		}

		/// <summary>
		/// Same split as DoubleValue's: through int on a 4-byte pointer size, through long
		/// otherwise.
		/// </summary>
		public virtual IntPtr ToIntPtr()
		{
			long result;
			if (IntPtr.Size == 4)
			{
				result = ToInt32();
			}
			else
			{
				result = ToInt64();
			}
			return new IntPtr(result);
		}

		/// <summary>
		/// Returns the same value as ToIntPtr, as the nint type; ToPointer goes through this
		/// method.
		/// </summary>
		public virtual nint AsIntPtr()
		{
			return ToIntPtr();
		}

		/// <summary>
		/// Uses the 32-bit unsigned read when the pointer size is 4 bytes and the 64-bit read
		/// otherwise, so -1 becomes the all-ones value of either width.
		/// </summary>
		public virtual UIntPtr ToNativeUInt()
		{
			ulong result;
			if (IntPtr.Size == 4)
			{
				result = ToUInt32();
			}
			else
			{
				result = ToUInt64();
			}
			return new UIntPtr(result);
		}

		public virtual unsafe void* ToPointer()
		{
			return AsIntPtr().ToPointer();
		}
	}

	/// <summary>
	/// A value in stack form: it is its own numeric cell and reads its own raw value.
	/// </summary>
	private abstract class CellHandle : StackValue
	{
		public override CellHandle AsNumeric()
		{
			return this;
		}

		/// <summary>
		/// Convert.ToInt64 on the raw object rounds a fractional value to the nearest even: 2.5
		/// gives 2 and 3.5 gives 4. A kind that needs a different rule overrides this method.
		/// </summary>
		public override long ToInt64()
		{
			return Convert.ToInt64(GetRawValue());
		}

		public override double ToDouble()
		{
			return Convert.ToDouble(GetRawValue());
		}
	}

	private sealed class Int32Value : CellHandle
	{
		private int value;

		public override StackValue Clone()
		{
			return new Int32Value(value);
		}

		public override object GetRawValue()
		{
			return value;
		}

		public override void SetValue(object obj)
		{
			value = Convert.ToInt32(obj);
		}

		public override long ToInt64()
		{
			return value;
		}

		public Int32Value(int value)
		{
			this.value = value;
		}
	}

	private sealed class Int64Value : CellHandle
	{
		private long value;

		public override StackValue Clone()
		{
			return new Int64Value(value);
		}

		public override object GetRawValue()
		{
			return value;
		}

		/// <summary>
		/// Convert.ToInt64 rounds a fractional argument to the nearest even and throws
		/// OverflowException above long's range.
		/// </summary>
		public override void SetValue(object obj)
		{
			value = Convert.ToInt64(obj);
		}

		public override long ToInt64()
		{
			return value;
		}

		public Int64Value(long value)
		{
			this.value = value;
		}
	}
}
