/*
 * Hooks a network co-op layer into the game as a BepInEx plugin. Awake binds the config entries,
 * applies each Harmony patch class on its own, and reads command-line switches for a pending Steam
 * lobby and for scripted test runs. Update polls until Steam reports a valid user. It then builds
 * the NetSession and all sync systems, which share that session through static fields, and ticks
 * them in a fixed order each frame, with LateUpdate running their late ticks. Each tick is wrapped
 * so an exception is logged once and the other systems keep running. The session reads the local
 * player's snapshot through GetLocalState, and OnGUI draws the panel, the partner's name tag and
 * the centred status messages.
 */
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using AtomicropsOnline.Sync;
using AtomicropsOnline.Ui;
using Atomicrops.Core;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.Player;
using Atomicrops.Game.Player.PlayerGun;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SharedLib;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using ParamsSystem = Atomicrops.Game.ParamsSystem;

namespace AtomicropsOnline
{
    /// <summary>
    /// Coop experimental para Atomicrops via BepInEx.
    /// Tecla F8 abre o painel (hospedar / conectar / convidar pela Steam).
    /// O <see cref="NetSession"/> e os lobbies só nascem depois do login na Steam,
    /// então o mod não falha mesmo iniciando antes do SteamManager do jogo.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so UnpatchAll in OnDestroy removes only the
        /// patches installed under this id.
        /// </summary>
        public const string PluginGuid = "galderio.atomicrops.online";
        public const string PluginName = "Atomicrops Online";
        public const string PluginVersion = "0.8.0";

        /// <summary>
        /// Assigned in Awake. HarmonyInstance below returns null until then.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static Harmony HarmonyInstance => Instance == null ? null : Instance._harmony;
        /// <summary>
        /// Null until Steam reports a valid user. CreateSession then builds every sync system below
        /// in one pass. Update and LateUpdate return early while Session is null, so their Tick
        /// calls never run before these fields are set.
        /// </summary>
        internal static NetSession Session;
        internal static PlayerSync Players;
        internal static RunSync Run;
        internal static TimeSync Clock;
        internal static AgentSync Agents;
        internal static FarmSync Farm;
        internal static ResourceSync Shared;
        internal static CombatSync Combat;
        internal static WorldFxSync WorldFx;
        internal static LootSync Loot;
        internal static EnemyAnimSync EnemyAnims;
        internal static FxSync Effects;
        internal static MapSync Map;
        internal static WorldCheck Check;
        internal static FriendSync Friends;
        internal static BossSync Bosses;
        internal static TallySync Tally;
        internal static WorldUpgradeSync Upgrades;

        /// <summary>
        /// Read in Update through IsDown on every frame, so a changed binding takes effect without
        /// a restart.
        /// </summary>
        internal ConfigEntry<KeyboardShortcut> ToggleOverlayKey;
        internal ConfigEntry<KeyboardShortcut> DumpKey;
        /// <summary>
        /// Port used by "host by IP" and by JoinDirect whenever the typed address carries no port
        /// of its own.
        /// </summary>
        internal ConfigEntry<int> DirectPort;
        internal ConfigEntry<string> JoinAddress;
        /// <summary>
        /// Text currently typed in the IP box. It is written back to JoinAddress only when
        /// JoinDirect runs, so typing alone never changes the saved config.
        /// </summary>
        private string _joinAddressField;
        private Harmony _harmony;
        /// <summary>
        /// Lobby id from "+connect_lobby". Zero means none. CreateSession joins it and then clears
        /// it.
        /// </summary>
        private ulong _pendingLobbyFromCmdLine;
        /// <summary>
        /// Number of patch classes whose Patch call threw. When above zero the panel shows a red
        /// warning with this count.
        /// </summary>
        private int _patchFailures;
        private bool _showOverlay = true;
        /// <summary>
        /// Unscaled time at which the automatic run start fires. A value of -1 means it is not yet
        /// scheduled.
        /// </summary>
        private float _autoStartAt = -1f;
        /// <summary>
        /// Unscaled time at which the host was first seen in town with the partner in the same
        /// scene. A value of -1 means that timer is not running.
        /// </summary>
        private float _townSince = -1f;
        /// <summary>
        /// The toast stays visible while Time.unscaledTime is below _toastUntil. ShowToast sets
        /// both fields.
        /// </summary>
        private static string _toast = "";
        private static float _toastUntil;
        /// <summary>
        /// Keys already reported by LogOnce. The set is never cleared, so each key produces at most
        /// one warning per process.
        /// </summary>
        private static readonly HashSet<string> _loggedOnce = new HashSet<string>();

        private void Awake()
        {
            // Set before anything else because ApplyPatches and ReadTestArgs already log through
            // Log.
            Instance = this;
            Log = Logger;

            // Config.Bind returns the value saved in the config file when one exists. The defaults
            // given here apply only when the entry is missing.
            ToggleOverlayKey = Config.Bind("General", "ToggleOverlay",
                new KeyboardShortcut(KeyCode.F8), "Tecla para mostrar/esconder o painel do mod.");
            DumpKey = Config.Bind("Debug", "DumpPlayer",
                new KeyboardShortcut(KeyCode.F9), "Escreve a hierarquia do jogador no log (depuração).");
            DirectPort = Config.Bind("Direct", "Port", 27777,
                "Porta TCP para jogar por IP direto (LAN, ZeroTier/Hamachi ou duas janelas no mesmo PC).");
            JoinAddress = Config.Bind("Direct", "LastAddress", "127.0.0.1",
                "Último endereço usado em 'Entrar por IP' (aceita ip ou ip:porta).");
            // Seeds the text field with the last address used to join.
            _joinAddressField = JoinAddress.Value;

            Balance.Bind(Config);

            // Patches are applied during Awake, well before the session exists, because session
            // creation waits for Steam in Update.
            ApplyPatches();

            var args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end because a match reads the following argument as
            // the id. A non-numeric id is ignored. If the switch appears twice, the last valid id
            // wins.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out var lobbyId))
                {
                    _pendingLobbyFromCmdLine = lobbyId;
                }
            }

