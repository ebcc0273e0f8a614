// Game stand-in: Int2, the integer grid coordinate (global namespace).
using System;

[Serializable]
public partial struct Int2 : IEquatable<Int2>
{
    public int x;
    public int y;

    public Int2(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static Int2 operator +(Int2 a, Int2 b) => new Int2(a.x + b.x, a.y + b.y);
    public static Int2 operator -(Int2 a, Int2 b) => new Int2(a.x - b.x, a.y - b.y);
    public static bool operator ==(Int2 a, Int2 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Int2 a, Int2 b) => !(a == b);
    public bool Equals(Int2 o) => this == o;
    public override bool Equals(object o) => o is Int2 i && this == i;
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public override string ToString() => $"({x}, {y})";
}
