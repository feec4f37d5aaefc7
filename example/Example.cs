/*
 * Runs a console demonstration of interpreter stack values: double division and comparison,
 * offsetting a typed pointer into an unmanaged buffer, narrowing stores into a byte array that
 * throw on overflow, a store through a tuple field of an array element, and reading an enum as its
 * integer.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class ILInterpreter
{
	static unsafe void Main()
	{
		StackValue seven = new DoubleValue(7.0);
		StackValue two = new DoubleValue(2.0);
		Console.WriteLine("7 / 2 = " + DoubleValue.Divide(seven, two, false).ToDouble());
		// A zero Int32Value divisor is widened to double, so the result is infinity rather than an
		// exception.
		Console.WriteLine("7 / 0 = " + DoubleValue.Divide(seven, new Int32Value(0), false).ToDouble());
		Console.WriteLine("compare 7 with 2 = " + DoubleValue.Compare(seven, two, false).ToInt32() + " (32: greater)");

		IntPtr buffer = Marshal.AllocHGlobal(16);
		BoxedPointerValue pointer = new BoxedPointerValue(Pointer.Box(buffer.ToPointer(), typeof(int*)), typeof(int*));
		StackValue moved = BoxedPointerValue.AddPointerValues(pointer, new Int32Value(8), false, false);
		// The offset is counted in bytes, so this prints 8; the buffer is freed only after this
		// read.
		Console.WriteLine("pointer + 8 is " + (moved.ToInt64() - buffer) + " bytes past the buffer, as " + moved.GetClrType());
		Marshal.FreeHGlobal(buffer);

		byte[] bytes = new byte[1];
		ArrayAccess element = new ArrayAccess(bytes, 0);
		element.SetValue(200);
		Console.WriteLine("bytes[0] = " + bytes[0]);
		try
		{
			element.SetValue(300);
		}
		catch (OverflowException error)
		{
			Console.WriteLine("storing 300: " + error.GetType().Name);
		}

		(int, int)[] pairs = new (int, int)[2];
		FieldInfo first = typeof((int, int)).GetField("Item1");
		new FieldAccess(first, new ArrayAccess(pairs, 1)).SetValue(42);
		Console.WriteLine("pairs[1] = " + pairs[1]);

		StackValue day = new EnumValue(DayOfWeek.Friday);
		Console.WriteLine(day.GetRawValue() + " reads as " + day.Resolve().ToInt32());
	}
}
