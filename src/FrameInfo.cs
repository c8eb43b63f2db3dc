using System;
using System.Drawing;

namespace Braridex.IO
{
    /// <summary>
    /// Equality is by value over Rect, Name and Scale. FrameLoop relies on this to detect monitor
    /// changes.
    /// </summary>
    public class FrameInfo : IEquatable<FrameInfo>
    {
        internal FrameInfo(Rectangle rect, string name, float scale) {
            Rect = rect;
            Name = name;
            Scale = scale;
        }
        
        internal Rectangle Rect { get;}

        public string Name { get; }

        public float Scale { get; }

        public int X => Rect.X;

        public int Y => Rect.Y;

        public int Width => Rect.Width;

        public int Height => Rect.Height;

        public bool Equals(FrameInfo other)
        {
            if (other is null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return Rect.Equals(other.Rect) && string.Equals(Name, other.Name) && Scale.Equals(other.Scale);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            return obj.GetType() == GetType() && Equals((FrameInfo)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Standard multiply-by-397 hash combine. unchecked lets overflow wrap instead of
                // throwing.
                return (Rect.GetHashCode() * 397 ^ (Name != null ? Name.GetHashCode() : 0)) * 397 ^ Scale.GetHashCode();
            }
        }

        public static bool operator ==(FrameInfo left, FrameInfo right)
        {
            // object.Equals handles null on either side before calling the override.
            return Equals(left, right);
        }

        public static bool operator !=(FrameInfo left, FrameInfo right)
        {
            return !Equals(left, right);
        }

        public override string ToString()
        {
            return $"Name: {Name}, Rect: {X}x{Y}x{Width}x{Height}, Scale: {Scale}";
        }
    }
}
