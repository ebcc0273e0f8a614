/*
 * Turns per-player config values into multipliers for monster and boss health, spawn counts and
 * spawn rate, and applies them to integer counts through Scale. Until Bind has run, the entries
 * are null and every multiplier stays 1.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace AtomicropsOnline.Coop
{
    /// <summary>
    /// Multiplicadores por jogador a mais. Sem conexão há um jogador e todos valem exatamente 1.
    /// Os dois lados devem usar a mesma configuração (a vida é escalada nos dois).
    /// </summary>
    internal static class Balance
    {
        private static ConfigEntry<float> _monsterHealth;
        private static ConfigEntry<float> _bossHealth;
        private static ConfigEntry<float> _spawnCount;
        private static ConfigEntry<float> _spawnRate;

        public static void Bind(ConfigFile config)
        {
            _monsterHealth = config.Bind("Balance", "MonsterHealthPerPlayer", 0.5f,
                "Vida extra dos monstros por jogador a mais (0,5 = 1,5x com dois jogadores).");
            _bossHealth = config.Bind("Balance", "BossHealthPerPlayer", 0.5f,
                "Vida extra dos chefões por jogador a mais.");
            _spawnCount = config.Bind("Balance", "SpawnCountPerPlayer", 0.5f,
                "Monstros a mais (ondas da noite e ambiente) por jogador a mais.");
            _spawnRate = config.Bind("Balance", "SpawnRatePerPlayer", 0.5f,
                "Frequência extra dos caçadores por jogador a mais.");
        }

        public static int Players => CoopState.Connected ? 2 : 1;

        public static float MonsterHealth => Mult(_monsterHealth);
        public static float BossHealth => Mult(_bossHealth);
        public static float SpawnCount => Mult(_spawnCount);
        public static float SpawnRate => Mult(_spawnRate);

        public static int Scale(int value, float mult)
        {
            // Rounding is skipped when mult is exactly 1. Otherwise RoundToInt rounds halves to
            // even, so 3 × 1.5 = 4.5 gives 4 and 5 × 1.5 = 7.5 gives 8.
            return mult == 1f ? value : Mathf.RoundToInt(value * mult);
        }

        private static float Mult(ConfigEntry<float> perPlayer)
        {
            var extra = Players - 1;
            // For example, connected with the default 0.5 gives extra = 1 and a multiplier of 1 +
            // 0.5 × 1 = 1.5.
            return extra <= 0 || perPlayer == null ? 1f : 1f + perPlayer.Value * extra;
        }
    }
}
