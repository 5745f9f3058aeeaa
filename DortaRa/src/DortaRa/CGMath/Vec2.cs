using System;

namespace DortaRa.CGMath {
	/// <summary>
	/// A 2D point or vector in screen coordinates: X grows to the right, Y grows down.
	/// </summary>
	public readonly struct Vec2 : IEquatable<Vec2> {
		public double X { get; }
		public double Y { get; }

		public Vec2(double x, double y) {
			X = x;
			Y = y;
		}

		public static implicit operator Vec2((double, double) t) => new Vec2(t.Item1, t.Item2);

		public void Deconstruct(out double x, out double y) {
			x = X;
			y = Y;
		}

		public double Length() => Math.Sqrt(X * X + Y * Y);
		public double LengthSquared() => X * X + Y * Y;

		public double DistanceSquared(double x, double y) {
			var dx = X - x;
			var dy = Y - y;
			return dx * dx + dy * dy;
		}

		public double DistanceSquared(Vec2 other) => DistanceSquared(other.X, other.Y);

		/// <summary>
		/// The nearest of the four axis directions. A diagonal goes to the horizontal one, and
		/// a zero vector gives Right.
		/// </summary>
		public AxisDir ClosestAxis4() {
			if (Math.Abs(X) >= Math.Abs(Y)) {
				return X >= 0 ? AxisDir.Right : AxisDir.Left;
			}
			return Y > 0 ? AxisDir.Down : AxisDir.Up;
		}

		/// <summary>
		/// The smaller component.
		/// </summary>
		public double Min() => Math.Min(X, Y);

		public Vec2 Rounded() => new Vec2(Math.Round(X), Math.Round(Y));
		public (int, int) CastToInt() => ((int)X, (int)Y);

		public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
		public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
		public static Vec2 operator -(Vec2 a, double k) => new Vec2(a.X - k, a.Y - k);
		public static Vec2 operator *(double k, Vec2 a) => new Vec2(k * a.X, k * a.Y);
		public static Vec2 operator *(Vec2 a, double k) => new Vec2(a.X * k, a.Y * k);
		public static Vec2 operator /(Vec2 a, double k) => new Vec2(a.X / k, a.Y / k);

		public bool Equals(Vec2 other) => X == other.X && Y == other.Y;
		public override bool Equals(object obj) => obj is Vec2 other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(X, Y);
		public static bool operator ==(Vec2 a, Vec2 b) => a.Equals(b);
		public static bool operator !=(Vec2 a, Vec2 b) => !a.Equals(b);

		public override string ToString() => $"({X}, {Y})";
	}

	/// <summary>
	/// A rectangle given by its corner X, Y and its size W, H.
	/// </summary>
	public readonly struct Vec4 {
		public double X { get; }
		public double Y { get; }
		public double W { get; }
		public double H { get; }

		public Vec4(double x, double y, double w, double h) {
			X = x;
			Y = y;
			W = w;
			H = h;
		}

		public double Left => X;
		public double Top => Y;
		public double Right => X + W;
		public double Bottom => Y + H;

		public override string ToString() => $"({X}, {Y}, {W}, {H})";
	}

	/// <summary>
	/// A colour with byte channels, alpha last. default is transparent black.
	/// </summary>
	public struct Rgba : IEquatable<Rgba> {
		public byte R;
		public byte G;
		public byte B;
		public byte A;

		public Rgba(byte r, byte g, byte b, byte a) {
			R = r;
			G = g;
			B = b;
			A = a;
		}

		static byte toByte(float f) => (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255);

		/// <summary>
		/// Channels from 0 to 1; alpha is 1.
		/// </summary>
		public static implicit operator Rgba((float r, float g, float b) c) => new Rgba(toByte(c.r), toByte(c.g), toByte(c.b), 255);

		/// <summary>
		/// Channels from 0 to 1.
		/// </summary>
		public static implicit operator Rgba((float r, float g, float b, float a) c) => new Rgba(toByte(c.r), toByte(c.g), toByte(c.b), toByte(c.a));

		/// <summary>
		/// "#AARRGGBB", e.g. "#80FF0000" for half transparent red.
		/// </summary>
		public string ToArgbString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";

		public bool Equals(Rgba other) => R == other.R && G == other.G && B == other.B && A == other.A;
		public override bool Equals(object obj) => obj is Rgba other && Equals(other);
		public override int GetHashCode() => HashCode.Combine(R, G, B, A);
		public static bool operator ==(Rgba a, Rgba b) => a.Equals(b);
		public static bool operator !=(Rgba a, Rgba b) => !a.Equals(b);

		public override string ToString() => ToArgbString();
	}

	public enum AxisDir {
		Up,
		Down,
		Left,
		Right,
	}
}
