/*
 * Static helpers that build packets and read and write compact values on binary streams. Begin
 * writes the type byte, which NetSession's HandlePacket reads first. The other methods are paired
 * writer and reader extensions that must be used in the same order on both sides.
 */
using System.IO;

namespace AtomicropsOnline.Net
{
    /// <summary>
    /// Utilitários de serialização de pacotes: cabeçalho de tipo, vetores, coordenadas e posições compactas.
    /// </summary>
    public static class PacketIO
    {
        /// <summary>Escala do QPos: 1/16 de unidade.</summary>
        private const float PosScale = 16f;

        public static BinaryWriter Begin(PacketType type, out MemoryStream ms)
        {
            // The initial 64-byte capacity means the backing buffer is usually longer than the
            // packet, which is why senders pass the stream length.
            ms = new MemoryStream(64);
            var w = new BinaryWriter(ms);
            w.Write((byte)type);
            return w;
        }

        public static void WriteVector2(this BinaryWriter w, UnityEngine.Vector2 v) { w.Write(v.x); w.Write(v.y); }
        public static UnityEngine.Vector2 ReadVector2(this BinaryReader r) => new UnityEngine.Vector2(r.ReadSingle(), r.ReadSingle());

        public static void WriteVector3(this BinaryWriter w, UnityEngine.Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public static UnityEngine.Vector3 ReadVector3(this BinaryReader r) => new UnityEngine.Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// <summary>
        /// Coordinates are narrowed to 16 bits, so each value must fit in a short.
        /// </summary>
        public static void WriteInt2(this BinaryWriter w, Int2 c) { w.Write((short)c.x); w.Write((short)c.y); }
        public static Int2 ReadInt2(this BinaryReader r) { short x = r.ReadInt16(), y = r.ReadInt16(); return new Int2(x, y); }

        /// <summary>Posição em Q12.4: dois shorts em vez de dois floats.</summary>
        public static void WriteQPos(this BinaryWriter w, UnityEngine.Vector2 p)
        {
            // Example: x = 3.53 becomes 56.48, rounds to 56, and reads back as 3.5. Steps are 1/16
            // unit, and the clamp limits positions to about ±2048 units.
            short x = (short)UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(p.x * PosScale), short.MinValue, short.MaxValue);
            short y = (short)UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(p.y * PosScale), short.MinValue, short.MaxValue);
            w.Write(x); w.Write(y);
        }

        public static UnityEngine.Vector2 ReadQPos(this BinaryReader r)
            => new UnityEngine.Vector2(r.ReadInt16() / PosScale, r.ReadInt16() / PosScale);
    }
}
