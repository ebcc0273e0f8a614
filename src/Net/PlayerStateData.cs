using System.IO;
using UnityEngine;

namespace AtomicropsOnline.Net
{
    /// <summary>
    /// Estado do jogador enviado pela rede a cada ~50 ms.
    /// Cada um envia SEU estado, que o outro usa para exibir o parceiro.
    /// </summary>
    public struct PlayerStateData
    {
        public Vector3 Position;
        public Vector2 Velocity;
        public Vector2 Aim;          // direção para onde o personagem está virado
        public bool IsMoving;
        public short Scene;
        public byte Flags;               // combate/anim em bits
        public byte Work;                // 0 nada, senão ação em andamento
        public Int2 WorkCoord;           // tile em progresso (quando Work != 0)
        public bool Watering;
        public Int2 WaterCoord;          // tile sendo regado (quando Watering)
        public byte Health;              // pontos atuais
        public byte MaxHealth;           // pontos máximos
        public byte Mount;               // montaria ativa

        public const byte FlagDowned = 1 << 0;
        public const byte FlagInRun = 1 << 1;
        public const byte FlagFiring = 1 << 2;
        public const byte FlagFlying = 1 << 3;
        public const byte FlagEnergized = 1 << 4;
        public const byte FlagBlinking = 1 << 5;
        public const byte FlagInvincible = 1 << 6;

        public bool IsDowned => (Flags & FlagDowned) != 0;

        /// <summary>
        /// Read must mirror this order exactly. WorkCoord and WaterCoord are present only when Work
        /// or Watering is set, so those values must be written before them. A state is 37 to 45
        /// bytes, under the 1200-byte unreliable limit.
        /// </summary>
        public void Write(BinaryWriter w)
        {
            w.WriteVector3(Position);
            w.WriteVector2(Velocity);
            w.WriteVector2(Aim);
            w.Write(IsMoving);
            w.Write(Scene);
            w.Write(Flags);
            w.Write(Work);
            if (Work != 0) w.WriteInt2(WorkCoord);
            w.Write(Watering);
            if (Watering) w.WriteInt2(WaterCoord);
            w.Write(Health);
            w.Write(MaxHealth);
            w.Write(Mount);
        }

        public static PlayerStateData Read(BinaryReader r)
        {
            // Coordinates that were not sent keep their default values.
            var s = new PlayerStateData();
            s.Position = r.ReadVector3();
            s.Velocity = r.ReadVector2();
            s.Aim = r.ReadVector2();
            s.IsMoving = r.ReadBoolean();
            s.Scene = r.ReadInt16();
            s.Flags = r.ReadByte();
            s.Work = r.ReadByte();
            if (s.Work != 0) s.WorkCoord = r.ReadInt2();
            s.Watering = r.ReadBoolean();
            if (s.Watering) s.WaterCoord = r.ReadInt2();
            s.Health = r.ReadByte();
            s.MaxHealth = r.ReadByte();
            s.Mount = r.ReadByte();
            return s;
        }
    }
}
