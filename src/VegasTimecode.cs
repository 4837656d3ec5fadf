/*
 * Extends Timecode with comparison and arithmetic by Nanos value, factories from milliseconds and
 * seconds, stepping by frames and rounding to the nearest frame. It also adds a TypeConverter that
 * parses and formats timecodes as text in the current project's ruler format. The equality
 * operators accept any Timecode by first copying it into a VegasTimecode, which lets helpers such
 * as the marker lookups compare positions by value. Frame operations rely on the base class
 * FrameCount property to convert between frames and Nanos.
 */
using System.ComponentModel;
using Sony.Vegas;
using QuanoDor.Controls.Diags;

namespace QuanoDor.SoltaDor
{
	/// <summary>VegasTimecode</summary>

	[TypeConverter(typeof(VegasTimecodeTypeConverter))]
	public class VegasTimecode : Timecode
	{
		#region Construction

		public VegasTimecode() : base()
		{
		}

		public VegasTimecode(string timestamp) : base(timestamp)
		{
		}

		public VegasTimecode(double milliseconds) : base(milliseconds)
		{
		}

		public VegasTimecode(Timecode timecode)
		{
			// A null argument leaves the default value from the base constructor.
			if(timecode == null)
				return;

			Nanos = timecode.Nanos;
		}

		public static Timecode FromMilliseconds(double milliseconds)
		{
			VegasTimecode timecode = new VegasTimecode();
			// One Nanos unit is 1/10000 of a millisecond, so 2.5 ms gives 25000. The cast
			// truncates any smaller fraction toward zero.
			timecode.Nanos = (long)(milliseconds * 10000.0);
			return timecode;
		}

		public static Timecode FromSeconds(double seconds)
		{
			VegasTimecode timecode = new VegasTimecode();
			// This uses the same unit, 10^7 per second, so 1.5 s gives 15000000.
			timecode.Nanos = (long)(seconds * 10000000.0);
			return timecode;
		}

		#endregion

		#region Operators
		
		public static bool operator == (VegasTimecode left,Timecode right)
		{
			// A null side counts as long.MinValue, so two nulls compare equal and null against a
			// timecode compares unequal. The object casts keep these checks from calling the
			// overloaded operators again.
			return ((object)left != null ? left.Nanos : long.MinValue) == ((object)right != null ? new VegasTimecode(right).Nanos : long.MinValue);
		}

		public static bool operator == (Timecode left,VegasTimecode right)
		{
			return ((object)left != null ? new VegasTimecode(left).Nanos : long.MinValue) == ((object)right != null ? right.Nanos : long.MinValue);
		}

		public static bool operator == (VegasTimecode left,VegasTimecode right)
		{
			return ((object)left != null ? left.Nanos : long.MinValue) == ((object)right != null ? right.Nanos : long.MinValue);
		}

		public static bool operator != (VegasTimecode left,Timecode right)
		{
			return !(((object)left != null ? left.Nanos : long.MinValue) == ((object)right != null ? new VegasTimecode(right).Nanos : long.MinValue));
		}

		public static bool operator != (Timecode left,VegasTimecode right)
		{
			return !(((object)left != null ? new VegasTimecode(left).Nanos : long.MinValue) == ((object)right != null ? right.Nanos : long.MinValue));
		}

		public static bool operator != (VegasTimecode left,VegasTimecode right)
		{
			return !(((object)left != null ? left.Nanos : long.MinValue) == ((object)right != null ? right.Nanos : long.MinValue));
		}

		public static VegasTimecode operator - (VegasTimecode left,VegasTimecode right)
		{
			VegasTimecode timecode = new VegasTimecode();
			timecode.Nanos = left.Nanos - right.Nanos;
			return timecode;
		}

		public static VegasTimecode operator + (VegasTimecode left,VegasTimecode right)
		{
			VegasTimecode timecode = new VegasTimecode();
			timecode.Nanos = right.Nanos + left.Nanos;
			return timecode;
		}

		#endregion

		#region Overrides

		public override bool Equals(object obj)
		{
			// Any Timecode whose base CompareTo gives zero counts as equal, not only a
			// VegasTimecode.
			return obj is Timecode && base.CompareTo(obj) == 0;
		}

		public override int GetHashCode()
		{
			// The hash is based on Nanos, which keeps it consistent with equality by value.
			return Nanos.GetHashCode();
		}

		#endregion
		

		#region Methods
		
		/// <summary>
		/// Changes this instance in place and returns it so calls can be chained.
		/// </summary>
		public VegasTimecode AddFrames(int frames)
		{
			FrameCount += frames;
			return this;
		}

		public void QuantizeToFrames()
		{
			// Rounds this instance in place to the nearest frame boundary.
			FrameCount = Quantize(this).FrameCount;
		}

		public static VegasTimecode Quantize(Timecode timecode)
		{
			VegasTimecode quantize = new VegasTimecode(timecode);
			// The original time is kept so it can be compared with the frame boundaries found
			// below.
			long time = quantize.Nanos;
			// Setting FrameCount snaps to the start of the current frame, giving frameStart.
			quantize.FrameCount += 0L;
			long frameStart = quantize.Nanos;
			quantize.FrameCount ++;
			long nextFrameStart = quantize.Nanos;
			
			// For example, with frames 400000 Nanos long and time 900000, frameStart is 800000,
			// nextFrameStart is 1200000 and halfFrame is 200000.
			long halfFrame = (nextFrameStart - frameStart) / 2L;
			
			// In that example 900000 < 1000000, so the result steps back to 800000. A time of
			// 1000000 or more would stay at 1200000, so exact halves round up.
			if (time < frameStart + halfFrame)
				quantize.FrameCount--;

			return quantize;
		}
		#endregion
	}

	public class VegasTimecodeTypeConverter: TypeConverter
	{
		#region TypeConverter implementation

		/// <summary>
		/// Adds string as a source type and leaves every other type to the base converter.
		/// </summary>
		public override bool CanConvertFrom(ITypeDescriptorContext context, System.Type sourceType)
		{
			if(sourceType == typeof(System.String))
				return true;

			return base.CanConvertFrom (context, sourceType);
		}
		
		public override bool CanConvertTo(ITypeDescriptorContext context, System.Type destinationType)
		{
			if(destinationType == typeof(System.String))
				return true;

			return base.CanConvertTo (context, destinationType);
		}
		
		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			if(value is System.String)
				return new VegasTimecode(Timecode.FromString((string)value,VegasInfo.Vegas.Project.Ruler.Format));

			return base.ConvertFrom (context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, System.Type destinationType)
		{
			// Any Timecode, not only a VegasTimecode, is formatted using the ruler format.
			if(value is Timecode && destinationType == typeof(System.String))
			{
				VegasTimecode timecode = new VegasTimecode((Timecode)value);
				return timecode.ToString(VegasInfo.Vegas.Project.Ruler.Format);
			}

			return base.ConvertTo (context, culture, value, destinationType);
		}

		#endregion
	}
}