            // Runs after the lobby scan. Its "--coop-user" switch changes the profile index
            // immediately, during Awake.
            ReadTestArgs(args);
            Log.LogInfo($"{PluginName} v{PluginVersion} carregado. Pressione F8 para o painel.");
        }

        /// <summary>
        /// Patches em métodos com parâmetros de assemblies ausentes derrubavam o mod
        /// inteiro: <c>PatchAll</c> não isola as exceções. Aqui cada classe é
        /// aplicada por conta própria e a falha é só registrada.
        /// </summary>
        private void ApplyPatches()
        {
            // Each class is patched on its own processor, so one bad class cannot stop the rest
            // from being applied.
            _harmony = new Harmony(PluginGuid);
            var applied = 0;
            // Only types carrying a HarmonyPatch attribute (inherited attributes included) are
            // processed. Every other type in the assembly is skipped.
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                    continue;
                try
                {
                    // Patch applies every patch method declared in that class. If it throws, the
                    // class counts as failed and the loop moves on to the next type.
                    _harmony.CreateClassProcessor(type).Patch();
                    applied++;
                }
                catch (Exception ex)
                {
                    _patchFailures++;
                    // GetBaseException unwraps nested exceptions, so the log shows the innermost
                    // message, for example a type-load error, rather than a wrapper.
                    Log.LogError($"[Harmony] Patch {type.Name} falhou: {ex.GetBaseException().Message}");
                }
            }
            Log.LogInfo($"[Harmony] {applied} patches aplicados, {_patchFailures} falharam.");
        }

        private void ReadTestArgs(string[] args)
        {
            // Unlike the lobby scan, this loop reaches the last argument and sets next to null
            // there. Switches that need a value check next, and int.TryParse(null) returns false,
            // so a trailing "--coop-user" does nothing.
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                var next = i + 1 < args.Length ? args[i + 1] : null;
                // Example: "--coop-user 2" sets UserIdx to 2. The value is not skipped, so "2" is
                // then examined as its own argument and matches nothing.
                if (arg == "--coop-user" && int.TryParse(next, out var user))
                {
                    // Outra janela do jogo no mesmo PC: perfil/save separados.
                    SingletonScriptableObject<ConfigGame>.I.UserIdx = user;
                    Log.LogInfo($"[Teste] Usando perfil/save do usuário {user}.");
                }
                else if (arg == "--coop-host-ip")
                {
                    // "--coop-host-ip local" hosts on loopback. Any other following argument, or
                    // none at all, hosts without loopback.
                    _autoHostDirect = true;
                    _autoHostLoopback = next == "local";
                }
                else if (arg == "--coop-join-ip" && next != null)
                {
                    // Stored raw. JoinDirect splits it into host and port later, when auto-join
                    // fires.
                    _autoJoinDirect = next;
                }
                else if (arg == "--coop-autostart")
                {
                    _autoStartRun = true;
                }
                else if (arg == "--coop-godmode")
                {
                    _godMode = true;
                }
                else if (arg == "--coop-autonext")
                {
                    _autoNextDay = true;
                }
                else if (arg == "--coop-testloot")
                {
                    _testLoot = true;
                }
                else if (arg == "--coop-testmap")
                {
                    // One switch turns on five timed tests: map flag, shop, interact, far walk and
                    // forage.
                    _testMap = _testShop = _testInteract = _testFar = _testForage = true;
                }
                else if (arg == "--coop-testbuy")
                {
                    _testBuy = true;
                }
                else if (arg == "--coop-testshoot")
                {
                    _testShoot = true;
                }
                else if (arg == "--coop-testgun" && next != null)
                {
                    // Besides exact gun names, RunTestAutomation also accepts the special values
                    // "*Beam" and "*Flame".
                    _testGun = next;
                }
                else if (arg == "--coop-testchar" && next != null)
                {
                    _testChar = next;
                }
                else if (arg == "--coop-testeffects")
                {
                    _testEffects = true;
                }
                else if (arg == "--coop-testminimap")
                {
                    _testMinimap = true;
                }
                else if (arg == "--coop-testharvest")
                {
                    _testHarvest = true;
                }
                else if (arg == "--coop-testpowersow")
                {
                    _testPowerSow = true;
                }
                else if (arg == "--coop-testboss")
                {
                    // The name is taken only when the next argument does not start with "--". For
                    // example, "--coop-testboss --coop-godmode" leaves _testBossName null, and the
                    // season's boss is called instead.
                    _testBoss = true;
                    // O próximo argumento pode ser o nome do chefão.
                    if (next != null && !next.StartsWith("--"))
                        _testBossName = next;
                }
                else if (arg == "--coop-testability")
                {
                    _testAbility = true;
                }
                else if (arg == "--coop-listchars")
                {
                    _listChars = true;
                }
                else if (arg == "--coop-spawndiag")
                {
                    // Sets a static switch directly on the patch class, so it applies from this
                    // point on.
                    SpawnDiagPatch.Enabled = true;
                }
                else if (arg == "--coop-simulated")
                {
                    // Parceiro simulado: o eco dos próprios pacotes, sem Steam nem rede.
                    _simulated = true;
                }
            }
        }

        /// <summary>Teste único: equipa a arma <c>&lt;nome&gt;</c> do catálogo do jogo.</summary>
        private string _testGun;
        /// <summary>Teste: troca o personagem do jogador local para o personagem <c>&lt;nome&gt;</c> (ex.: Barbarians).</summary>
        private string _testChar;
        /// <summary>
        /// Joins the names of the non-null entries. Null or empty lists give "-", and a list
        /// holding only nulls gives an empty string.
        /// </summary>
        private static string Names<T>(List<T> list) where T : UnityEngine.Object
        {
            return list == null || list.Count == 0 ? "-" : string.Join(", ", list.Where(x => x != null).Select(x => x.name).ToArray());
        }

        /// <summary>
        /// Finds the map object of kind default(MvgTypes) nearest the local player and teleports
        /// the player 1.5 units to its right. The host toggles that object's Bool4 and a client
        /// toggles Bool3, and the log then prints both values.
        /// </summary>
        private static void RunMapTest()
        {
            var me = SingletonSceneScope<PlayerComp>.I;
            var mvgs = CoopState.Data?.Mvgs;
            // Returns silently when there is no player, no game data or no wrapper for that kind.
            if (me == null || mvgs == null || !mvgs.TryGetValue(default(MvgTypes), out var wrapper) || wrapper == null) return;

            MvgModel nearest = null;
            var best = float.MaxValue;
            foreach (var model in wrapper.GetCollection().GetAllModels())
            {
                // Squared distance gives the same ordering as true distance and avoids a square
                // root per model.
                var d = (GridCollectionUtils.GridCoordToWorldCoord(model.Coord) - (Vector2)me.transform.position).sqrMagnitude;
                if (d < best) { best = d; nearest = model; }
            }
            if (nearest == null) return;

            me.transform.position = GridCollectionUtils.GridCoordToWorldCoord(nearest.Coord) + new Vector2(1.5f, 0f);
            // MapSync.MarkPlayerAction is called before the flag is toggled, in the same order as
            // in RunInteractTest.
            MapSync.MarkPlayerAction();
            if (CoopState.IsHost) nearest.Bool4 = !nearest.Bool4;
            else nearest.Bool3 = !nearest.Bool3;
            Log.LogInfo($"[Teste] {nearest.Def?.name} em {nearest.Coord.x},{nearest.Coord.y}: Bool3 = {nearest.Bool3}, Bool4 = {nearest.Bool4}.");
        }

        /// <summary>
        /// Uses the partner's last reported position when the session has remote state, otherwise
        /// the local player's position. It picks the map object nearest to that point but at least
        /// 40 units away from it. Example: objects at 30, 45 and 60 units give the one at 45.
        /// </summary>
        private static void RunFarTest()
        {
            var me = SingletonSceneScope<PlayerComp>.I;
            var mvgs = CoopState.Data?.Mvgs;
            if (me == null || mvgs == null || !mvgs.TryGetValue(default(MvgTypes), out var wrapper) || wrapper == null) return;

            var hostPos = Session != null && Session.HasRemoteState ? (Vector2)Session.RemoteState.Position : (Vector2)me.transform.position;
            MvgModel far = null;
            var best = float.MaxValue;
            foreach (var model in wrapper.GetCollection().GetAllModels())
            {
                var dist = (GridCollectionUtils.GridCoordToWorldCoord(model.Coord) - hostPos).magnitude;
                // Real distance rather than squared distance, because it is compared with 40 and
                // printed in the log.
                if (dist >= 40f && dist < best) { best = dist; far = model; }
            }
            if (far == null)
            {
                Log.LogInfo("[Teste] Nenhum objeto do mapa longe do host.");
                return;
            }

            // Lands 2 units to the right of the object and logs its queued state change as
            // reported at that moment.
            me.transform.position = GridCollectionUtils.GridCoordToWorldCoord(far.Coord) + new Vector2(2f, 0f);
            Log.LogInfo($"[Teste] Indo até {far.Def?.name} em {far.Coord.x},{far.Coord.y} ({best:0} de distância do host, pendente: {far.GetQueuedStateChange()}).");
        }

        /// <summary>
        /// Only active selectables under a MvgViewItem qualify. The pick is the one nearest the
        /// world origin, because the squared length of its own position is used, not the distance
        /// to the player.
        /// </summary>
        private static void RunInteractTest()
        {
            var me = SingletonSceneScope<PlayerComp>.I;
            if (me == null) return;

            Atomicrops.Core.InGameSelectable.InGameSelectable target = null;
            var best = float.MaxValue;
            foreach (var sel in UnityEngine.Object.FindObjectsOfType<Atomicrops.Core.InGameSelectable.InGameSelectable>())
            {
                if (sel == null || !sel.isActiveAndEnabled || sel.GetComponentInParent<MvgViewItem>() == null) continue;
                var d = ((Vector2)sel.transform.position).sqrMagnitude;
                if (d < best) { best = d; target = sel; }
            }
            if (target == null)
            {
                Log.LogInfo("[Teste] Nenhum objeto do mapa com interação na tela.");
                return;
            }

            me.transform.position = target.transform.position + new Vector3(1f, 0f, 0f);
            MapSync.MarkPlayerAction();
            Log.LogInfo($"[Teste] Interagindo com {target.GetComponentInParent<MvgViewItem>().GetModel()?.Def?.name} em {target.transform.position}.");
            // The interaction is triggered directly through _Interacted, right after the player is
            // moved 1 unit to the right of the target.
            target._Interacted();
        }

        /// <summary>
        /// Writes one info line with money, owned guns, the current gun and the weapon shop stock.
        /// Each slot prints as the weapon def name, or the LootDef when there is no weapon,
        /// followed by "$" and the cost. Empty slots print "-".
        /// </summary>
        private static void LogShopState(string when)
        {
            var data = CoopState.Data;
            if (data == null) return;

            var guns = data.Guns.GetCollection();
            var current = data.Guns.GetGunModel(data.CurrentGunIdx.Get());
            var shop = data.WeaponShop;
            // Prints "sem loja" when the shop or its stock array is missing.
            var forSale = shop?.LootForSale == null ? "sem loja"
                : string.Join(", ", shop.LootForSale.Select(l => l == null ? "-"
                    : (l.Weapon?.Def != null ? l.Weapon.Def.name : l.LootDef?.ToString()) + " $" + l.Cost).ToArray());
            var gunNames = string.Join(", ", guns.Select(g => g?.Def != null ? g.Def.name : "-").ToArray());
            Log.LogInfo($"[Teste] {when}: dinheiro {data.Money.Get()}, armas [{gunNames}], arma atual {current?.Def?.name}, loja de armas [{forSale}].");
        }

        /// <summary>
        /// Client side of the buy test. It finds the ShopView whose model is the very same
        /// WeaponShop object, buys the first slot holding a weapon through ManualInteract, and logs
        /// the shop state before and after.
        /// </summary>
        private static void RunBuyTest()
        {
            LogShopState("convidado antes da compra");
            var data = CoopState.Data;

            Atomicrops.Game.ShopSystem.ShopView view = null;
            foreach (var v in UnityEngine.Object.FindObjectsOfType<Atomicrops.Game.ShopSystem.ShopView>())
            {
                // Reference comparison: a view bound to a different ShopModel instance is skipped
                // even if its stock looks the same.
                if (v != null && v.GetModel() == data.WeaponShop) { view = v; break; }
            }
            if (view == null || data.WeaponShop?.LootForSale == null)
            {
                Log.LogInfo("[Teste] Loja de armas não encontrada na cidade.");
                return;
            }

            // Array.FindIndex returns -1 when no slot holds a weapon, which the next check
            // reports.
            var slot = Array.FindIndex(data.WeaponShop.LootForSale, l => l != null && l.Weapon != null);
            if (slot < 0)
            {
                Log.LogInfo("[Teste] Loja de armas sem arma à venda.");
                return;
            }

            var loot = data.WeaponShop.LootForSale[slot];
            // Money is topped up only for the default cost type. Example: money 30 and cost 50
            // adds 20, leaving exactly 50, so the purchase spends the balance down to zero.
            if (loot.CostType == default(CostType) && data.Money.Get() < loot.Cost)
            {
                Log.LogInfo($"[Teste] Dinheiro insuficiente ({data.Money.Get()}); somando {loot.Cost - data.Money.Get()} para a compra.");
                data.Money.Add(loot.Cost - data.Money.Get());
            }
            Log.LogInfo($"[Teste] Comprando {loot.Weapon.Def?.name} na vaga {slot} por {loot.Cost} ({loot.CostType}).");
            view.ManualInteract(slot);
            LogShopState("convidado depois da compra");
        }

        /// <summary>
        /// Walks the public GameData fields of type ShopModel in the order GetFields returns them.
        /// The first shop with a non-null item has that item removed through RemoveLoot, and the
        /// method returns true. It returns false when no shop has stock.
        /// </summary>
        private static bool RunShopTest()
        {
            foreach (var field in typeof(Atomicrops.Game.Data.GameData).GetFields())
            {
                if (field.FieldType != typeof(Atomicrops.Game.ShopSystem.ShopModel)) continue;
                var shop = field.GetValue(CoopState.Data) as Atomicrops.Game.ShopSystem.ShopModel;
                var item = shop?.LootForSale != null ? Array.Find(shop.LootForSale, x => x != null) : null;
                if (item == null) continue;
                shop.RemoveLoot(item);
                Log.LogInfo("[Teste] Primeiro item da loja " + field.Name + " comprado.");
                return true;
            }
            return false;
        }

        /// <summary>Teste: energizado, piscando, invencível com gráfico e montado no cavalo, para o parceiro ver.</summary>
        private bool _testEffects;
        /// <summary>
        /// Unscaled time the effects sequence starts, or -1. _testEffectsStep counts its stages
        /// from 0 to 4.
        /// </summary>
        private float _testEffectsAt = -1f;
        private int _testEffectsStep;
        /// <summary>Teste: abre a tela de informações (minimapa) e confere a bússola/distância.</summary>
        private bool _testMinimap;
        /// <summary>
        /// Unscaled time the info screen was opened. A value above zero means the screen is open
        /// and the close timer is running.
        /// </summary>
        private float _testMinimapAt = -1f;
        /// <summary>Teste único: põe 3 itens na colheita do dia do convidado.</summary>
        private bool _testHarvest;
        private float _testHarvestAt = -1f;
        /// <summary>Teste único: chama o PowerSow (plantio rápido) em até 6 canteiros perto do parceiro.</summary>
        private bool _testPowerSow;
        private float _testPowerSowAt = -1f;
        /// <summary>Teste único: chama o chefão da vez (ou um pelo nome em <see cref="_testBossName"/>) e o spawna no anfitrião (o resultante é replicado).</summary>
        private bool _testBoss;

        /// <summary>
        /// Called every frame through Safe once a session exists. Most tests are flag-gated timers:
        /// the first frame on which their preconditions hold sets an "At" time to now plus a delay,
        /// and a later frame acts once that time passes, then clears the flag so the test runs
        /// once. Most wait for a farm scene and for either a ready client scene or a replicating
        /// host. The early returns end the whole method for that frame, which also skips the blocks
        /// below them.
        /// </summary>
        private void RunTestAutomation()
        {
            if (Session == null) return;

            if (_godMode)
            {
                var me = SingletonSceneScope<PlayerComp>.I;
                // Checked every frame, so invincibility is re-applied whenever it lapses. The
                // plugin instance is passed as the tracking owner.
                if (me != null && !me.IfIsInNonDamageInvincible()) me.StartTrackableInvincible(this);
            }

            // Host only, with the partner in the same scene and the current scene a town. After
            // more than 15 s the host returns to the farm. Example: entering town at t = 100
            // returns on the first frame after t = 115. Failing any condition resets the timer.
            if (_autoNextDay && CoopState.IsHost && RunSyncState.PartnerInSameScene && RunSync.CurrentSceneKind() == SceneKind.Town)
            {
                if (_townSince < 0f) _townSince = Time.unscaledTime;
                else if (Time.unscaledTime - _townSince > 15f && SingletonSceneScope<TownManager>.I != null)
                {
                    _townSince = -1f;
                    Log.LogInfo("[Teste] Voltando para a fazenda automaticamente.");
                    SingletonSceneScope<TownManager>.I.ReturnToFarm();
                }
            }
            else _townSince = -1f;

            if (_testMap)
            {
                // The client waits for its scene to be ready, while the host waits until it is
                // replicating.
                var ready = (CoopState.IsClient && RunSync.ClientSceneReady) || CoopState.HostReplicating;
                if (ready && RunSync.CurrentSceneKind() == SceneKind.Farm)
                {
                    // The host waits 30 s and a client 15 s, so the two flag changes land at
                    // different times.
                    if (_testMapAt < 0f) _testMapAt = Time.unscaledTime + (CoopState.IsHost ? 30f : 15f);
                    else if (Time.unscaledTime >= _testMapAt)
                    {
                        _testMap = false;
                        RunMapTest();
                    }
                }
            }

            // Client only. It fires 25 s after the farm becomes ready.
            if (_testForage && CoopState.IsClient && RunSync.ClientSceneReady && RunSync.CurrentSceneKind() == SceneKind.Farm)
            {
                if (_testForageAt < 0f) _testForageAt = Time.unscaledTime + 25f;
                else if (Time.unscaledTime >= _testForageAt)
                {
                    _testForage = false;
                    var me = SingletonSceneScope<PlayerComp>.I;
                    var data = CoopState.Data;
                    // First looks in game data for forageable weeds and takes the one nearest the
                    // player. The null-conditional chain gives null when the data or the weed
                    // collection is missing.
                    var weed = data?.Weeds?.GetAll()
                        ?.Where(w => w.GetWeedType() == WeedTypeEnum.Forageable)
                        ?.OrderBy(w => (GridCollectionUtils.GridCoordToWorldCoord(w.Coord) - (Vector2)me.transform.position).sqrMagnitude)
                        ?.FirstOrDefault();
                    if (weed != null && me != null)
                    {
                        Log.LogInfo($"[Teste] Pisando no broto de erva em {weed.Coord.x},{weed.Coord.y}.");
                        me.transform.position = GridCollectionUtils.GridCoordToWorldCoord(weed.Coord);
                        // This return ends RunTestAutomation for the frame, so auto-host,
                        // auto-join and auto-start wait until the next frame.
                        return;
                    }
                    else
                    {
                        // Fallback when game data has no forageable weed: the nearest Forageable
                        // component found in the scene.
                        Forageable nearest = null;
                        var best = float.MaxValue;
                        foreach (var fg in UnityEngine.Object.FindObjectsOfType<Forageable>())
                        {
                            if (me == null || fg == null) continue;
                            var d = ((Vector2)fg.transform.position - (Vector2)me.transform.position).sqrMagnitude;
                            if (d < best) { best = d; nearest = fg; }
                        }
                        if (nearest != null)
                        {
                            Log.LogInfo($"[Teste] Pisando no broto em {nearest.transform.position}.");
                            me.transform.position = nearest.transform.position;
                        }
                        else Log.LogInfo("[Teste] Nenhum broto na tela.");
                    }
                }
            }

            // Client only. It fires 55 s after the farm becomes ready and runs RunFarTest once.
            if (_testFar && CoopState.IsClient && RunSync.ClientSceneReady && RunSync.CurrentSceneKind() == SceneKind.Farm)
            {
                if (_testFarAt < 0f) _testFarAt = Time.unscaledTime + 55f;
                else if (Time.unscaledTime >= _testFarAt)
                {
                    _testFar = false;
                    RunFarTest();
                }
            }

            if (_testInteract)
            {
                var ready = (CoopState.IsClient && RunSync.ClientSceneReady) || CoopState.HostReplicating;
                if (ready && RunSync.CurrentSceneKind() == SceneKind.Farm)
                {
                    // Fires 40 s after the farm is ready, for both the host and the client.
                    if (_testInteractAt < 0f) _testInteractAt = Time.unscaledTime + 40f;
                    else if (Time.unscaledTime >= _testInteractAt)
                    {
                        _testInteract = false;
                        RunInteractTest();
                    }
                }
            }

            // Runs once, on the first farm frame. FindObjectsOfTypeAll can return several objects
            // with one name, so the defs are grouped by name and only the first of each is listed.
            if (_listChars && RunSync.CurrentSceneKind() == SceneKind.Farm)
            {
                _listChars = false;
                foreach (var pd in Resources.FindObjectsOfTypeAll<PlayerDef>().Where(p => p != null).GroupBy(p => p.name).Select(g => g.First()))
                {
                    // For each character-specific object, lists the distinct MonoBehaviour type
                    // names found in its children, including inactive ones.
                    var objs = pd.CharacterSpecificObjects == null ? "-"
                        : string.Join("; ", pd.CharacterSpecificObjects.Where(o => o != null).Select(o => o.name + "[" + string.Join(",", o.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c != null).Select(c => c.GetType().Name).Distinct().ToArray()) + "]").ToArray());
                    Log.LogInfo($"[Personagem] {pd.name}: objetos {objs} | upgrades {Names(pd.DefaultUpgrades)} | amigos {Names(pd.DefaultFriends)} | itens {Names(pd.DefaultActionItem)} | torretas {Names(pd.DefaultTurret)}");
                }
            }

            // No delay: this runs on the first ready client farm frame. _testGun is cleared
            // whether or not the gun is found, so only one attempt is ever made.
            if (_testGun != null && CoopState.IsClient && RunSync.ClientSceneReady && RunSync.CurrentSceneKind() == SceneKind.Farm)
            {
                var guns = Resources.FindObjectsOfTypeAll<PlayerGunDef>().Where(g => g != null && g.GunPrefab != null).ToList();
                Log.LogInfo("[Teste] Armas do jogo: " + string.Join(", ", guns.Select(g => g.name).Distinct().ToArray()));
                // "*Beam" takes the first gun whose prefab holds a BeamGun anywhere, inactive
                // children included. "*Flame" does the same for FlameThrower, and any other value
                // must match a def name exactly.
                var target = _testGun == "*Beam" ? guns.FirstOrDefault(g => g.GunPrefab.GetComponentInChildren<BeamGun>(true) != null)
                           : _testGun == "*Flame" ? guns.FirstOrDefault(g => g.GunPrefab.GetComponentInChildren<FlameThrower>(true) != null)
                           : guns.FirstOrDefault(g => g.name == _testGun);
                Log.LogInfo(target != null ? $"[Teste] Recebendo a arma {_testGun}." : $"[Teste] Arma {_testGun} não encontrada.");
                _testGun = null;
                if (target != null)
                {
                    // A loot model is generated from the def and applied straight away, without
                    // being dropped into the world.
                    var model = Atomicrops.Game.Loot.LootModelGenerator.GenerateLootModel(target, 1, true, false, LootCollectionIdsEnum.Mainline);
                    Atomicrops.Game.Loot.LootApply.Apply(model, false, Vector2.zero);
                }
            }

            // Requires a live connection, a farm scene and a replicating or ready side. It fires
            // 10 s later and is cleared after one try, whether or not the swap succeeds.
            if (_testChar != null && Session.IsConnected && RunSync.CurrentSceneKind() == SceneKind.Farm
                && (CoopState.HostReplicating || (CoopState.IsClient && RunSync.ClientSceneReady)))
            {
                if (_testCharAt < 0f) _testCharAt = Time.unscaledTime + 10f;
                else if (Time.unscaledTime >= _testCharAt)
                {
                    var me = SingletonSceneScope<PlayerComp>.I;
                    var ok = PlayerSync.TestSwapCharacter(me, _testChar);
                    // Moves the player 3 units to the right after the swap, and only when a local
                    // player exists.
                    if (me != null) me.transform.position += new Vector3(3f, 0f, 0f);
                    Log.LogInfo($"[Teste] Trocando o personagem para {_testChar}: {(ok ? "ok" : "não encontrado")}.");
                    _testChar = null;
                }
            }

            // Client only. Ten seconds after the farm is ready, a timeline runs relative to
            // _testEffectsAt: at 0 s energized and blinking, at 4 s the invincibility graphic, at
            // 8 s the horse, and at 13 s dismount and a move far away. Each frame advances at most
            // one stage.
            if (_testEffects && CoopState.IsClient && RunSync.ClientSceneReady && RunSync.CurrentSceneKind() == SceneKind.Farm)
            {
                var me = SingletonSceneScope<PlayerComp>.I;
                if (_testEffectsAt < 0f) _testEffectsAt = Time.unscaledTime + 10f;
                else if (me != null && Time.unscaledTime >= _testEffectsAt)
                {
                    var elapsed = Time.unscaledTime - _testEffectsAt;
                    var grid = me.GetGridWorkController();
                    if (_testEffectsStep == 0)
                    {
                        _testEffectsStep = 1;
                        me.transform.position += new Vector3(5f, 0f, 0f);
                        // EnergizedRef writes the controller's energized duration through its
                        // returned reference, setting it to 8.
                        if (grid != null) EnergizedRef.Invoke(grid) = 8f;
                        // A 3 s timed invincibility drives the blinking that GetLocalState later
                        // reports as FlagBlinking.
                        me.StartTimedInvicibility(3f);
                        Log.LogInfo("[Teste] Efeitos: energizado e piscando.");
                    }
                    else if (_testEffectsStep == 1 && elapsed >= 4f)
                    {
                        _testEffectsStep = 2;
                        // Starting and stopping use the plugin instance as the same owner, so the
                        // stop at 8 s ends the effect started here.
                        me.StartTrackableInvincibilityWithGraphic(this);
                        Log.LogInfo("[Teste] Efeitos: invencível com gráfico.");
                    }
                    else if (_testEffectsStep == 2 && elapsed >= 8f)
                    {
                        _testEffectsStep = 3;
                        me.StopTrackableInvincibilityWithGraphic(this);
                        // The horse is forced through the live params here, and the flag is
                        // cleared again at 13 s.
                        ParamsSystem.LiveParams.Player.DoHorseAlwaysOn = true;
                        Log.LogInfo("[Teste] Efeitos: montando no cavalo.");
                    }
                    else if (_testEffectsStep == 3 && elapsed >= 13f)
                    {
                        _testEffectsStep = 4;
                        ParamsSystem.LiveParams.Player.DoHorseAlwaysOn = false;
                        me.GetComponentInChildren<PlayerHorseController>()?.Dismount();
                        // The final offset of (22, 6) puts the player well away from where the
                        // sequence started.
                        me.transform.position += new Vector3(22f, 6f, 0f);
                        _testEffects = false;
                        Log.LogInfo("[Teste] Efeitos: desmontou e foi para longe.");
                    }
                }
            }

            // Host only, once replicating on the farm, starting 15 s later. Stage 0 starts the
            // boss. After that the boss is logged every 5 s, when elapsed reaches 5, 10, and so on
            // up to 40. At 40 s the stage becomes 9, and the boss is killed if an Enemy is found
            // on it.
            if (_testBoss && CoopState.HostReplicating && RunSync.CurrentSceneKind() == SceneKind.Farm)
            {
                if (_testBossAt < 0f) _testBossAt = Time.unscaledTime + 15f;
                else if (Time.unscaledTime >= _testBossAt)
                {
                    var elapsed = Time.unscaledTime - _testBossAt;
                    var farmScene = SingletonSceneScope<Atomicrops.Game.Scenes.Farm.FarmSceneManager>.I;
                    var bosses = SingletonSceneScope<BossesManager>.I;
                    if (_testBossStep == 0 && farmScene != null)
                    {
                        _testBossStep = 1;
                        // Case-insensitive substring match, so a partial name picks the first
                        // BossDef that contains it.
                        BossDef bossDef = _testBossName == null ? null
                            : Resources.FindObjectsOfTypeAll<BossDef>().FirstOrDefault(d => d != null && d.name.IndexOf(_testBossName, StringComparison.OrdinalIgnoreCase) >= 0);
                        if (bossDef != null && bosses != null)
                        {
                            Log.LogInfo($"[Teste] Chefão: chamando {bossDef.name} ({bossDef.Season}).");
                            bosses.StartBoss(bossDef, bossDef.Season);
                        }
                        else
                        {
                            Log.LogInfo("[Teste] Chefão: chamando o chefão da estação. " +
                                "Disponíveis: " + string.Join(", ", Resources.FindObjectsOfTypeAll<BossDef>().Where(d => d != null).Select(d => d.name).Distinct().ToArray()));
                            // Used when no named boss was found or no BossesManager exists. The
                            // farm scene method is looked up by name through AccessTools.Method
                            // and called with no arguments.
                            AccessTools.Method(farmScene.GetType(), "_warpToBoss").Invoke(farmScene, null);
                        }
                    }
                    else if (_testBossStep >= 1 && _testBossStep < 9 && elapsed >= _testBossStep * 5f)
                    {
                        _testBossStep++;
                        var go = bosses != null ? bosses.GetMainBossObj() : null;
                        var enemy = go != null ? go.GetComponent<Enemy>() : null;
                        Log.LogInfo($"[Teste] Chefão: {(go != null ? go.name : "nenhum")} vida {(enemy != null ? enemy.Health.ToString() : "-")} em {(go != null ? go.transform.position.ToString() : "-")}.");
                        if (_testBossStep == 9 && enemy != null)
                        {
                            Log.LogInfo("[Teste] Chefão: matando o chefão.");
                            // A damage amount of 99999 in a single hit takes the boss's health to
                            // zero.
                            enemy.DoDamage(99999, 1f, Vector2.right);
                            _testBoss = false;
                        }
                    }
                }
            }

            // Host only. The info screen opens once the partner is more than 12 units away and
            // closes 15 s later, after which the test ends.
            if (_testMinimap && CoopState.HostReplicating && RunSync.CurrentSceneKind() == SceneKind.Farm)
            {
                var me = SingletonSceneScope<PlayerComp>.I;
                var rem = Players?.RemotePlayer;
                var info = UnityEngine.Object.FindObjectOfType<UiInfoScreen>();
                // The open branch runs only while _testMinimapAt is below zero, so the screen is
                // opened a single time.
                if (_testMinimapAt < 0f && me != null && rem != null && rem.HasPosition && info != null)
                {
                    var delta = (Vector2)rem.Position - (Vector2)me.transform.position;
                    if (delta.magnitude > 12f)
                    {
                        _testMinimapAt = Time.unscaledTime;
                        info.Show();
                        Log.LogInfo("[Teste] Mapa: tela de informações aberta.");
                    }
                }
                else if (_testMinimapAt > 0f && Time.unscaledTime - _testMinimapAt > 15f && info != null)
                {
                    info.Hide();
                    _testMinimap = false;
                    Log.LogInfo("[Teste] Mapa: tela fechada.");
                }
            }

            // Twelve seconds after the farm is ready, scans a 41 × 41 square around the partner
            // (or the player) row by row, starting from offset (-20, -20). It keeps at most 6
            // farmable cells with no crop, crust, weed or turret, and power-sows them. Six seconds
            // after that it counts how many of those cells now hold a crop.
            if (_testPowerSow && ((CoopState.IsClient && RunSync.ClientSceneReady) || CoopState.HostReplicating)
                && RunSync.CurrentSceneKind() == SceneKind.Farm)
            {
                var crops = SingletonSceneScope<Atomicrops.Crops.CropsController>.I;
                if (_testPowerSowAt < 0f) _testPowerSowAt = Time.unscaledTime + 12f;
                else if (crops != null && _testPowerSowCoords.Count == 0 && Time.unscaledTime >= _testPowerSowAt)
                {
                    var rem = Players?.RemotePlayer;
                    var me = SingletonSceneScope<PlayerComp>.I;
                    // Uses the partner's reported position when there is one, otherwise the local
                    // player's position.
                    var center = Grid.Coord(rem != null && rem.HasPosition ? (Vector2)rem.Position : (Vector2)me.transform.position);
                    var data = CoopState.Data;
                    for (var dy = -20; dy <= 20 && _testPowerSowCoords.Count < 6; dy++)
                        for (var dx = -20; dx <= 20 && _testPowerSowCoords.Count < 6; dx++)
                        {
                            var coord = new Int2(center.x + dx, center.y + dy);
                            if (crops.GetCrop(coord) != null || !crops.IsInFarmingArea(coord)) continue;
                            if (data.SoilCrustCollection.Get(coord) != null || data.Weeds.Get(coord) != null || data.Turrets.Get(coord) != null) continue;
                            if (crops.GetSoil(coord) == null)
                                using (CoopState.LocalAction())
                                {
                                    crops.AddSoil(coord, 1, null, false);
                                }
                            // A cell is kept only if it has soil after the attempt, so failed
                            // tilling does not count towards the 6.
                            if (crops.GetSoil(coord) != null) _testPowerSowCoords.Add(coord);
                        }
                    if (_testPowerSowCoords.Count == 0)
                    {
                        Log.LogInfo("[Teste] Fileira: nenhum canteiro livre; teste cancelado.");
                        _testPowerSow = false;
                        return;
                    }
                    // Prefers the first crop def for which PowerSow is enabled, and falls back to
                    // any crop def.
                    var power = Resources.FindObjectsOfTypeAll<Atomicrops.Crops.CropDef>().FirstOrDefault(d => d != null && PowerSowUtils.IsPowerSowEnabledForCrop(d))
                                ?? Resources.FindObjectsOfTypeAll<Atomicrops.Crops.CropDef>().FirstOrDefault(d => d != null);
                    Log.LogInfo($"[Teste] Fileira: plantando {power?.name} em {_testPowerSowCoords.Count} canteiros: {string.Join(" ", _testPowerSowCoords.Select(c => c.ToString()).ToArray())}");
                    if (power != null && _testPowerSowCoords.Count > 0)
                        SingletonSceneScopeAutoLoad<PowerSowController>.I.PowerSow(new List<Int2>(_testPowerSowCoords), power);
                    _testPowerSowAt = Time.unscaledTime + 6f;
                }
                else if (crops != null && _testPowerSowCoords.Count > 0 && Time.unscaledTime >= _testPowerSowAt)
                {
                    var plantados = _testPowerSowCoords.Count(c => crops.GetCrop(c) != null);
                    Log.LogInfo($"[Teste] Fileira: {plantados} de {_testPowerSowCoords.Count} canteiros com planta no convidado.");
                    _testPowerSow = false;
                }
            }

            // Client only. Ten seconds after the farm is ready, adds three sellables of the first
            // SellableDef found, each with ValuePer 1, to the day's harvest.
            if (_testHarvest && CoopState.IsClient && RunSync.ClientSceneReady && RunSync.CurrentSceneKind() == SceneKind.Farm)
            {
                if (_testHarvestAt < 0f) _testHarvestAt = Time.unscaledTime + 10f;
                else if (Time.unscaledTime >= _testHarvestAt)
                {
                    _testHarvest = false;
                    var sell = Resources.FindObjectsOfTypeAll<SellableDef>().FirstOrDefault(x => x != null);
                    if (sell != null)
                    {
                        for (var i = 0; i < 3; i++)
                            CoopState.Data.Sellables.Add(new Atomicrops.Game.SellableSystem.SellableModel { Def = sell, ValuePer = 1f });
                    }
                    // The log line is written even when no SellableDef exists, in which case the
                    // name shows empty.
                    Log.LogInfo($"[Teste] Colheita: 3x {sell?.name} na colheita do dia do convidado.");
                }
            }

            // Client only. Eight seconds after the farm is ready, a 4 s window turns on flying and
            // RunToTill. A step fires every 0.5 s, at 0, 0.5, and so on up to 3.5, which gives at
            // most 8 steps. When the window ends the params are turned off, the tilled cells are
            // counted, and the day clock is moved forward by 10 s and then given 5 s back.
            if (_testAbility && CoopState.IsClient && RunSync.ClientSceneReady && RunSync.CurrentSceneKind() == SceneKind.Farm)
            {
                var me = SingletonSceneScope<PlayerComp>.I;
                var playerParams = ParamsSystem.LiveParams.Player;
                if (_testAbilityAt < 0f) _testAbilityAt = Time.unscaledTime + 8f;
                else if (me != null && Time.unscaledTime >= _testAbilityAt)
                {
                    var elapsed = Time.unscaledTime - _testAbilityAt;
                    if (elapsed < 4f)
                    {
                        playerParams.IsFlying = true;
                        playerParams.RunToTill = true;
                        // Um passo a cada 0,5 s.
                        if (elapsed >= _testAbilityStep * 0.5f)
                        {
                            var crops = SingletonSceneScope<Atomicrops.Crops.CropsController>.I;
                            if (_testAbilityStep == 0)
                            {
                                // The component is added only when none exists in the player's
                                // children. _testRunToTill is set only in that case, so the later
                                // Destroy removes only a component this test added.
                                if (me.GetComponentInChildren<RunToTill>() == null)
                                    _testRunToTill = me.gameObject.AddComponent<RunToTill>();
                                // Quadrados livres perto do parceiro.
                                var center = Grid.Coord(Players?.RemotePlayer != null && Players.RemotePlayer.HasPosition ? (Vector2)Players.RemotePlayer.Position : (Vector2)me.Anchors.Feet);
                                var data = CoopState.Data;
                                var naArea = 0;
                                var comCrosta = 0;
                                // The whole square is walked even after 8 cells are found, so the
                                // farmable-area and crust counts in the log cover all of it.
                                for (var dy = -20; dy <= 20; dy++)
                                    for (var dx = -20; dx <= 20; dx++)
                                    {
                                        var coord = new Int2(center.x + dx, center.y + dy);
                                        if (crops == null || !crops.IsInFarmingArea(coord)) continue;
                                        naArea++;
                                        if (data.SoilCrustCollection.Get(coord) != null) { comCrosta++; continue; }
                                        // Once 8 cells are collected, later cells are still
                                        // counted but no longer added.
                                        if (_testAbilityCoords.Count >= 8) continue;
                                        if (crops.GetCrop(coord) != null || crops.GetSoil(coord) != null
                                            || data.Weeds.Get(coord) != null || data.Turrets.Get(coord) != null) continue;
                                        _testAbilityCoords.Add(coord);
                                    }
                                Log.LogInfo($"[Teste] Habilidade: {_testAbilityCoords.Count} quadrados livres perto de {center} " +
                                            $"({naArea} na área de plantio, {comCrosta} com crosta).");
                            }
                            if (_testAbilityStep < _testAbilityCoords.Count)
                            {
                                var coord = _testAbilityCoords[_testAbilityStep];
                                // Põe os pés do jogador no quadrado deste passo.
                                me.transform.position += (Vector3)(Grid.WorldPos(coord) - (Vector2)me.Anchors.Feet);
                                Log.LogInfo($"[Teste] Habilidade: passo {_testAbilityStep + 1} voando e arando em {coord} (pé em {Grid.Coord((Vector2)me.Anchors.Feet)})");
                            }
                            // Advances even when no coordinate is left, so the 0.5 s spacing keeps
                            // running until the window ends.
                            _testAbilityStep++;
                        }
                    }
                    else
                    {
                        playerParams.IsFlying = false;
                        playerParams.RunToTill = false;
                        if (_testRunToTill != null) UnityEngine.Object.Destroy(_testRunToTill);
                        _testAbility = false;
                        var crops = SingletonSceneScope<Atomicrops.Crops.CropsController>.I;
                        Log.LogInfo($"[Teste] Habilidade: terra arada agora em {_testAbilityCoords.Count(c => crops != null && crops.GetSoil(c) != null)} de {_testAbilityCoords.Count} passos.");
                        Log.LogInfo("[Teste] Habilidade: perdendo 10 s (Botanist) e ganhando 5 s (ampulheta).");
                        DayNightUtils.FastForward(10f);
                        DayNightUtils.AddTime(5f);
                    }
                }
            }

            // Paused while a buy test is still pending. Ten seconds after the scene is ready, a
            // shot fires every 0.5 s. The aim goes to the nearest live enemy within 12 units, or
            // to a boss within 18 units, which overrides it, or to a nearer "MirrorHitbox", and
            // otherwise defaults to the right.
            var shooting = _testShoot && !_testBuy
                && ((CoopState.IsClient && RunSync.ClientSceneReady) || CoopState.HostReplicating)
                && RunSync.CurrentSceneKind() == SceneKind.Farm;
            if (shooting)
            {
                if (_testShootAt < 0f) _testShootAt = Time.unscaledTime + 10f;
                else if (Time.unscaledTime >= _testShootAt)
                {
                    _testShootAt = Time.unscaledTime + 0.5f;
                    var me = SingletonSceneScope<PlayerComp>.I;
                    var gun = me != null ? me.GetComponentInChildren<PlayerGunController>()?.GetCurrentGun() : null;
                    if (gun != null)
                    {
                        var dir = Vector2.right;
                        var best = 144f; // raio de 12 unidades
                        foreach (var enemy in UnityEngine.Object.FindObjectsOfType<Enemy>())
                        {
                            if (enemy == null || enemy.GetIsDead()) continue;
                            var d = (Vector2)enemy.transform.position - (Vector2)me.transform.position;
                            if (d.sqrMagnitude < best) { best = d.sqrMagnitude; dir = d.normalized; }
                        }
                        // Chefão: mira nele mesmo quando o raio não alcança um inimigo comum.
                        var bossObj = SingletonSceneScope<BossesManager>.I?.GetMainBossObj();
                        // On a client the boss may exist only as a BossPuppet, so that is used
                        // when the manager has no main boss object.
                        if (bossObj == null && CoopState.IsClient)
                            bossObj = UnityEngine.Object.FindObjectOfType<BossPuppet>()?.gameObject;
                        if (bossObj != null)
                        {
                            var d = (Vector2)bossObj.transform.position - (Vector2)me.transform.position;
                            // Setting best to -1 means no hitbox in the next loop can be closer,
                            // so a boss in range keeps the aim.
                            if (d.sqrMagnitude < 18f * 18f) { dir = d.normalized; best = -1f; }
                        }
                        // Hitboxes "MirrorHitbox" mais perto ainda ganham a mira.
                        foreach (var receiver in UnityEngine.Object.FindObjectsOfType<Atomicrops.Core.DamageSystem.DamageReceiver>())
                        {
                            if (receiver == null || receiver.name != "MirrorHitbox") continue;
                            var d = (Vector2)receiver.transform.position - (Vector2)me.transform.position;
                            if (d.sqrMagnitude < best) { best = d.sqrMagnitude; dir = d.normalized; }
                        }
                        // The shot starts 6 units along the aim direction from the player.
                        var from = (Vector2)me.transform.position + dir * 6f;
                        if (gun is Atomicrops.Core.GunSystem.GunEveryFrameFire)
                        {
                            // Guns that fire every frame need their trigger released before it is
                            // pressed again in the new direction. Other guns fire a single shot
                            // through ForceFire.
                            if (gun.IsTriggerDown()) gun.TriggerUp();
                            gun.TriggerDown(dir, from, Atomicrops.Core.DamageSystem.DamageLayer.Entity, Vector2.zero);
                        }
                        else gun.ForceFire(dir, from, Atomicrops.Core.DamageSystem.DamageLayer.Entity, Vector2.zero);
                        if (_testShots == 0)
                            Log.LogInfo($"[Teste] Atirando com {CoopState.Data.Guns.GetGunModel(CoopState.Data.CurrentGunIdx.Get())?.Def?.name}.");
                    }
                    // Counts attempts, including frames with no gun. At 0.5 s apart, 800 attempts
                    // stop the test after about 400 s.
                    if (++_testShots >= 800) _testShoot = false;
                }
            }

            // Runs in town. The host waits 12 s and a client 5 s, so the host logs its shop state
            // after the client's purchase.
            var buying = _testBuy && ((CoopState.IsClient && RunSync.ClientSceneReady) || CoopState.HostReplicating)
                && RunSync.CurrentSceneKind() == SceneKind.Town;
            if (buying)
            {
                if (_testBuyAt < 0f) _testBuyAt = Time.unscaledTime + (CoopState.IsHost ? 12f : 5f);
                else if (Time.unscaledTime >= _testBuyAt)
                {
                    _testBuy = false;
                    if (CoopState.IsClient) RunBuyTest();
                    else LogShopState("host depois da compra do convidado");
                }
            }

            // Runs in town. The host waits 10 s and a client 5 s, then the first stocked shop
            // loses its first item.
            if (_testShop && ((CoopState.IsClient && RunSync.ClientSceneReady) || CoopState.HostReplicating) && RunSync.CurrentSceneKind() == SceneKind.Town)
            {
                if (_testShopAt < 0f) _testShopAt = Time.unscaledTime + (CoopState.IsHost ? 10f : 5f);
                else if (Time.unscaledTime >= _testShopAt)
                {
                    _testShop = false;
                    if (!RunShopTest()) Log.LogInfo("[Teste] Nenhuma loja com estoque.");
                }
            }

            // Host only. Every 8 s on the farm it drops fertilizer and one auto-pickup of the
            // first crop at the host's feet, triggers a zero heal and floating text, and kills the
            // nearest live enemy within 14 units that AgentSync has a world model for.
            if (_testLoot && CoopState.HostReplicating && RunSync.CurrentSceneKind() == SceneKind.Farm && Time.unscaledTime >= _nextTestLoot)
            {
                var me = SingletonSceneScope<PlayerComp>.I;
                if (me != null)
                {
                    // _nextTestLoot starts at 0, so the first round happens on the first eligible
                    // frame.
                    _nextTestLoot = Time.unscaledTime + 8f;
                    LootItemFuncs.DropFert(me.transform.position);
                    var crop = Atomicrops.Crops.CropDefLoader.GetCrops();
                    if (crop != null && crop.Count > 0)
                        LootItemFuncs.DropAutoPickup(crop[0], 1, me.transform.position, light: true);
                    PlayerUtils.AddHealth(0);
                    InGameText.FloatUpFromPlayer("Teste");
                    Enemy enemy = null;
                    var best = 14f * 14f;
                    foreach (var e in UnityEngine.Object.FindObjectsOfType<Enemy>())
                    {
                        // Enemies without a world model in AgentSync are skipped, so only
                        // replicated agents are killed.
                        if (e == null || e.GetIsDead() || !AgentSync.TryGetWorldModel(e, out _)) continue;
                        var d = ((Vector2)e.transform.position - (Vector2)me.transform.position).sqrMagnitude;
                        if (d < best) { best = d; enemy = e; }
                    }
                    if (enemy != null)
                    {
                        Log.LogInfo($"[Teste] Matando {enemy.name}.");
                        SingletonSceneScopeAutoLoad<GroundSplats>.I?.EmiteSplatDrop(enemy.transform.position, 6);
                        enemy.Kill(Vector2.right, 2f);
                    }
                    Log.LogInfo("[Teste] Adubo solto aos pés do host, coração e texto tocados.");
                }
            }

            // The flag is cleared before hosting, so a failed attempt is not retried on later
            // frames.
            if (_autoHostDirect && Session.Status == NetStatus.Offline)
            {
                _autoHostDirect = false;
                Session.HostDirect(DirectPort.Value, _autoHostLoopback);
            }

            // Starts at most once, and only while the session is offline.
            if (_simulated && Session.Status == NetStatus.Offline)
            {
                _simulated = false;
                Session.StartSimulated();
            }

            // Waits until 8 s of unscaled time have passed since the game started, then joins once
            // through the same path as the panel's Join button.
            if (_autoJoinDirect != null && Session.Status == NetStatus.Offline && Time.unscaledTime > 8f)
            {
                var target = _autoJoinDirect;
                _autoJoinDirect = null;
                JoinDirect(target);
            }

            // Host only. The run starts 3 s after the game state is first seen as main menu, lost
            // or won. Any other state returns at once without scheduling. The flag is then
            // cleared, so this happens once.
            if (_autoStartRun && CoopState.IsHost)
            {
                var gsm = SinglePrefab<Atomicrops.Game.GameState.GameStateManager>.I;
                if (gsm == null) return;
                var st = Atomicrops.Game.GameState.GameStateManager.GetState();
                if (st != Atomicrops.Game.GameState.GameStateManager.States.MainMenu
                    && st != Atomicrops.Game.GameState.GameStateManager.States.Lost
                    && st != Atomicrops.Game.GameState.GameStateManager.States.Won) return;
                if (_autoStartAt < 0f) _autoStartAt = Time.unscaledTime + 3f;
                if (Time.unscaledTime < _autoStartAt) return;
                _autoStartRun = false;
                Log.LogInfo("[Teste] Iniciando partida nova automaticamente.");
                // StartGame is called with the arguments (true, true, false, "custom").
                gsm.StartGame(true, true, false, "custom");
            }
        }

        /// <summary>
        /// These fields are set once by ReadTestArgs from the command line and cleared by
        /// RunTestAutomation when their action runs.
        /// </summary>
        private bool _autoHostDirect;
        private bool _autoHostLoopback;
        private bool _simulated;
        private string _autoJoinDirect;
        private bool _autoStartRun;
        private bool _godMode;
        private float _testFarAt = -1f;
        private float _testShopAt = -1f;
        private bool _autoNextDay;
        private bool _testLoot;
        private bool _testMap;
        private float _testMapAt = -1f;
        private bool _testShop;
        private bool _testInteract;
        private float _testInteractAt = -1f;
        private bool _testFar;
        private bool _testForage;
        private float _testForageAt = -1f;
        private bool _testBuy;
        private float _testBuyAt = -1f;
        private bool _testShoot;
        private float _testCharAt = -1f;
        private string _testBossName;
        private float _testBossAt = -1f;
        private int _testBossStep;

        private bool _testAbility;
        private float _testAbilityAt = -1f;
        private int _testAbilityStep;
        private RunToTill _testRunToTill;
        /// <summary>
        /// Cells chosen by the ability test. They are filled on step 0 and reused for the final
        /// soil count.
        /// </summary>
        private readonly List<Int2> _testAbilityCoords = new List<Int2>();
        private readonly List<Int2> _testPowerSowCoords = new List<Int2>();
        private bool _listChars;
        private float _testShootAt = -1f;
        /// <summary>
        /// Counts shot attempts. The test stops at 800.
        /// </summary>
        private int _testShots;
        private float _nextTestLoot;

        // ---------------------------------------------------------------- ciclo do Unity

        private void OnDestroy()
        {
            // The static is cleared after Dispose, so Update and LateUpdate stop ticking.
            // Unpatching by this instance's id leaves other plugins' patches in place.
            Session?.Dispose();
            Session = null;
            _harmony?.UnpatchAll(_harmony.Id);
        }

        private void OnApplicationQuit()
        {
            // Leaves the session on quit, so the peer is told before the process ends.
            Session?.Leave();
        }

        /// <summary>
        /// Key handling runs even before Steam is ready. The session is created on the first frame
        /// where a valid Steam user exists. After that each frame follows a fixed order: the
        /// background setting, the test automation, the net tick, then each sync system. The local
        /// player is read once and passed to Players.Tick.
        /// </summary>
        private void Update()
        {
            if (ToggleOverlayKey.Value.IsDown())
            {
                _showOverlay = !_showOverlay;
            }

            if (DumpKey.Value.IsDown())
            {
                DumpPlayerHierarchy();
            }

            // F11 ou Alt+Enter troca entre janela e tela cheia.
            if (Input.GetKeyDown(KeyCode.F11)
                || ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && Input.GetKeyDown(KeyCode.Return)))
            {
                VideoManager.ToggleFullscreen();
            }

            // Polled every frame until Steam answers, so the session appears even when the plugin
            // loads before Steam is up.
            if (Session == null && IsSteamReady())
            {
                CreateSession();
            }

            if (Session == null)
            {
                return;
            }

            UpdateRunInBackground();
            // Each system goes through Safe with its own key, so one failing system logs once and
            // the others keep ticking.
            Safe("test", RunTestAutomation);
            Safe("net", () => Session.Tick());
            Safe("run", () => Run.Tick());
            var local = SingletonSceneScope<PlayerComp>.I;
            Safe("players", () => Players.Tick(local));
            Safe("clock", () => Clock.Tick());
            Safe("agents", () => Agents.Tick());
            Safe("bosses", () => Bosses.Tick());
            Safe("farm", () => Farm.Tick());
            Safe("shared", () => Shared.Tick());
            Safe("map", () => Map.Tick());
            Safe("check", () => Check.Tick());
            Safe("friends", () => Friends.Tick());
            Safe("upgrades", () => Upgrades.Tick());

            // O boneco do parceiro só aparece quando ele está na mesma cena que este cliente.
            var remoteInScene = Session.IsConnected && Session.HasRemoteState
                && Session.RemoteState.Scene == CurrentScene();
            // Shown only when the partner's scene index equals ours and a local player exists to
            // share the scene with.
            Players.SetRemoteVisible(remoteInScene && local != null);
            // Refreshed every frame after the partner's visibility is set.
            AiTargeting.Refresh();
        }

        /// <summary>
        /// Late ticks follow the same Safe isolation as Update, with "-late" keys so their warnings
        /// are kept apart.
        /// </summary>
        private void LateUpdate()
        {
            if (Session == null)
            {
                return;
            }
            Safe("agents-late", () => Agents.LateTick());
            Safe("farm-late", () => Farm.LateTick());
            Safe("loot-late", () => Loot.LateTick());
            Safe("anim-late", () => EnemyAnims.LateTick());
            Safe("fx-late", () => Effects.LateTick());
            Safe("map-late", () => Map.LateTick());
        }

        /// <summary>
        /// Null means the setting is not overridden. Otherwise it holds the value from before coop
        /// forced it on.
        /// </summary>
        private bool? _originalRunInBackground;

        /// <summary>
        /// Com coop ativo a janela não pode pausar por estar sem foco — o convidado
        /// (e o próprio host) travariam esperando a resposta do outro.
        /// </summary>
        private void UpdateRunInBackground()
        {
            // Any status other than Offline counts as active, including waiting and connecting.
            // The original value is saved only the first time, restored when the status returns to
            // Offline, and then cleared so the next session saves it again. Example: false becomes
            // true during coop and goes back to false after disconnecting.
            if (Session.Status != NetStatus.Offline)
            {
                if (_originalRunInBackground == null)
                {
                    _originalRunInBackground = Application.runInBackground;
                }

                if (!Application.runInBackground)
                {
                    Application.runInBackground = true;
                }
            }
            else if (_originalRunInBackground != null)
            {
                Application.runInBackground = _originalRunInBackground.Value;
                _originalRunInBackground = null;
            }
        }

        private void CreateSession()
        {
            // The session calls GetLocalState through this delegate to build the local player's
            // snapshot.
            Session = new NetSession { LocalStateProvider = GetLocalState };
            // Every sync system receives the same session instance. The statics are assigned in
            // this order within one frame, before any tick uses them.
            Run = new RunSync(Session);
            Players = new PlayerSync(Session);
            Clock = new TimeSync(Session);
            Agents = new AgentSync(Session);
            Bosses = new BossSync(Session);
            Tally = new TallySync(Session);
            Farm = new FarmSync(Session);
            Shared = new ResourceSync(Session);
            Combat = new CombatSync(Session);
            WorldFx = new WorldFxSync(Session);
            Loot = new LootSync(Session);
            EnemyAnims = new EnemyAnimSync(Session);
            Effects = new FxSync(Session);
            Map = new MapSync(Session);
            Check = new WorldCheck(Session);
            Friends = new FriendSync(Session);
            Upgrades = new WorldUpgradeSync(Session);
            Log.LogInfo("Sessão de rede inicializada.");

            // The command-line lobby is joined only here, because a lobby needs the session that
            // exists only after Steam is ready. It is then zeroed so it is joined once.
            if (_pendingLobbyFromCmdLine != 0)
            {
                Session.JoinLobby(new CSteamID(_pendingLobbyFromCmdLine));
                _pendingLobbyFromCmdLine = 0;
            }
        }

        /// <summary>
        /// Isola o tick de um sistema: uma exceção num sistema não derruba os outros.
        /// Falhas costumam se repetir a cada frame — só a primeira vira aviso.
        /// </summary>
        private static void Safe(string key, Action a)
        {
            // Runs one system's tick. Any exception is caught and reported once per key, and the
            // next system still runs.
            try
            {
                a();
            }
            catch (Exception e)
            {
                // The "tick-" prefix keeps these keys apart from other LogOnce keys. ToString
                // includes the stack trace.
                LogOnce("tick-" + key, $"[{key}] Erro no loop: {e}");
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a key already present, so later messages under that key
        /// are dropped even when their text differs.
        /// </summary>
        internal static void LogOnce(string key, string message)
        {
            if (_loggedOnce.Add(key))
            {
                Log.LogWarning(message);
            }
        }

        /// <summary>
        /// A new toast replaces the old one and restarts the 6 s window. It is also written to the
        /// log.
        /// </summary>
        internal static void ShowToast(string message)
        {
            _toast = message;
            _toastUntil = Time.unscaledTime + 6f;
            Log.LogInfo("[Aviso] " + message);
        }

        /// <summary>
        /// The build index serves as the scene id that is compared against the partner's reported
        /// scene.
        /// </summary>
        private static short CurrentScene()
        {
            return (short)SceneManager.GetActiveScene().buildIndex;
        }

        /// <summary>
        /// Returns null when there is no local player. Otherwise it builds one snapshot: position,
        /// scene, aim, watering target, movement, grid work, a bit field of flags, mount and
        /// health.
        /// </summary>
        private static PlayerStateData? GetLocalState()
        {
            var player = SingletonSceneScope<PlayerComp>.I;
            if (player == null)
            {
                return null;
            }
            var state = new PlayerStateData
            {
                Position = player.transform.position,
                Scene = CurrentScene()
            };
            var info = SingletonSceneScope<PlayerInfo>.I;
            if (info != null)
            {
                // The auto-aimed direction from PlayerInfo is preferred. Without PlayerInfo, the
                // raw _aimDir field of the gun inputs is read through AimDirRef.
                state.Aim = info.GetAimDirPotentiallyAutoAimed();
            }
            else if (player.GunInputs != null)
            {
                state.Aim = AimDirRef(player.GunInputs);
            }

            // Stops at the first waterer whose target has a crop view with a model, so at most one
            // watered cell is reported.
            foreach (var waterer in player.GetComponentsInChildren<AutoWaterer>())
            {
                var target = WaterTargetRef(waterer);
                var cropView = target != null ? target.GetComponent<Atomicrops.Crops.CropViewItem>() : null;
                var crop = cropView != null ? cropView.GetModel() : null;
                if (crop != null)
                {
                    state.Watering = true;
                    state.WaterCoord = crop.Coord;
                    break;
                }
            }

            var move = player.GetMoveInputs();
            if (move != null)
            {
                state.IsMoving = move.IsMoving();
                state.Velocity = move.GetCurrentVelocity();
            }

            var grid = player.GetGridWorkController();
            if (grid != null && grid.IsDoingWork())
            {
                // The work type is narrowed to a byte. The cell is filled in only when the
                // controller's current work item is set.
                state.Work = (byte)grid.GetWorkType();
                var item = CurrentWorkItemRef(grid);
                if (item != null)
                {
                    state.WorkCoord = item.GetCoord();
                }
            }

            // Marked downed when the run state says so or the player is dead.
            if (RunSyncState.LocalDowned || player.IsDead())
            {
                state.Flags |= PlayerStateData.FlagDowned;
            }

            var gunController = player.GetComponentInChildren<PlayerGunController>();
            var currentGun = gunController != null ? gunController.GetCurrentGun() : null;
            // Firing is reported while the current gun's trigger is held.
            if (currentGun != null && currentGun.IsTriggerDown())
            {
                state.Flags |= PlayerStateData.FlagFiring;
            }

            if (ParamsSystem.LiveParams.Player.IsFlying)
            {
                state.Flags |= PlayerStateData.FlagFlying;
            }

            if (grid != null && grid.IsEnergized())
            {
                state.Flags |= PlayerStateData.FlagEnergized;
            }

            if (IsBlinkingRef(player))
            {
                state.Flags |= PlayerStateData.FlagBlinking;
            }

            if (player.InvincibilityGraphic != null && player.InvincibilityGraphic.activeSelf)
            {
                state.Flags |= PlayerStateData.FlagInvincible;
            }

            // FlagInRun is set whenever the scene kind differs from its default value.
            if (RunSync.CurrentSceneKind() != default(SceneKind))
            {
                state.Flags |= PlayerStateData.FlagInRun; // numa cena de partida
            }

            var horse = player.GetComponentInChildren<PlayerHorseController>();
            if (horse != null && horse.IsMounted())
            {
                // Mount holds 1 only while the horse is mounted, and 0 otherwise.
                state.Mount = 1; // cavalo
            }

            var data = CoopState.Data;
            if (data != null && data.PlayerHealth != null && data.PlayerMaxHealth != null)
            {
                // Clamped before the byte cast so values do not wrap. For example, 300 becomes 255
                // and -5 becomes 0.
                state.Health = (byte)Mathf.Clamp(data.PlayerHealth.Get(), 0, 255);
                state.MaxHealth = (byte)Mathf.Clamp(data.PlayerMaxHealth.Get(), 0, 255);
            }
            return state;
        }

        /// <summary>
        /// The name tag and centre messages are drawn even when the panel is hidden. The panel is
        /// scaled through GUI.matrix, which is restored at the end.
        /// </summary>
        private void OnGUI()
        {
            DrawPartnerNameTag();
            DrawCenterMessages();
            if (!_showOverlay)
            {
                return;
            }

            AtomiStyle.Ensure();
            var styled = AtomiStyle.Loaded;
            var scale = styled ? AtomiStyle.Scale : 1;
            var oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            // The area height is divided by the scale because GUILayout works in scaled units. For
            // example, a 1080 px screen at scale 2 gives 1080 / 2 - 12 = 528.
            var width = styled ? 236f : 300f;
            GUILayout.BeginArea(new Rect(6f, 6f, width, Screen.height / (float)scale - 12f), GUIStyle.none);
            GUILayout.BeginVertical(styled ? AtomiStyle.Panel : GUI.skin.box);
            Title("ATOMICROPS ONLINE");
            Small(Loc.F("v{0}   ·   F8 esconde", PluginVersion));
            if (_patchFailures > 0)
            {
                Small("<color=#FF6B5B>" + Loc.F("{0} patch(es) falharam — veja o LogOutput.log", _patchFailures) + "</color>");
            }
            Section();
            DrawNetPanel();
            GUILayout.EndVertical();
            GUILayout.EndArea();

            GUI.matrix = oldMatrix;
        }

        private static void Title(string text)
        {
            GUILayout.Label(text, AtomiStyle.Loaded ? AtomiStyle.Title : GUI.skin.label);
        }

        private static void Text(string text)
        {
            // Text and Small pass their strings through Loc.T, whereas Title shows its text as
            // given.
            GUILayout.Label(Loc.T(text), AtomiStyle.Loaded ? AtomiStyle.Label : GUI.skin.label);
        }

        private static void Small(string text)
        {
            GUILayout.Label(Loc.T(text), AtomiStyle.Loaded ? AtomiStyle.Small : GUI.skin.label);
        }

        private static void Section()
        {
            GUILayout.Space(AtomiStyle.Loaded ? 4 : 6);
        }

        /// <summary>Destaca um trecho em verde-limão (rótulos do parceiro e do ping).</summary>
        private static string Lime(string s) { return "<color=#CAEE00>" + s + "</color>"; }

        /// <summary>
        /// Any status without its own label falls back to the enum name.
        /// </summary>
        private static string StatusText(NetStatus st)
        {
            switch (st)
            {
                case NetStatus.Offline: return "desconectado";
                case NetStatus.WaitingForPlayer: return "esperando o parceiro";
                case NetStatus.Connected: return "conectado";
                default: return st.ToString();
            }
        }

        /// <summary>
        /// Draws different controls for each session status: host and join options when offline,
        /// invite and close while waiting, peer info when connected, and a cancel button otherwise.
        /// </summary>
        private void DrawNetPanel()
        {
            // Copied to a local so the whole draw works with one instance.
            var session = Session;
            if (session == null)
            {
                Text("Aguardando a Steam...");
                return;
            }

            switch (session.Status)
            {
                case NetStatus.Offline:
                    if (AtomiStyle.Btn("Hospedar partida (Steam)")) session.Host();
                    Small("Para entrar: aceite o convite do seu amigo na Steam.");
                    Section();
                    if (AtomiStyle.Btn(Loc.F("Hospedar por IP (porta {0})", DirectPort.Value)))
                    {
                        session.HostDirect(DirectPort.Value, false);
                    }
                    GUILayout.BeginHorizontal();
                    _joinAddressField = AtomiStyle.Loaded
                        ? GUILayout.TextField(_joinAddressField ?? "", AtomiStyle.Field, GUILayout.ExpandWidth(true))
                        : GUILayout.TextField(_joinAddressField ?? "", GUILayout.Width(200f));
                    if (AtomiStyle.Btn("Entrar", GUILayout.Width(AtomiStyle.Loaded ? 60f : 90f)))
                    {
                        JoinDirect(_joinAddressField);
                    }
                    GUILayout.EndHorizontal();
                    break;

                case NetStatus.WaitingForPlayer:
                    if (!string.IsNullOrEmpty(session.LastMessage)) Text(session.LastMessage);
                    // Steam invites are offered only for Steam lobbies, not for direct IP hosting.
                    if (!session.IsDirect && AtomiStyle.Btn("Convidar amigo (Steam)")) session.InviteFriend();
                    // Returns right after Leave, so nothing else in the panel is drawn for this
                    // frame.
                    if (AtomiStyle.Btn(session.IsDirect ? "Parar de hospedar" : "Fechar lobby")) { session.Leave(); return; }
                    break;

                case NetStatus.Connected:
                    Text($"{Lime(Loc.T("Parceiro"))}  {session.PeerName}   {Lime("Ping")} {session.PingMs:F0} ms");
                    Small(DescribeRole());
                    // The mismatch warning appears only for a client on the farm when the world
                    // check reports a non-empty status.
                    if (CoopState.IsClient && RunSync.CurrentSceneKind() == SceneKind.Farm && Check != null && !string.IsNullOrEmpty(Check.Status))
                        Small("<color=#FF6B5B>" + Loc.F("Diferente do host: {0}", Check.Status) + "</color>");
                    if (AtomiStyle.Btn("Desconectar")) { session.Leave(); return; }
                    break;

                default:
                    if (!string.IsNullOrEmpty(session.LastMessage)) Text(session.LastMessage);
                    if (AtomiStyle.Btn("Cancelar")) session.Leave();
                    break;
            }
        }

        private void JoinDirect(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0)
            {
                return;
            }
            var host = text;
            var port = DirectPort.Value;
            var colon = text.LastIndexOf(':');
            // A bare IPv6 address has more than one colon: only a single one, or one after "]", sets a port.
            if (colon > 0 && (text.IndexOf(':') == colon || text[colon - 1] == ']')
                && int.TryParse(text.Substring(colon + 1), out var parsedPort))
            {
                host = text.Substring(0, colon);
                port = parsedPort;
            }
            // The text is saved exactly as typed, port included, before the join starts.
            JoinAddress.Value = text;
            Session.JoinDirect(host, port);
        }

        /// <summary>
        /// Picks the status line for the panel from the host or client role and the run's loading
        /// state.
        /// </summary>
        private static string DescribeRole()
        {
            if (CoopState.IsHost)
            {
                if (RunSyncState.PartnerInSameScene)
                {
                    return "Você é o host. Parceiro no mesmo mundo.";
                }
                if (!InRunScene())
                {
                    return "Você é o host. Inicie ou continue uma partida.";
                }
                return "Você é o host. Aguardando o parceiro carregar.";
            }

            if (CoopState.ClientInRun)
            {
                if (!RunSync.ClientSceneReady)
                {
                    return "Carregando o mundo do host...";
                }
                return "Convidado no mundo do host.";
            }

            return "Convidado: aguardando o host entrar numa partida.";
        }

        /// <summary>
        /// Any exception while reading the scene kind counts as not being in a run.
        /// </summary>
        private static bool InRunScene()
        {
            try
            {
                return RunSync.CurrentSceneKind() != default(SceneKind);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Draws the run status at 18% of the screen height and any active toast 32 px below it.
        /// Nothing is drawn when both are empty.
        /// </summary>
        private static void DrawCenterMessages()
        {
            var status = Run != null ? Loc.T(Run.StatusText) : "";
            var toast = Time.unscaledTime < _toastUntil ? Loc.T(_toast) : "";
            if (string.IsNullOrEmpty(status) && string.IsNullOrEmpty(toast))
            {
                return;
            }

            // A new style is built on each call to OnGUI while there is something to draw.
            var style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.UpperCenter,
                fontStyle = FontStyle.Bold,
                fontSize = 18,
                wordWrap = true
            };
            var y = Screen.height * 0.18f;
            if (!string.IsNullOrEmpty(status))
            {
                DrawShadowed(new Rect(0f, y, Screen.width, 30f), status, style);
            }
            if (!string.IsNullOrEmpty(toast))
            {
                DrawShadowed(new Rect(0f, y + 32f, Screen.width, 30f), toast, style);
            }
        }

        /// <summary>
        /// Draws a black copy offset by 2 px, then the text in yellow on top. GUI.color is reset to
        /// white so later GUI calls are not tinted.
        /// </summary>
        private static void DrawShadowed(Rect rect, string text, GUIStyle style)
        {
            GUI.color = Color.black;
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, style);
            GUI.color = new Color(1f, 0.92f, 0.4f);
            GUI.Label(rect, text, style);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Falls back to "Parceiro" when the peer name is empty, and appends the downed marker
        /// while the partner reports being downed.
        /// </summary>
        private static void DrawPartnerNameTag()
        {
            var remote = Players?.RemotePlayer;
            if (remote == null)
            {
                return;
            }
            var name = string.IsNullOrEmpty(Session?.PeerName) ? "Parceiro" : Session.PeerName;
            if (Session != null && Session.HasRemoteState && Session.RemoteState.IsDowned)
            {
                name += " (caído)";
            }
            remote.SetNameTag(name);
        }

        /// <summary>
        /// Lista no log os efeitos visuais ligados e os upgrades do jogador local (diagnóstico).
        /// </summary>
        internal static void LogPlayerFxState(string when)
        {
            try
            {
                var p = SingletonSceneScope<PlayerComp>.I;
                if (p == null) return;
                var sb = new System.Text.StringBuilder();
                sb.Append($"[Diag] {when}: voando={ParamsSystem.LiveParams.Player.IsFlying}, " +
                          $"invencível={p.IfIsInNonDamageInvincible()}, efeitos ligados:");
                // Only renderers in the active hierarchy are listed, because includeInactive is
                // false. A renderer counts when its object name contains one of the listed words,
                // case-insensitively, or when it is a particle renderer. Disabled renderers are
                // tagged "(off)".
                foreach (var r in p.GetComponentsInChildren<Renderer>(false))
                {
                    var name = r.gameObject.name;
                    var ligado = name.IndexOf("Wing", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("Shield", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("Aura", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("Invincib", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("Boost", StringComparison.OrdinalIgnoreCase) >= 0
                        || r is ParticleSystemRenderer;
                    if (ligado) sb.Append(' ').Append(name).Append(r.enabled ? "" : "(off)");
                }
                var ups = CoopState.Data?.Upgrades?.GetCollection();
                if (ups != null)
                {
                    sb.Append(" | upgrades:");
                    foreach (var u in ups)
                        if (u != null) sb.Append(' ').Append(u.name);
                }
                Log.LogInfo(sb.ToString());
            }
            catch (Exception ex)
            {
                // Any failure becomes a single warning with the message only, so a diagnostic call
                // never throws.
                Log.LogWarning("[Diag] " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the local player's whole transform tree to the log in a single entry.
        /// </summary>
        private static void DumpPlayerHierarchy()
        {
            var player = SingletonSceneScope<PlayerComp>.I;
            if (player == null)
            {
                Log.LogInfo("[Dump] Nenhum jogador ativo.");
                return;
            }
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"[Dump] Jogador '{player.name}' na cena {SceneManager.GetActiveScene().name} ({CurrentScene()})");
            DumpTransform(player.transform, 0, sb);
            Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Each level indents by two spaces. Objects are marked "+" when active themselves and "-"
        /// when not. Every component except Transform is listed, each followed by ", ".
        /// </summary>
        private static void DumpTransform(Transform t, int depth, System.Text.StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(t.gameObject.activeSelf ? "+ " : "- ").Append(t.name).Append("  [");
            foreach (var c in t.GetComponents<Component>())
            {
                if (c == null || c is Transform) continue;
                sb.Append(c.GetType().Name).Append(", ");
            }
            sb.AppendLine("]");
            for (var i = 0; i < t.childCount; i++)
            {
                DumpTransform(t.GetChild(i), depth + 1, sb);
            }
        }

        /// <summary>
        /// Any exception from the Steam API, for example before initialization, counts as not
        /// ready, and so does an invalid user id.
        /// </summary>
        private static bool IsSteamReady()
        {
            try
            {
                var id = SteamUser.GetSteamID();
                return id.IsValid();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the persona name with the 64-bit Steam id, or a fixed text when the call throws.
        /// </summary>
        private static string SteamStatus()
        {
            try
            {
                return $"{SteamFriends.GetPersonaName()} ({SteamUser.GetSteamID().m_SteamID})";
            }
            catch (Exception)
            {
                return "não inicializada";
            }
        }

        /// <summary>
        /// These field references are resolved by name once, when the class is initialized. Each
        /// one reads, and can write, a non-public field of the given instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerGunInputs, Vector2> AimDirRef =
            AccessTools.FieldRefAccess<PlayerGunInputs, Vector2>("_aimDir");

        private static readonly AccessTools.FieldRef<PlayerComp, bool> IsBlinkingRef =
            AccessTools.FieldRefAccess<PlayerComp, bool>("_isBlinking");

        private static readonly AccessTools.FieldRef<PlayerGridWorkController, IPlayerGridWorkItem> CurrentWorkItemRef =
            AccessTools.FieldRefAccess<PlayerGridWorkController, IPlayerGridWorkItem>("_currentWorkItem");

        private static readonly AccessTools.FieldRef<AutoWaterer, Atomicrops.Core.Art.WaterStreamEndAttachment> WaterTargetRef =
            AccessTools.FieldRefAccess<AutoWaterer, Atomicrops.Core.Art.WaterStreamEndAttachment>("_currentWaterTarget");

        /// <summary>
        /// Writable through its returned reference, which is how the effects test sets the
        /// energized time.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerGridWorkController, float> EnergizedRef =
            AccessTools.FieldRefAccess<PlayerGridWorkController, float>("_energizedDuration");
    }
}
