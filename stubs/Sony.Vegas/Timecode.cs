// Stand-in for the video editor's scripting API: written from what src/ calls, so that the
// library can be built and run without the editor. See README.md.
using System;
using System.Globalization;

namespace Sony.Vegas
{
	public enum RulerFormat
	{
		Ruler_Format_UNKNOWN,
		Audio_Samples,
		SecondsWithFraction
	}

	/// <summary>
	/// A time on the timeline. Nanos counts units of 100 ns.
	/// </summary>
	public class Timecode : IComparable
	{
		private const double UnitsPerSecond = 10000000.0;
		private const double SampleRate = 48000.0;

		private long nanos;

		public Timecode()
		{
		}

		public Timecode(double milliseconds)
		{
			nanos = (long)Math.Round(milliseconds * 10000.0);
		}

		public Timecode(string seconds)
		{
			nanos = FromString(seconds, RulerFormat.SecondsWithFraction).Nanos;
		}

		public long Nanos
		{
			get { return nanos; }
			set { nanos = value; }
		}

		/// <summary>
		/// The frame the time falls in, at the current project's frame rate; setting it moves the
		/// time to the start of that frame.
		/// </summary>
		public long FrameCount
		{
			get { return (long)Math.Floor(nanos * FrameRate / UnitsPerSecond + 1e-6); }
			set { nanos = (long)Math.Ceiling(value * UnitsPerSecond / FrameRate - 1e-6); }
		}

		private static double FrameRate
		{
			get { return Vegas.Current.Project.Video.FrameRate; }
		}

		public static Timecode FromNanos(long nanos)
		{
			Timecode timecode = new Timecode();
			timecode.nanos = nanos;
			return timecode;
		}

		public static Timecode FromMilliseconds(double milliseconds)
		{
			return new Timecode(milliseconds);
		}

		public static Timecode FromString(string text, RulerFormat format)
		{
			double value;
			if(text == null || !double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
				throw new FormatException("Invalid timecode: " + text);

			if(format == RulerFormat.Audio_Samples)
				return FromNanos((long)Math.Round(value * UnitsPerSecond / SampleRate));

			return FromNanos((long)Math.Round(value * UnitsPerSecond));
		}

		public double ToMilliseconds()
		{
			return nanos / 10000.0;
		}

		public override string ToString()
		{
			return ToString(RulerFormat.SecondsWithFraction);
		}

		public string ToString(RulerFormat format)
		{
			if(format == RulerFormat.Audio_Samples)
				return Math.Round(nanos * SampleRate / UnitsPerSecond).ToString(CultureInfo.InvariantCulture);

			return (nanos / UnitsPerSecond).ToString("0.000", CultureInfo.InvariantCulture);
		}

		public int CompareTo(object obj)
		{
			return nanos.CompareTo(((Timecode)obj).nanos);
		}

		public static Timecode operator +(Timecode left, Timecode right)
		{
			return FromNanos(left.nanos + right.nanos);
		}

		public static Timecode operator -(Timecode left, Timecode right)
		{
			return FromNanos(left.nanos - right.nanos);
		}

		public static bool operator <(Timecode left, Timecode right)
		{
			return left.nanos < right.nanos;
		}

		public static bool operator >(Timecode left, Timecode right)
		{
			return left.nanos > right.nanos;
		}

		public static bool operator <=(Timecode left, Timecode right)
		{
			return left.nanos <= right.nanos;
		}

		public static bool operator >=(Timecode left, Timecode right)
		{
			return left.nanos >= right.nanos;
		}
	}
}
