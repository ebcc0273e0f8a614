/*
 * Keeps a co-op run in step between host and guest across scene changes, player downs and the end
 * of the run. When the host enters a farm or town scene, it serializes its game data to JSON,
 * gzips it when possible and sends it as one blob with a small header, then waits up to 120
 * unscaled seconds for a matching SceneReady. The guest keeps only the newest snapshot and applies
 * it in Tick once no transition or save is running. It writes the snapshot to a separate save,
 * forces a custom load through GameStateManager's private fields, restores its own captured state,
 * and answers with the same epoch. Packets for downs, run end, the mayor cutscene and the lobby
 * year go through HandlePacket, and the static flags are exposed as internal fields for code
 * outside this class.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using Atomicrops.Core.CameraSystem;
using Atomicrops.Game;
using Atomicrops.Game.Data;
using Atomicrops.Game.GameState;
using Atomicrops.Game.Player;
using HarmonyLib;
using SharedLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// Compartilha a partida entre os dois jogadores:
    ///   troca de cena -> o host os leva juntos (com estado de bolso separado);
    ///   fase + outras variáveis -> o freezer congela o tempo no parceiro;
    ///   companheiros, locais de menos e modificadores -> replica de fora.
    /// Este arquivo cuida do que acontece no exato momento de ir para outra
    /// cena: o snapshot, o carregamento e a morte/vitória de um jogador.
    /// </summary>
    internal class RunSync
    {
        /// <summary>
        /// Blob kind that marks a scene snapshot; HandleBlob drops every blob with another kind.
        /// </summary>
        private const byte BlobScene = 1;
        /// <summary>
        /// Save name used only for the host's snapshot, so the guest's own save slots are
        /// untouched. It is written in ApplySceneSnapshot, read by the custom load and deleted in
        /// OnSnapshotLoaded.
        /// </summary>
        private const string CoopSaveName = "coop_sync";
        /// <summary>
        /// How long the host keeps _hostAwaitingReady set, in unscaled seconds, before Tick stops
        /// waiting and unpauses.
        /// </summary>
        private const float HostWaitForPartnerSeconds = 120f;

        /// <summary>
        /// Its blob, packet, connect and peer-lost events are subscribed in the constructor and
        /// drive everything on the receiving side.
        /// </summary>
        private readonly NetSession _net;

        // Host: época da cena atual (descarta confirmação de prontidão atrasada).
        private int _hostEpoch;
        private SceneKind _hostSceneKind = SceneKind.None;
        /// <summary>
        /// Set after a snapshot is sent; cleared by a matching SceneReady, by peer loss, by a scene
        /// closing, or by Tick once the deadline passes or this side stops being host.
        /// </summary>
        private bool _hostAwaitingReady;
        private float _hostAwaitDeadline;

        // Convidado: snapshot aguardando a cena certa (o host pode mandar
        // mais de um logo em sequência; vale o mais recente).
        private PendingScene _pending;
        /// <summary>
        /// Guest state captured just before a snapshot load and put back onto the loaded data in
        /// OnSnapshotLoaded; it stays null when the guest was not yet in a run or had no inventory.
        /// </summary>
        private PersonalState _stash;
        /// <summary>
        /// Epoch of the last applied snapshot; SendReadyDelayed compares against it so a ready for
        /// a load that has since been replaced is never sent.
        /// </summary>
        private int _clientEpoch;
        /// <summary>
        /// Scene the guest is loading; OnClientSceneStarted ignores scene starts of any other kind.
        /// </summary>
        private SceneKind _clientSceneKind = SceneKind.None;
        /// <summary>
        /// Makes LeaveRunAsClient run once per exit; cleared when a new snapshot is applied and
        /// when a non-run scene starts.
        /// </summary>
        private bool _clientLeaving;
        /// <summary>Progresso permanente (cornucópias + vitória/desbloqueio) do convidado ja foi salvo na run atual.</summary>
        private bool _savedPermanentProgress;

        /// <summary>true de quando a partida co-op começou até esta cena estar pronta e a fase rodando.</summary>
        internal static bool ClientSceneReady;
        /// <summary>Libera LoadSceneNow/Reboot do game state para o snapshot e para a saída voluntária.</summary>
        internal static bool AllowTransition;
        /// <summary>true durante o carregamento do snapshot -> não grava o saveX de estado "em run" do convidado.</summary>
        internal static bool LoadingCoopSnapshot;

        /// <summary>Liga o caminho runEnded real na morte local (host resolvendo o fim por nós dois).</summary>
        internal static bool AllowRealFailure;
        /// <summary>Convidado num dia novo aguardando a cutscene do host.</summary>
        internal static bool InClientDayStart;

        /// <summary>
        /// Recomputed on every Tick by UpdateStatusText; empty when nothing is pending.
        /// </summary>
        internal string StatusText { get; private set; } = "";
        /// <summary>
        /// Set by the constructor, so it refers to the last RunSync created; the static
        /// ReviveLocalIfDowned reaches SendDowned through it.
        /// </summary>
        internal static RunSync Instance;

        /// <summary>
        /// Final-boss flag from the snapshot header, written over the loaded data's value in
        /// OnSnapshotLoaded.
        /// </summary>
        private bool _snapshotFinalBoss;

        /// <summary>
        /// Subscribes to the session events; each construction adds another set of handlers and
        /// replaces Instance.
        /// </summary>
        public RunSync(NetSession net)
        {
            Instance = this;
            _net = net;
            _net.OnBlob += HandleBlob;
            _net.OnGamePacket += HandlePacket;
            _net.OnConnected += OnConnected;
            _net.OnPeerLost += OnPeerLost;
        }

        /// <summary>
        /// Three steps in a fixed order: give up waiting for the partner if needed, apply a pending
        /// snapshot if loading is allowed, then refresh the status text.
        /// </summary>
        public void Tick()
        {
            if (_hostAwaitingReady)
            {
                // The wait also ends if this side is no longer host, because nothing would clear
                // it otherwise.
                if (!CoopState.IsHost || Time.unscaledTime > _hostAwaitDeadline)
                {
                    // Parceiro sumiu no carregamento (ou a troca foi cancelada pelo jogo).
                    if (CoopState.IsHost)
                        Plugin.Log.LogWarning("[RunSync] O parceiro demorou demais para carregar; continuando sem esperar.");
                    _hostAwaitingReady = false;
                    UnpauseHost();
                }
            }
            // _pending is cleared before applying, so a snapshot that throws during apply is not
            // retried; a newer blob arriving later becomes the next _pending.
            if (_pending != null && CanLoadNow())
            {
                var p = _pending;
                _pending = null;
                ApplySceneSnapshot(p);
            }

            UpdateStatusText();
        }

        // Mensagem fixa no canto enquanto a sincronização do mundo não termina.
        private void UpdateStatusText()
        {
            // Blob progress takes priority over every other message. Integer math: 300 of 1200
            // bytes gives 100*300/1200 = 25%.
            if (_net.BlobTotal > 0)
            {
                StatusText = $"Recebendo mundo do host... {(100 * _net.BlobReceived / Mathf.Max(1, _net.BlobTotal))}%";
                return;
            }
            // Checks run in priority order and the first match wins, so a downed message hides the
            // waiting-for-run messages.
            if (_hostAwaitingReady) { StatusText = "Aguardando o parceiro carregar a fazenda..."; return; }
            if (RunSyncState.LocalDowned) { StatusText = "Você caiu! Revive no próximo dia (se o parceiro sobreviver)."; return; }
            if (RunSyncState.PartnerDowned) { StatusText = "Seu parceiro caiu! Sobreviva até o amanhecer."; return; }
            if (CoopState.IsClient && !CoopState.ClientInRun)
            {
                StatusText = "Aguardando o host iniciar ou continuar uma partida.";
                return;
            }
            if (CoopState.ClientInRun && !ClientSceneReady) { StatusText = "Carregando o mundo do host..."; return; }
            StatusText = "";
        }

        // Carregar por cima bem no meio de outra troca de cena/save trava o jogo.
        private static bool CanLoadNow()
        {
            // Loading while the manager is missing, mid-transition or while an async save runs is
            // refused; callers keep waiting and retry.
            if (GameStateManager.I == null) return false;
            if (GameStateManager.GetState() == GameStateManager.States.MidStateTransition) return false;
            if (SaveLoadAsync.IsBusy()) return false;
            return true;
        }

        // ---------------------------- Detectar a cena ----------------------------

        internal static SceneKind CurrentSceneKind()
        {
            // Only Farm and Town count as run scenes; every other scene maps to None, which stops
            // snapshots and ready reports.
            if (GameStateManager.I == null) return SceneKind.None;
            switch (GameStateManager.GetCurrentScene())
            {
                case GameStateManager.Scenes.Farm: return SceneKind.Farm;
                case GameStateManager.Scenes.Town: return SceneKind.Town;
            }
            return SceneKind.None;
        }

        private void OnConnected()
        {
            // Any new connection starts with the partner treated as absent and alive. Only a host
            // already in a run scene resends the world.
            RunSyncState.PartnerInSameScene = false;
            RunSyncState.PartnerDowned = false;
            if (!CoopState.IsHost) return;
            var kind = CurrentSceneKind();
            if (kind != SceneKind.None && GameStateManager.IsInRun())
                Plugin.Instance.StartCoroutine(SendSnapshotDelayed(kind, 0.5f));
        }

        private void OnPeerLost()
        {
            // Losing the peer frees the host from waiting and unpauses it; a guest in a run goes
            // back home.
            RunSyncState.PartnerInSameScene = false;
            RunSyncState.PartnerDowned = false;
            _hostAwaitingReady = false;
            UnpauseHost();
            if (CoopState.ClientInRun) LeaveRunAsClient("Conexão com o host perdida.");
        }

        // ---------------------------- Host: enviar o mundo ----------------------------

        /// <summary>O host acabou de entrar ou trocar de cena (via jogo ou pós-mexida).</summary>
        internal void OnHostSceneStarted(SceneKind kind)
        {
            if (!CoopState.IsHost) return;
            Plugin.Instance.StartCoroutine(SendSnapshotDelayed(kind, 0.5f));
        }

        /// <summary>
        /// Waits in unscaled time, so the delay passes even while the game's time scale is zero.
        /// </summary>
        private IEnumerator SendSnapshotDelayed(SceneKind kind, float delay)
        {
            float until = Time.unscaledTime + delay;
            while (Time.unscaledTime < until) yield return null;
            // Re-checked after the delay. If the host left, has no partner or changed scene
            // meanwhile, nothing is sent here (a partner who connects later gets it from OnConnected).
            if (!CoopState.IsHost || !CoopState.Connected || CurrentSceneKind() != kind) yield break;
            SendSceneSnapshot(kind);
        }

        private void SendSceneSnapshot(SceneKind kind)
        {
            try
            {
                // The whole game data goes through the game's own save model, so the guest loads
                // the same thing a normal save would hold.
                var data = CoopState.Data;
                string json = JsonUtility.ToJson(GameDataSaveLoad.Save(data));
                byte[] raw = Encoding.UTF8.GetBytes(json);
                bool gz = TryGzip(raw, out byte[] payload);
                // If compression fails the raw bytes are sent, and the gz flag in the header tells
                // the guest which form it got.
                if (!gz) payload = raw;

                // Every send gets a new epoch, so a SceneReady for an earlier snapshot fails the
                // epoch check in HandlePacket.
                _hostEpoch++;
                _hostSceneKind = kind;
                RunSyncState.PartnerInSameScene = false;

                // Header layout must match HandleBlob's read order exactly: int epoch, byte kind,
                // int day, bool final boss, bool gz, int uncompressed length.
                var meta = new MemoryStream();
                var mw = new BinaryWriter(meta);
                mw.Write(_hostEpoch);
                mw.Write((byte)kind);
                mw.Write(data.Day.Get());
                // A missing IsFinalBoss value is sent as false.
                mw.Write(data.IsFinalBoss != null && data.IsFinalBoss.Get());
                mw.Write(gz);
                // The uncompressed length lets Gunzip stop at the expected size.
                mw.Write(raw.Length);
                _net.SendBlob(BlobScene, meta.ToArray(), payload);

                // Sizes are integer KB, so 150000 bytes logs as 146 KB.
                Plugin.Log.LogInfo($"[RunSync] Mundo enviado ({kind}, dia {data.Day.Get()}, " +
                                   $"{raw.Length / 1024} KB -> {payload.Length / 1024} KB).");
                Plugin.Agents?.OnSnapshotSent();
                Plugin.Farm?.OnSnapshotSent();
                Plugin.Map?.Baseline();   // fechar todos os locais (espelho do ListToInstance de LoadScene)

                // O host fica pausado até o parceiro carregar a cena dele.
                _hostAwaitingReady = true;
                // Deadline is absolute unscaled time; Tick compares it against Time.unscaledTime.
                _hostAwaitDeadline = Time.unscaledTime + HostWaitForPartnerSeconds;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"[RunSync] Falha ao enviar o mundo: {e}");
            }
        }

        private void UnpauseHost()
        {
            // Only a pause held under Plugin.Instance is lifted, so pauses from any other owner
            // stay in place.
            var tm = TimeManager.I;
            if (tm != null && tm.IsPausedBy(Plugin.Instance))
                tm.Unpause(Plugin.Instance);
        }

        /// <summary>Um jogador está saindo da cena (vale para quando o host volta pro lobby).</summary>
        internal void OnSceneClosing()
        {
            // Leaving a scene ends any wait for the partner and marks the guest scene as not
            // ready.
            RunSyncState.PartnerInSameScene = false;
            ClientSceneReady = false;
            _hostAwaitingReady = false;
            UnpauseHost();
        }

        internal void SendRunEnd(RunEndReason reason)
        {
            // Only the host announces the run end; the packet holds a single reason byte.
            if (!CoopState.IsHost) return;
            var w = PacketIO.Begin(PacketType.RunEnd, out var ms);
            w.Write((byte)reason);
            _net.SendToPeer(ms, reliable: true);
            RunSyncState.PartnerInSameScene = false;
        }

        // ---------------------------- Convidado: carregar o mundo ----------------------------

        private void HandleBlob(byte kind, byte[] meta, byte[] payload)
        {
            // Scene blobs are ignored on the host and on any side that is not the guest.
            if (kind != BlobScene || !CoopState.IsClient) return;
            var mr = new BinaryReader(new MemoryStream(meta));
            var p = new PendingScene
            {
                Epoch = mr.ReadInt32(),
                Kind = (SceneKind)mr.ReadByte(),
                Day = mr.ReadInt32(),
                IsFinalBoss = mr.ReadBoolean()
            };
            bool gz = mr.ReadBoolean();
            int rawLen = mr.ReadInt32();
            // The payload is decompressed only when the header says it was compressed.
            byte[] raw = gz ? Gunzip(payload, rawLen) : payload;
            p.Json = Encoding.UTF8.GetString(raw);
            // A newer snapshot replaces an unapplied one, so only the latest is loaded.
            _pending = p;
            ClientSceneReady = false;
            Plugin.Log.LogInfo($"[RunSync] Mundo do host recebido ({p.Kind}, dia {p.Day}, {raw.Length / 1024} KB).");
        }

        private void ApplySceneSnapshot(PendingScene p)
        {
            try
            {
                var data = CoopState.Data;
                // State is captured only when the guest is continuing a run with an inventory; on
                // the first load there is nothing personal to keep.
                _stash = CoopState.ClientInRun && data.Inventory != null ? PersonalState.Capture(data) : null;
                if (_stash != null)
                {
                    // Continuando uma partida: o save traz o jogador caído; começa vivo no novo dia.
                    if (RunSyncState.LocalDowned) _stash.Revive();
                }

                // Gravar no arquivo normal de save iria sobrepor o seu.
                var model = JsonUtility.FromJson<GameDataModel>(p.Json);
                bool ascii = ConfigGame.I.GetDoAsciiSaveData();
                // The snapshot goes to the co-op save name, using the game's ASCII save setting.
                SaveLoadUtils.Save(model, CoopSaveName, ascii, false);

                _clientEpoch = p.Epoch;
                _clientSceneKind = p.Kind;
                _snapshotFinalBoss = p.IsFinalBoss;
                _clientLeaving = false;
                // Stays true until OnSnapshotLoaded, or until the catch below clears it if the
                // load could not start.
                LoadingCoopSnapshot = true;
                CoopState.ClientInRun = true;
                ClientSceneReady = false;
                // The load runs asynchronously; results arrive later in OnSnapshotLoaded and
                // OnClientSceneStarted.
                TriggerCustomLoad(p.Kind);
                Plugin.Log.LogInfo($"[RunSync] Carregando {p.Kind} do host (época {p.Epoch}).");
            }
            catch (System.Exception e)
            {
                LoadingCoopSnapshot = false;
                Plugin.Log.LogError($"[RunSync] Falha ao carregar o mundo do host: {e}");
            }
        }

        /// <summary>
        /// Sets up the game's next load by reflection. It builds an instance of the nested
        /// load-params type pointing at the co-op save, sets the scene path and the state that
        /// follows loading, marks the run active, clears any post-load action, and switches the
        /// state machine to MidStateTransition to start it. The string names must match the game's
        /// private members.
        /// </summary>
        private static void TriggerCustomLoad(SceneKind kind)
        {
            var gsm = GameStateManager.I;
            var inner = AccessTools.Inner(typeof(GameStateManager), "_nextLoadParamsData");
            // The nested type is created with its non-public constructor allowed.
            var loadParams = Activator.CreateInstance(inner, true);
            var t = Traverse.Create(loadParams);
            t.Field("DoCustomLoadFileName").SetValue(true);
            t.Field("CustomLoadFileName").SetValue(CoopSaveName);
            var d = Traverse.Create(gsm);
            d.Field("_nextSceneLoadParams").SetValue(loadParams);
            d.Field("sceneToLoad").SetValue(kind == SceneKind.Farm
                ? "Atomicrops/Scene/Farm" : "Atomicrops/Scene/Town");
            d.Field("stateForAfterLoading").SetValue(kind == SceneKind.Farm
                ? GameStateManager.States.LoadFarmScene : GameStateManager.States.LoadTownScene);
            d.Field("_isInRun").SetValue(true);
            d.Field("_postSceneLoadAction").SetValue(null);
            // Changing state last means every field above is in place before the transition reads
            // them.
            d.Field("sm").GetValue<MonsterLove.StateMachine.StateMachine<GameStateManager.States>>()
                .ChangeState(GameStateManager.States.MidStateTransition);
        }

        /// <summary>Chamado por aplicar a patch em GameStateManager.DataLoaded (depois do Startup).</summary>
        internal void OnSnapshotLoaded(GameData data)
        {
            // Clears the snapshot flag first, then deletes the temporary save; a failed delete is
            // ignored.
            LoadingCoopSnapshot = false;
            try { SaveLoadUtils.Delete(CoopSaveName, ConfigGame.I.GetDoAsciiSaveData()); }
            catch (System.Exception) { }
            if (_stash != null)
            {
                // Restored after the load so the guest's own state replaces the host's copy inside
                // the snapshot.
                _stash.Restore(data);
                _stash = null;
            }
            // The header's final-boss flag overrides whatever the loaded data holds.
            if (data.IsFinalBoss != null) data.IsFinalBoss.Set(_snapshotFinalBoss);
            // A guest still marked downed starts the new scene alive and tells the partner.
            if (RunSyncState.LocalDowned)
            {
                RunSyncState.LocalDowned = false;
                SendDowned(false);
            }
            RunSyncState.PartnerDowned = false;
            // A new load allows the permanent-progress save to run again.
            _savedPermanentProgress = false;
        }

        /// <summary>Cena da run carregada no convidado (Startup terminou, Update da cena rodando).</summary>
        internal void OnClientSceneStarted(SceneKind kind)
        {
            // Scene starts that don't match the snapshot being loaded, or happen outside a co-op
            // run, are ignored.
            if (!CoopState.ClientInRun || kind != _clientSceneKind) return;
            Plugin.Instance.StartCoroutine(SendReadyDelayed(_clientEpoch, kind));
        }

        /// <summary>
        /// Waits half a second of unscaled time, then checks that no newer snapshot, scene change
        /// or role change happened before reporting ready.
        /// </summary>
        private IEnumerator SendReadyDelayed(int epoch, SceneKind kind)
        {
            float until = Time.unscaledTime + 0.5f;
            while (Time.unscaledTime < until) yield return null;
            if (epoch != _clientEpoch || CurrentSceneKind() != kind || !CoopState.IsClient) yield break;

            // Ready is marked before the subsystems rebuild, so they see the scene as ready.
            ClientSceneReady = true;
            // Reconstruir o que depende do que o Startup criou por último
            // (ex.: os guardas da mina vêm do save de estado em run).
            Plugin.Agents?.OnClientSceneReady();
            Plugin.Farm?.OnClientSceneReady();
            Plugin.Shared?.OnClientSceneReady();
            Plugin.Map?.Baseline();   // levantar os locais que o snapshot já liberou (Update2 estava pausado)

            // The packet repeats the epoch and kind so the host can reject stale reports.
            var w = PacketIO.Begin(PacketType.SceneReady, out var ms);
            w.Write(epoch);
            w.Write((byte)kind);
            _net.SendToPeer(ms, reliable: true);
            Plugin.Log.LogInfo($"[RunSync] Cena {kind} pronta, avisando o host.");
            Plugin.LogPlayerFxState("convidado pronto");
        }

        // ---------------------------- Sair da partida ----------------------------

        /// <summary>Volta para a casa e desfaz as pastas da partida (botão "Sair"; o host continua).</summary>
        internal void LeaveRunAsClient(string reason)
        {
            if (_clientLeaving) return;
            _clientLeaving = true;
            // Dropping the pending snapshot keeps Tick from loading the host's world during the
            // exit.
            _pending = null;
            SaveClientPermanentProgress(null);   // salva cornucópias/vitória antes de voltar
            Plugin.Log.LogInfo($"[RunSync] Saindo da partida co-op: {reason}");
            Plugin.ShowToast(reason);
            // The actual scene change waits until loading is allowed.
            Plugin.Instance.StartCoroutine(LeaveRunWhenPossible());
        }

        internal void SaveClientPermanentProgress(RunEndReason? reason)
        {
            // Runs only for a side that is a guest or is in a co-op run as guest.
            if (!CoopState.ClientInRun && !CoopState.IsClient) return;
            // After one save, further calls return early unless the reason is Victory. A guest who
            // saved copias on an earlier exit can still get the victory unlock.
            if (_savedPermanentProgress && reason != RunEndReason.Victory) return;

            try
            {
                var ctrl = SingletonSceneScopeAutoLoad<ProfileModelController>.I;
                var profile = ctrl != null ? ctrl.Get() : null;
                if (profile == null)
                {
                    Plugin.Log.LogWarning("[RunSync] Não foi possível obter ProfileModel para salvar progresso do convidado.");
                    return;
                }

                // 1. Cornucópias
                int credited = 0;
                // Queued copias are moved into the profile and the queue is zeroed, so a second
                // call cannot credit them twice.
                var queued = GameData.I?.QueuedCopias;
                if (queued != null && queued.Get() > 0)
                {
                    credited = queued.Get();
                    profile.Resources.Copias.Add(credited);
                    queued.Set(0);
                    ctrl.SetDirty();
                    Plugin.Log.LogInfo($"[RunSync] Progresso permanente: +{credited} cornucópias creditadas ao perfil do convidado (Total: {profile.Resources.Copias.Get()}).");
                }

                // 2. Vitória/Desbloqueio de Ano
                if (reason == RunEndReason.Victory)
                {
                    try
                    {
                        VictoryHandler.OnVictory();
                        Plugin.Log.LogInfo("[RunSync] Progresso permanente: VictoryHandler.OnVictory executado com sucesso para o convidado.");
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.Log.LogWarning($"[RunSync] Erro ao executar VictoryHandler.OnVictory: {ex.Message}");
                        // Fallback manual
                        try
                        {
                            // If the victory handler throws, the next year is unlocked directly
                            // from the current year; a missing year reads as 0.
                            int currentYear = GameData.I?.Year?.Get() ?? 0;
                            if (ProfileModelUtils.IsNextYearUnlockable(profile, currentYear))
                            {
                                ProfileModelUtils.UnlockNextYear(profile, currentYear);
                                ctrl.SetDirty();
                                Plugin.Log.LogInfo($"[RunSync] Desbloqueio de ano via fallback para o convidado (Ano {currentYear + 2}).");
                            }
                            YearUnlockChecker.CheckAndUnlock();
                        }
                        catch (System.Exception ex2)
                        {
                            Plugin.Log.LogWarning($"[RunSync] Erro no fallback de desbloqueio de ano: {ex2.Message}");
                        }
                    }
                }

                // The profile is saved even when nothing was credited, and the flag is set only
                // after the save succeeds.
                ctrl.SetDirty();
                ctrl.Save();
                _savedPermanentProgress = true;
                Plugin.Log.LogInfo("[RunSync] Perfil permanente do convidado salvo com sucesso.");

                // Toast de confirmação
                if (reason == RunEndReason.Victory)
                {
                    if (credited > 0)
                        Plugin.ShowToast($"Vitória! +{credited} Cornucópias e progresso salvos!");
                    else
                        Plugin.ShowToast("Vitória! Progresso e novo ano salvos!");
                }
                else if (credited > 0)
                {
                    Plugin.ShowToast($"+{credited} Cornucópias salvas no seu perfil!");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[RunSync] Falha ao salvar progresso permanente do convidado: {ex}");
            }
        }

        private IEnumerator LeaveRunWhenPossible()
        {
            while (!CanLoadNow()) yield return null;
            // AllowTransition is true only for the duration of the call, and the finally resets it
            // even if the call throws.
            AllowTransition = true;
            try { GameStateManager.GoToFarmHouse(); }
            finally { AllowTransition = false; }
        }

        /// <summary>Qualquer cena começou; fora da partida co-op, nada de mundo do host.</summary>
        internal void OnNonRunSceneStarted()
        {
            // All per-run flags reset once a non-run scene starts, so the next run begins
            // clean, on the host as on the guest.
            RunSyncState.LocalDowned = false;
            // Both downed flags are reset on every non-run scene, on host and guest alike.
            RunSyncState.PartnerDowned = false;
            if (CoopState.ClientInRun)
            {
                // Leaving the co-op run also re-enables the one-time permanent-progress save for
                // the next run.
                CoopState.ClientInRun = false;
                _clientLeaving = false;
                _savedPermanentProgress = false;
                Plugin.Log.LogInfo("[RunSync] Fora da partida co-op; saves liberados de novo.");
            }
        }

        // ---------------------------- Morte / vitória ----------------------------

        /// <summary>
        /// Chamado por Patch_GameStateManager.DeathTransition antes de iniciar a
        /// morte. Retorna true para deixar o jogo seguir o caminho normal
        /// (game over real).
        /// </summary>
        internal bool OnLocalFailure()
        {
            // While the host is ending the run for both players, the real failure path goes ahead.
            if (AllowRealFailure) return true;

            // A host whose partner is present and standing goes down instead of losing the run.
            if (CoopState.IsHost && RunSyncState.PartnerInSameScene && !RunSyncState.PartnerDowned)
            {
                // Este jogador cai; o mundo segue via o parceiro.
                GoDowned();
                return false;
            }
            if (CoopState.ClientInRun)
            {
                // A side that is in a run as guest but is no longer the client leaves for home; a
                // connected guest goes down instead.
                if (!CoopState.IsClient)
                    LeaveRunAsClient("Você morreu.");   // host caído não carrega mundo; volta para casa
                else
                    GoDowned();
                return false;
            }
            // Outside co-op, or as a host with no standing partner, the normal game over happens.
            return true;
        }

        /// <summary>
        /// A downed player is made invincible, loses harvesting and gun input, tells the partner,
        /// and the camera follows the partner.
        /// </summary>
        private void GoDowned()
        {
            RunSyncState.LocalDowned = true;
            var pc = PlayerComp.I;
            if (pc != null)
            {
                pc.StartTrackableInvincible(Plugin.Instance);
                pc.SetHarvestingControlsEnabled(false, -1f);
                if (pc.GunInputs != null) pc.GunInputs.Pause();
            }
            SendDowned(true);
            SpectateLivingPartner();
            Plugin.ShowToast("Você caiu! Se o parceiro sobreviver até o fim do dia, você volta.");
        }

        internal static void SpectateLivingPartner()
        {
            var cam = CameraFollow.I;
            // Nothing changes if the camera or the remote player is missing.
            var rp = Plugin.Players?.RemotePlayer;
            if (cam != null && rp != null && rp.transform != null)
            {
                cam.SetTarget(rp.transform);
                cam.DisableLook();
            }
        }

        internal static void RestoreCameraTarget()
        {
            var cam = CameraFollow.I;
            var pc = PlayerComp.I;
            if (cam != null && pc != null && pc.transform != null)
            {
                // Points the camera back at the local player and turns free look back on.
                cam.SetTarget(pc.transform);
                cam.EnableLook();
            }
        }

        /// <summary>
        /// Sent reliably; the bool tells the partner whether this player is now down or back up.
        /// </summary>
        private void SendDowned(bool downed)
        {
            var w = PacketIO.Begin(PacketType.PlayerDowned, out var ms);
            w.Write(downed);
            _net.SendToPeer(ms, reliable: true);
        }

        /// <summary>Revive o jogador (sem apagar o save: o próximo dia já começa vivo).</summary>
        internal static void ReviveLocalIfDowned()
        {
            // Does nothing unless this player is down.
            if (!RunSyncState.LocalDowned) return;
            RunSyncState.LocalDowned = false;
            RestoreCameraTarget();
            var data = CoopState.Data;
            // Revives at half of max health, never below 1: max 100 gives 50; max 1 gives Max(1,
            // 0) = 1.
            int max = Mathf.Max(1, data.PlayerMaxHealth.Get());
            data.PlayerHealth.Set(Mathf.Max(1, max / 2));
            // Instance may be null, in which case the partner is not told.
            Instance?.SendDowned(false);
        }

        private void OnPartnerDowned(bool downed)
        {
            // Only a down event shows a toast; getting back up just updates the flag.
            RunSyncState.PartnerDowned = downed;
            if (!downed) return;
            Plugin.ShowToast($"{_net.PeerName} caiu!");
            // Os dois caíram: o host resolve o fim por nós dois.
            if (CoopState.IsHost && RunSyncState.LocalDowned)
            {
                // AllowRealFailure is set only during EndRunFailure, so OnLocalFailure lets that
                // game over through; finally clears it even on exceptions.
                AllowRealFailure = true;
                try { GameStateManager.EndRunFailure(); }
                finally { AllowRealFailure = false; }
            }
        }

        // ---------------------------- Cutscene da prefeita ----------------------------

        internal static bool MayorCutsceneActive = false;

        /// <summary>
        /// The packet has no body; its type alone triggers the cutscene on the partner.
        /// </summary>
        internal void SendMayorEvent()
        {
            PacketIO.Begin(PacketType.MayorEvent, out var ms);
            _net.SendToPeer(ms, reliable: true);
        }

        internal void OnMayorEventReceived()
        {
            var interactable = SingletonSceneScope<TallySeasonTurnInInteractable>.I;
            // The flag blocks a nested or repeated trigger while the callback runs, and is cleared
            // when the callback returns or throws.
            if (interactable != null && !MayorCutsceneActive)
            {
                MayorCutsceneActive = true;
                try
                {
                    // The private interaction callback is called by reflection; if it is not
                    // found, nothing happens.
                    var m = AccessTools.Method(typeof(TallySeasonTurnInInteractable), "_onInteractedCallback");
                    if (m != null) m.Invoke(interactable, null);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[MayorSync] Falha ao rodar cutscene da prefeita: {ex.Message}");
                }
                finally
                {
                    MayorCutsceneActive = false;
                }
            }
        }

        // ---------------------------- Ano da lobby ----------------------------

        internal void SendLobbyYear(int year)
        {
            // Sent reliably as a single int.
            var w = PacketIO.Begin(PacketType.LobbyYear, out var ms);
            w.Write(year);
            _net.SendToPeer(ms, reliable: true);
        }

        internal void OnLobbyYearReceived(int year)
        {
            try
            {
                var profile = SingletonSceneScopeAutoLoad<ProfileModelController>.I?.Get();
                if (profile != null)
                {
                    // The received year is written into the local profile; with no profile, only
                    // the UI refresh runs.
                    profile.CurrentYearSet.Set(year);
                }

                // Refresca o texto do ano na placa da fazenda
                var sign = UnityEngine.Object.FindObjectOfType<ChangeYearInteractable>();
                if (sign != null)
                {
                    // The farm sign's private refresh is called so its text shows the new year.
                    var m = AccessTools.Method(typeof(ChangeYearInteractable), "_refresh");
                    if (m != null) m.Invoke(sign, null);
                }

                // Refresca a placa do cartório se estiver aberta
                var ui = SingletonSceneScope<ChangeYearUi>.I;
                if (ui != null && ui.IsShowing())
                {
                    // The registry UI is refreshed only while it is showing, through its one-bool
                    // refresh overload.
                    var m = AccessTools.Method(typeof(ChangeYearUi), "_refresh", new Type[] { typeof(bool) });
                    if (m != null) m.Invoke(ui, new object[] { false });
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[LobbyYear] Erro ao sincronizar ano: {ex.Message}");
            }
        }

        // ---------------------------- Pacotes ----------------------------

        private void HandlePacket(PacketType type, BinaryReader r)
        {
            switch (type)
            {
                case PacketType.SceneReady:
                {
                    // Fields are read before the role check so the reader is always fully
                    // consumed.
                    int epoch = r.ReadInt32();
                    var kind = (SceneKind)r.ReadByte();
                    if (!CoopState.IsHost) break;
                    // Both the epoch and the host's current scene must match. A ready for epoch 3
                    // after the host sent epoch 4 is dropped.
                    bool sameEpoch = epoch == _hostEpoch && kind == CurrentSceneKind();
                    if (!sameEpoch)
                    {
                        Plugin.Log.LogInfo($"[RunSync] Parceiro pronto numa cena antiga (época {epoch}); ignorando.");
                        break;
                    }
                    // A matching ready makes the partner present and alive, ends the wait, and
                    // lets each subsystem start syncing.
                    RunSyncState.PartnerInSameScene = true;
                    RunSyncState.PartnerDowned = false;
                    _hostAwaitingReady = false;
                    UnpauseHost();
                    Plugin.Agents?.OnPartnerReady();
                    Plugin.Farm?.OnPartnerReady();
                    Plugin.Shared?.OnPartnerReady();
                    Plugin.Clock?.OnPartnerReady();
                    Plugin.Log.LogInfo($"[RunSync] Parceiro carregou {kind}. Mundo sincronizado.");
                    Plugin.LogPlayerFxState("host com parceiro");
                    break;
                }
                case PacketType.RunEnd:
                {
                    var reason = (RunEndReason)r.ReadByte();
                    // Run end is ignored outside a co-op run. Progress is saved before leaving so
                    // copias and the victory unlock are kept.
                    if (!CoopState.ClientInRun) break;
                    SaveClientPermanentProgress(reason);
                    switch (reason)
                    {
                        case RunEndReason.GameOver:
                            LeaveRunAsClient("Fim de jogo: os dois caíram.");
                            break;
                        case RunEndReason.Victory:
                            LeaveRunAsClient("Vitória! A partida terminou.");
                            break;
                        default:
                            LeaveRunAsClient("O host saiu da partida.");
                            break;
                    }
                    break;
                }
                case PacketType.PlayerDowned:
                    // Other packet types are not handled here and fall through.
                    OnPartnerDowned(r.ReadBoolean());
                    break;
                case PacketType.MayorEvent:
                    OnMayorEventReceived();
                    break;
                case PacketType.LobbyYear:
                    OnLobbyYearReceived(r.ReadInt32());
                    break;
            }
        }

        // ---------------------------- GZip ----------------------------

        private static bool TryGzip(byte[] raw, out byte[] result)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    // The GZipStream is disposed before ToArray, so its final block is written
                    // into the buffer.
                    using (var gz = new GZipStream(ms, CompressionMode.Compress))
                        gz.Write(raw, 0, raw.Length);
                    result = ms.ToArray();
                    return true;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[RunSync] GZip indisponível, enviando sem compressão: {e.Message}");
                // On failure the caller sends the uncompressed bytes.
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Decompresses at most rawLen bytes in 80 KB chunks and stops early if the stream ends, so
        /// the result can be shorter. For rawLen 200000 the reads are 81920, 81920 and 36160.
        /// </summary>
        private static byte[] Gunzip(byte[] data, int rawLen)
        {
            // A negative length from the header is rejected before any read.
            if (rawLen < 0) throw new InvalidDataException($"Tamanho descompactado inválido: {rawLen}");
            using (var output = new MemoryStream())
            using (var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                byte[] buf = new byte[81920];
                int read = 0;
                while (read < rawLen)
                {
                    int n = gz.Read(buf, 0, Math.Min(buf.Length, rawLen - read));
                    if (n <= 0) break;
                    output.Write(buf, 0, n);
                    read += n;
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Header fields and decoded JSON of one received snapshot, held in _pending until Tick can
        /// apply it.
        /// </summary>
        private class PendingScene
        {
            public int Epoch;
            public SceneKind Kind;
            public int Day;
            public bool IsFinalBoss;
            public string Json;
        }
    }
}
