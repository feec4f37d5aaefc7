/*
 * Checks the interpreter's stack values directly with xUnit facts, building each value by hand and
 * asserting conversions, arithmetic, comparisons, cloning, and loads and stores through locations.
 * Comparisons return flag codes: 4 for equal, 32 for greater, 64 for less or unordered. Tests that
 * touch unmanaged memory allocate it with Marshal and free it in a finally block, so a failing
 * assertion does not leak it.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public partial class ILInterpreter
{
	/// <summary>
	/// These enums use other underlying types to show that the underlying width and sign, not the
	/// enum itself, decide readings and type codes.
	/// </summary>
	public enum UIntKind : uint { Max = uint.MaxValue }

	public enum ByteKind : byte { High = 200 }

	public enum LongKind : long { Big = 1L << 40 }

	public enum ULongKind : ulong { Max = ulong.MaxValue }

	/// <summary>
	/// A mutable struct that shows whether a field store lands in the original storage or in a
	/// copy.
	/// </summary>
	public struct Point
	{
		public int X;
		public int Y;
	}

	public class Box
	{
		public int X;
	}

	public class JobTests
	{
		private static readonly FieldInfo PointX = typeof(Point).GetField("X");

		/// <summary>
		/// Boxes an address as a typed pointer, passing the same pointer type to both Pointer.Box
		/// and the wrapper.
		/// </summary>
		private static unsafe BoxedPointerValue PointerTo(IntPtr address, Type type)
		{
			return new BoxedPointerValue(Pointer.Box(address.ToPointer(), type), type);
		}

		[Fact]
		public void FloatingPointArithmeticAndComparison()
		{
			// Double division follows IEEE rules, so a zero divisor gives infinity or NaN instead
			// of throwing.
			Assert.Equal(double.PositiveInfinity, DoubleValue.Divide(new DoubleValue(1.0), new Int32Value(0), false).ToDouble());
			Assert.True(double.IsNaN(DoubleValue.Divide(new DoubleValue(0.0), new DoubleValue(0.0), false).ToDouble()));
			Assert.Equal(double.PositiveInfinity, DoubleValue.Multiply(new DoubleValue(1e308), new Int32Value(10), true, false).ToDouble());
			// Friday reads as 5, so 5 + 0.5 = 5.5.
			Assert.Equal(5.5, DoubleValue.Add(new EnumValue(DayOfWeek.Friday), new DoubleValue(0.5), false, true).ToDouble());
			Assert.Equal(1.5, DoubleValue.Subtract(new DoubleValue(2.5), new Int64Value(1), false, false).ToDouble());
			Assert.Equal(-2.5, DoubleValue.Negate(new DoubleValue(2.5)).ToDouble());
			Assert.Equal(4, DoubleValue.Compare(new DoubleValue(2), new Int32Value(2), false).ToInt32());
			Assert.Equal(32, DoubleValue.Compare(new DoubleValue(3), new DoubleValue(2), false).ToInt32());
			Assert.Equal(64, DoubleValue.Compare(new DoubleValue(1), new DoubleValue(2), false).ToInt32());
			// NaN on either side yields 64, so an unordered pair reads like less.
			Assert.Equal(64, DoubleValue.Compare(new DoubleValue(double.NaN), new DoubleValue(2), false).ToInt32());
			Assert.Equal(64, DoubleValue.Compare(new DoubleValue(2), new DoubleValue(double.NaN), false).ToInt32());
		}

		[Fact]
		public void PointerArithmeticAndComparison()
		{
			IntPtr buffer = Marshal.AllocHGlobal(16);
			try
			{
				BoxedPointerValue p = PointerTo(buffer, typeof(int*));
				// Adding 8 to an int* moves 8 bytes, not 8 elements, and keeps the pointer type;
				// the integer may be either operand.
				StackValue sum = BoxedPointerValue.AddPointerValues(p, new Int32Value(8), false, false);
				Assert.Equal(buffer + 8, sum.ToIntPtr());
				Assert.Equal(typeof(int*), sum.GetClrType());
				Assert.Equal(buffer + 8, BoxedPointerValue.AddPointerValues(new Int64Value(8), p, false, false).ToIntPtr());
				Assert.Equal(8, BoxedPointerValue.SubtractPointerValues(sum, p, false, false).ToInt64());
				Assert.Equal(64, BoxedPointerValue.CompareValues(p, sum, false).ToInt32());
				// A clone shares the boxed pointer, so it compares equal.
				Assert.Equal(4, BoxedPointerValue.CompareValues(p, p.Clone(), false).ToInt32());

				// An all-ones address ranks above 1 with the flag set, as an unsigned value would,
				// and below 1 without it, as -1 would.
				BoxedPointerValue ones = PointerTo(new IntPtr(-1), typeof(int*));
				Assert.Equal(32, BoxedPointerValue.CompareValues(ones, new Int32Value(1), true).ToInt32());
				Assert.Equal(64, BoxedPointerValue.CompareValues(ones, new Int32Value(1), false).ToInt32());
				// With both flags set, adding 1 to all ones throws instead of wrapping.
				Assert.Throws<OverflowException>(() => BoxedPointerValue.AddPointerValues(ones, new Int32Value(1), true, true));

				// SetValue replaces the address from a raw boxed pointer; the value is true when
				// the address is nonzero.
				p.SetValue(((BoxedPointerValue)sum).GetRawValue());
				Assert.Equal((long)buffer + 8, p.ToInt64());
				Assert.Equal(TypeCode.UInt64, p.GetTypeCode());
				Assert.True(p.ToBoolean());
				Assert.False(PointerTo(IntPtr.Zero, typeof(int*)).ToBoolean());
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		[Fact]
		public void ObjectReferencesCompareAndTest()
		{
			object one = 1;
			// Comparison is by reference: two separate boxes of 1 are distinct and give 64, and
			// any object ranks above null.
			Assert.Equal(4, ObjectValue.CompareObjects(new ObjectValue(one), new ObjectValue(one)).ToInt32());
			Assert.Equal(64, ObjectValue.CompareObjects(new ObjectValue(1), new ObjectValue(1)).ToInt32());
			Assert.Equal(32, ObjectValue.CompareObjects(new ObjectValue(one), new ObjectValue(null)).ToInt32());
			Assert.Equal(4, ObjectValue.CompareObjects(new ObjectValue(null), new ObjectValue(null)).ToInt32());

			StringValue text = new StringValue("a");
			// A StringValue is true when it is not null, so an empty string is true; a non-string
			// store such as 12 reads back as "12".
			text.SetValue(null);
			Assert.False(text.ToBoolean());
			Assert.Null(text.ToString());
			text.SetValue(12);
			Assert.Equal("12", text.ToString());
			Assert.True(new StringValue("").ToBoolean());

			Assert.Throws<InvalidCastException>(() => new ArrayAdapter(new int[1]).SetValue("x"));
			MethodInfo method = typeof(JobTests).GetMethod(nameof(ObjectReferencesCompareAndTest));
			Assert.Equal(method.MethodHandle.GetFunctionPointer(), new MethodValue(method).AsIntPtr());
			Assert.NotEqual(IntPtr.Zero, new MethodValue(method).AsIntPtr());
		}

		[Fact]
		public void NarrowIntegerKinds()
		{
			// Reads reinterpret at the requested width, so short -1 is ushort 65535, while
			// AsNumeric widens it to a signed Int32Value.
			Int16Value minusOne = new Int16Value(-1);
			Assert.Equal(65535, minusOne.ToUInt16());
			Assert.Equal(-1, Assert.IsType<Int32Value>(minusOne.AsNumeric()).ToInt32());
			Assert.Equal(-1L, minusOne.ToInt64());
			Assert.Equal(-1.0, minusOne.ToDouble());
			Assert.Equal(typeof(short), minusOne.GetClrType());
			Assert.Throws<OverflowException>(() => minusOne.SetValue(40000));

			Assert.Equal(65.0, new CharValue('A').ToDouble());
			Assert.Equal(-1, new CharValue('\uFFFF').ToInt16());
			Assert.Equal(4294967295u, new SByteValue(-1).ToUInt32());
			Assert.Equal(-56, new ByteValue(200).ToSByte());
			// Unsigned kinds widen to the signed stack kind of their width, so their maximum
			// values become -1.
			Assert.Equal(-1, Assert.IsType<Int32Value>(new UInt32Value(uint.MaxValue).AsNumeric()).ToInt32());
			Assert.Equal(-1L, Assert.IsType<Int64Value>(new UInt64Value(ulong.MaxValue).AsNumeric()).ToInt64());
			Assert.Equal(1L, new BoolValue(true).ToInt64());
		}

		[Fact]
		public void NativeSizeIntegersAndConversion()
		{
			NativeIntValue minusFive = new NativeIntValue(-5);
			Assert.Equal(-5L, minusFive.ToInt64());
			Assert.Equal(TypeCode.Int64, minusFive.GetTypeCode());
			Assert.True(minusFive.ToBoolean());
			Assert.False(new NativeIntValue(0).ToBoolean());
			minusFive.SetValue((nint)7);
			Assert.Equal(7L, minusFive.ToInt64());

			NativeUIntValue max = new NativeUIntValue(nuint.MaxValue);
			// nuint max reads as long -1, and converting 3.7 to a native int truncates it to 3.
			Assert.Equal(-1L, max.ToInt64());
			Assert.Equal(nuint.MaxValue, max.ToNativeUInt());
			Assert.Equal((nint)3, new DoubleValue(3.7).ToIntPtr());
			Assert.Equal(nuint.MaxValue, new Int32Value(-1).ToNativeUInt());

			// Unchecked narrowing keeps the low 8 bits, 300 - 256 = 44; checked narrowing throws.
			Assert.Equal((byte)44, new Int32Value(300).ConvertTo(typeof(byte), false));
			Assert.Throws<OverflowException>(() => new Int32Value(300).ConvertTo(typeof(byte), true));
			Assert.Equal(2.5, new DoubleValue(2.5).ConvertTo(typeof(double), false));
			Assert.Equal(5L, new NativeIntValue(5).ConvertTo(typeof(long), false));
		}

		[Fact]
		public void EnumValues()
		{
			EnumValue friday = new EnumValue(DayOfWeek.Friday);
			Assert.Equal(5, friday.ToInt32());
			Assert.Equal(typeof(DayOfWeek), friday.GetClrType());
			Assert.Equal(TypeCode.Int32, friday.GetTypeCode());
			// Resolve drops the DayOfWeek type, leaving a plain Int32Value.
			Assert.Equal(5, Assert.IsType<Int32Value>(friday.Resolve()).ToInt32());

			// The underlying type decides: uint max reads as int -1, byte 200 stays 200, and a
			// long enum reports Int64.
			Assert.Equal(-1, new EnumValue(UIntKind.Max).ToInt32());
			Assert.Equal(200, new EnumValue(ByteKind.High).ToInt32());
			Assert.Equal(TypeCode.Int64, new EnumValue(LongKind.Big).GetTypeCode());
			Assert.Equal(ulong.MaxValue, new EnumValue(ULongKind.Max).ToUInt64());

			// Null is rejected, but an enum of another type is accepted and changes the reported
			// type and type code.
			Assert.Throws<ArgumentException>(() => friday.SetValue(null));
			friday.SetValue(LongKind.Big);
			Assert.Equal(1L << 40, friday.ToInt64());
			Assert.Equal(typeof(LongKind), friday.GetClrType());
			Assert.Equal(TypeCode.Int64, friday.GetTypeCode());
		}

		[Fact]
		public void CloningValues()
		{
			StructValue point = new StructValue(new Point { X = 1, Y = 2 });
			// A struct clone is a separate, equal box, so writing X on the copy leaves the
			// original at 1.
			StackValue copy = point.Clone();
			Assert.NotSame(point.GetRawValue(), copy.GetRawValue());
			Assert.Equal(point.GetRawValue(), copy.GetRawValue());
			copy.SetFieldValue(PointX, 9);
			Assert.Equal(9, ((Point)copy.GetRawValue()).X);
			Assert.Equal(1, ((Point)point.GetRawValue()).X);
			Assert.Throws<ArgumentException>(() => point.SetValue("text"));
			Assert.Equal(typeof(ValueType), point.GetClrType());

			ArrayAdapter array = new ArrayAdapter(new int[2]);
			// Arrays and boxed pointers clone by sharing the same underlying object.
			Assert.Same(array.GetRawValue(), array.Clone().GetRawValue());
			BoxedPointerValue pointer = PointerTo(new IntPtr(16), typeof(int*));
			Assert.Same(pointer.GetRawValue(), pointer.Clone().GetRawValue());

			StackValue[] originals = { new Int32Value(3), new DoubleValue(3), new EnumValue(DayOfWeek.Wednesday) };
			foreach (StackValue original in originals)
			{
				StackValue clone = original.Clone();
				Assert.Equal(original.GetRawValue(), clone.GetRawValue());
				// Scalar clones are independent; Wednesday is 3, so all three originals still read
				// 3.
				clone.SetValue(original is EnumValue ? DayOfWeek.Monday : 4);
				Assert.Equal(3, original.ToInt32());
			}

			Assert.Throws<InvalidOperationException>(() => new BarrierValueWrapper(new Int32Value(1)).Clone());
		}

		[Fact]
		public void LoadingAndStoringThroughLocations()
		{
			Point[] points = new Point[2];
			// The field store goes through the array element, so points[1] itself changes.
			FieldAccess field = new FieldAccess(PointX, new ArrayAccess(points, 1));
			field.SetValue(7);
			Assert.Equal(7, points[1].X);
			Assert.True(field.IsAccessor());

			Box box = new Box();
			new FieldAccess(typeof(Box).GetField("X"), new ObjectValue(box)).SetValue(3);
			Assert.Equal(3, box.X);

			byte[] bytes = new byte[1];
			// Element stores convert to the element type with overflow checks: 200 fits a byte,
			// 300 throws, and 65 becomes 'A' in a char array.
			ArrayAccess element = new ArrayAccess(bytes, 0);
			element.SetValue(200);
			Assert.Equal(200, bytes[0]);
			Assert.Throws<OverflowException>(() => element.SetValue(300));
			Assert.Equal(typeof(byte), element.GetClrType());
			char[] chars = new char[1];
			new ArrayAccess(chars, 0).SetValue(65);
			Assert.Equal('A', chars[0]);
			Assert.Equal(42, new ArrayAccess(new[] { 0, 42 }, 1).ToInt32());

			Int16Value primary = new Int16Value(0);
			ObjectValue secondary = new ObjectValue(null);
			DualValueAccessor dual = new DualValueAccessor(primary, secondary);
			// Both targets receive the converted short, so the object target holds (short)7, not
			// an int.
			dual.SetValue(7);
			Assert.Equal((short)7, primary.GetRawValue());
			Assert.Equal((short)7, secondary.GetRawValue());
			Assert.True(dual.IsAccessor());
			Assert.True(dual.ToBoolean());
			Assert.False(new DualValueAccessor(new Int32Value(0), new ObjectValue(null)).ToBoolean());

			StructValue inner = new StructValue(new Point());
			// Field writes, whole-value writes and type queries pass through to the wrapped
			// StructValue.
			ForwardingAdapter forward = new ForwardingAdapter(inner);
			forward.SetFieldValue(PointX, 5);
			Assert.Equal(5, ((Point)forward.GetRawValue()).X);
			Assert.Equal(typeof(ValueType), forward.GetClrType());
			forward.SetValue(new Point { X = 6 });
			Assert.Equal(6, ((Point)inner.GetRawValue()).X);
			Assert.True(forward.IsAccessor());

			IntPtr memory = Marshal.AllocHGlobal(16);
			try
			{
				PointerValue target = new PointerValue(memory, typeof(int));
				target.SetValue(42);
				Assert.Equal(42, target.ToInt32());
				Assert.Equal(42, target.GetRawValue());
				Assert.True(target.IsAccessor());
				// Each read takes memory fresh at the width it names, so raw writes show through:
				// byte 0xFF reads as sbyte -1, and 0x0041 reads as 'A'.
				Marshal.WriteByte(memory, 0xFF);
				Assert.Equal(-1, target.ToSByte());
				Marshal.WriteInt16(memory, 0x0041);
				Assert.Equal('A', target.ToChar());
				Marshal.WriteInt64(memory, BitConverter.DoubleToInt64Bits(2.25));
				Assert.Equal(2.25, target.ToDouble());

				Marshal.StructureToPtr(new Point { X = 11, Y = 12 }, memory, false);
				// A field access through a Point* reads X straight from unmanaged memory.
				StackValue owner = PointerTo(memory, typeof(Point*));
				Assert.Equal(11, new FieldAccess(PointX, owner).GetRawValue());
			}
			finally
			{
				Marshal.FreeHGlobal(memory);
			}
		}

		[Fact]
		public void VolatileAccess()
		{
			Int32Value inner = new Int32Value(5);
			BarrierValueWrapper wrapper = new BarrierValueWrapper(inner);
			Assert.Equal(5, wrapper.ToInt32());
			Assert.Equal(5.0, wrapper.ToDouble());
			Assert.Equal(typeof(int), wrapper.GetClrType());
			Assert.Equal(TypeCode.Int32, wrapper.GetTypeCode());
			// AsNumeric returns the wrapper itself, and the wrapper counts as an accessor only
			// when its inner value does.
			Assert.Same(wrapper, wrapper.AsNumeric());
			wrapper.SetValue(9);
			Assert.Equal(9, inner.ToInt32());
			Assert.True(new BarrierValueWrapper(new ArrayAccess(new int[1], 0)).IsAccessor());
			Assert.False(wrapper.IsAccessor());
		}
	}

	public class RuleTests
	{
		[Fact]
		public void ConvertToChecksOnlyWhenAsked()
		{
			// Overflow checks happen only when asked for, so unchecked -1 becomes ulong max.
			Assert.Equal(ulong.MaxValue, new Int32Value(-1).ConvertTo(typeof(ulong), false));
			Assert.Throws<OverflowException>(() => new Int32Value(-1).ConvertTo(typeof(ulong), true));
			// Doubles truncate before the range check, so 255.9 fits a byte but 256.5 throws.
			Assert.Equal((byte)255, new DoubleValue(255.9).ConvertTo(typeof(byte), true));
			Assert.Throws<OverflowException>(() => new DoubleValue(256.5).ConvertTo(typeof(byte), true));
			// IntPtr, bool and object targets succeed even when checked, and any nonzero long
			// converts to true.
			Assert.Equal((nint)(-1), new Int32Value(-1).ConvertTo(typeof(IntPtr), true));
			Assert.Equal(true, new Int64Value(1L << 40).ConvertTo(typeof(bool), true));
			Assert.Equal(5, new Int32Value(5).ConvertTo(typeof(object), true));
		}

		[Fact]
		public void LocationsReadTheirRawValueWhileNarrowKindsWiden()
		{
			ArrayAccess element = new ArrayAccess(new[] { uint.MaxValue }, 0);
			// The location reads its stored uint as unsigned, 4294967295, whereas UInt32Value's
			// double reading is -1.
			Assert.Equal(4294967295L, element.ToInt64());
			Assert.Equal(-1, element.ToInt32());
			Assert.Equal(4294967295.0, element.ToDouble());
			Assert.Equal(-1.0, new UInt32Value(uint.MaxValue).ToDouble());
			Assert.Equal(TypeCode.UInt32, element.GetTypeCode());
		}

		[Fact]
		public void PointerArithmeticWrapsOnlyUnchecked()
		{
			BoxedPointerValue zero = new BoxedPointerValue(null, typeof(int*));
			// A null pointer is address zero; subtracting 1 wraps to all ones unless both flags
			// are set, and with only one flag set, addition wraps back to 1.
			StackValue ones = BoxedPointerValue.SubtractPointerValues(zero, new Int32Value(1), false, true);
			Assert.Equal(-1L, ones.ToInt64());
			Assert.Equal(1L, BoxedPointerValue.AddPointerValues(ones, new Int32Value(2), false, true).ToInt64());
			Assert.Equal(1L, BoxedPointerValue.AddPointerValues(ones, new Int32Value(2), true, false).ToInt64());
			Assert.Throws<OverflowException>(() => BoxedPointerValue.SubtractPointerValues(zero, new Int32Value(1), true, true));
			// Two plain integers are not pointer arithmetic, so adding them throws
			// InvalidCastException.
			Assert.Throws<InvalidCastException>(() => BoxedPointerValue.AddPointerValues(new Int32Value(1), new Int32Value(2), false, false));
			Assert.False(zero.ToBoolean());
		}

		[Fact]
		public void StoresConvertToTheElementType()
		{
			IntPtr memory = Marshal.AllocHGlobal(8);
			try
			{
				Marshal.WriteInt64(memory, 0);
				PointerValue target = new PointerValue(memory + 1, typeof(byte));
				// The byte lands at offset 1, so the long read from the start holds 200 << 8 =
				// 51200.
				target.SetValue(200);
				Assert.Equal(200L << 8, Marshal.ReadInt64(memory));
				Assert.Equal((byte)200, target.GetRawValue());
				Assert.Throws<OverflowException>(() => target.SetValue(300));
			}
			finally
			{
				Marshal.FreeHGlobal(memory);
			}

			string[] names = { "a" };
			new ArrayAccess(names, 0).SetValue("b");
			Assert.Equal("b", names[0]);
			Box[] boxes = { new Box() };
			Box first = boxes[0];
			// The field store changes the existing object in place, so the array slot keeps the
			// same reference.
			new FieldAccess(typeof(Box).GetField("X"), new ArrayAccess(boxes, 0)).SetValue(4);
			Assert.Same(first, boxes[0]);
			Assert.Equal(4, first.X);
		}

		[Fact]
		public void TruthAndSignOfFloatsAndEnums()
		{
			// A double is true when it is nonzero: NaN is true, and negative zero is false.
			Assert.True(new DoubleValue(double.NaN).ToBoolean());
			Assert.False(new DoubleValue(-0.0).ToBoolean());
			Assert.Equal((nint)(-1), new EnumValue(UIntKind.Max).AsIntPtr());
			Assert.Equal(nuint.MaxValue, new EnumValue(ULongKind.Max).ToNativeUInt());
			// Cloning a StructValue that holds null yields null.
			Assert.Null(new StructValue(null).Clone().GetRawValue());
		}
	}
}
