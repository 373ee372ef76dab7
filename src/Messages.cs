/*
 * Runs a small transaction protocol over one routed RPC so that a player can replace a placed
 * piece with another catalogue piece. The server keeps the authoritative state in fields on the
 * piece's ZDO. Clients send a Hello every two seconds and may only make requests once the server
 * answers with the same protocol string and reports every peer ready. A Request is checked and
 * marks the ZDO Prepared, and the server answers with Grant. The client then reserves items
 * through InventoryEscrow and sends Paid. The server checks again, performs the staged swap and
 * answers with an Outcome of Committed or Rejected. The client settles its escrow and sends Ack,
 * which returns the phase to None. Tick drives all periodic work and resets every shared static
 * field whenever the RPC instance changes.
 */
namespace BuildPieceSwap
{
    using Core;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using UnityEngine;

    /// <summary>Owns the self-contained cross-client action contract.</summary>
    internal static class Network
    {
        /// <summary>
        /// Each member's numeric value is written as the first int of every packet, so reordering
        /// or inserting members changes what other peers decode.
        /// </summary>
        private enum Kind { Hello, HelloReply, Request, Grant, Paid, Outcome, Ack, Refresh, Status, Refused, Cancel }
        internal const string RpcName = "BuildPieceSwapV2";
        /// <summary>
        /// ZDO keys under which the server records the transaction on the piece being replaced:
        /// transaction id, actor player ID, phase, source and target prefab hashes, deadline and
        /// final result.
        /// </summary>
        internal const string TxKey = "mironia.vbs.tx", ActorKey = "mironia.vbs.actor", PhaseKey = "mironia.vbs.phase";
        internal const string FromKey = "mironia.vbs.from", ToKey = "mironia.vbs.to";
        private const string DeadlineKey = "mironia.vbs.deadline";
        internal const string ResultKey = "mironia.vbs.result";
        /// <summary>
        /// UIDs of clients whose latest Hello carried a matching protocol string; only the server's
        /// Handle fills it, and AllPeers requires every connected client to be in it.
        /// </summary>
        private static readonly HashSet<long> peers = new HashSet<long>();
        /// <summary>
        /// ZDOs seen with a non-None phase; Tick polls them every quarter second and drops each one
        /// once its phase is back to None or its ZDO is gone.
        /// </summary>
        private static readonly HashSet<ZDOID> watched = new HashSet<ZDOID>();
        /// <summary>
        /// ZDO id to prefab hash, filled from server Refresh packets (at most 512 entries) and
        /// retried every Tick until SwapEngine.Refresh reports success.
        /// </summary>
        private static readonly Dictionary<ZDOID, int> refreshes = new Dictionary<ZDOID, int>();
        /// <summary>
        /// The RPC instance the handler was registered on; when ZRoutedRpc.instance differs, Tick
        /// treats it as a new session.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// requested is the client's request waiting for Grant; reserving is the granted payment
        /// while items are being reserved. Busy stays true while either is set.
        /// </summary>
        private static PendingPayment requested, reserving;
        private static float nextHello, nextRetry, nextRefresh, nextRecovery;
        private static float requestDeadline;

        internal static void Watch(ZDOID id) { watched.Add(id); }
        internal static bool IsReserving(PendingPayment payment) { return reserving == payment; }
        internal static bool ServerReady { get; private set; }
        /// <summary>
        /// On the host this is the local UID, so Send hands packets straight to Handle instead of
        /// routing them.
        /// </summary>
        private static long Server { get { return ZNet.instance.IsServer() ? ZNet.GetUID() : Native.Call<long>(ZRoutedRpc.instance, "GetServerPeerID"); } }
        private static string Protocol { get { return Plugin.PluginVersion + "/Valheim-1.0.21/" + Catalog.Signature; } }

        private static ZPackage Packet(Kind kind) { ZPackage package = new ZPackage(); package.Write((int)kind); return package; }
        /// <summary>
        /// Local delivery wraps a copy of the bytes in a new package so that Handle reads from the
        /// start and not from the writer's position.
        /// </summary>
        private static void Send(long peer, ZPackage p) { if (peer == ZNet.GetUID()) Handle(peer, new ZPackage(p.GetArray())); else registered.InvokeRoutedRPC(peer, RpcName, p); }
        /// <summary>
        /// The field order Id, Source, From, To, IgnoreStation must match the read of the operation
        /// in Handle.
        /// </summary>
        private static void SendOperation(long peer, Kind kind, PendingPayment operation)
        {
            ZPackage p = Packet(kind);
            p.Write(operation.Id); p.Write(operation.Source); p.Write(operation.From);
            p.Write(operation.To); p.Write(operation.IgnoreStation);
            Send(peer, p);
        }
        /// <summary>
        /// True while a request is outstanding, a reservation is running, or the local player
        /// carries an escrow record; it blocks new requests and catalogue reloads.
        /// </summary>
        internal static bool Busy { get { return requested != null || reserving != null || Player.m_localPlayer && PendingPayment.Read(Player.m_localPlayer) != null; } }
        /// <summary>
        /// A missing ZDO counts as unlocked; a piece under recovery counts as locked whatever its
        /// phase.
        /// </summary>
        internal static bool Locked(ZDO data) { return data != null && (data.GetInt(PhaseKey) != (int)OperationPhase.None || SwapEngine.IsRecovering(data.m_uid)); }

        internal static void Tick()
        {
            if (!ZNet.instance || !ZNetScene.instance || ZRoutedRpc.instance == null) return;
            // A new RPC instance means a new session: all static state is cleared, timers fire at
            // once, the handler is registered and the catalogue is reloaded.
            if (registered != ZRoutedRpc.instance)
            {
                registered = ZRoutedRpc.instance; peers.Clear();
                watched.Clear(); refreshes.Clear(); requested = null; ServerReady = false;
                WorldCommit.ResetSession();
                SwapEngine.ResetRecoveries(); reserving = null; nextRefresh = nextRetry = nextHello = 0f;
                registered.Register<ZPackage>(RpcName, Handle); Catalog.Load();
                // Re-watches every instantiated ZDO that still carries a non-None phase, so
                // transactions interrupted by the reset are tracked again.
                foreach (ZDO data in Native.Get<Dictionary<ZDO, ZNetView>>(ZNetScene.instance, "m_instances").Keys)
                    if (data.GetInt(PhaseKey) != (int)OperationPhase.None) Watch(data.m_uid);
            }
            WorldCommit.Tick();
            // Iterates a copy because entries are removed. An entry waits while the ZDO still has
            // another prefab, and is dropped if the ZDO no longer exists.
            foreach (KeyValuePair<ZDOID, int> pair in refreshes.ToArray())
            {
                ZDO data = ZDOMan.instance.GetZDO(pair.Key);
                if (data == null) { refreshes.Remove(pair.Key); continue; }
                if (data.GetPrefab() != pair.Value) continue;
                if (SwapEngine.Refresh(data)) refreshes.Remove(pair.Key);
            }
            // The Hello repeats every two seconds, so the server's peer set and this client's
            // ServerReady keep following protocol changes.
            if (Time.unscaledTime >= nextHello)
            {
                nextHello = Time.unscaledTime + 2f;
                bool idle = !Busy && !watched.Any(id => Locked(ZDOMan.instance.GetZDO(id)));
                // The catalogue is reloaded only when nothing is in flight, since a new signature
                // changes Protocol; clearing peers and ServerReady forces a fresh handshake.
                if (idle && Catalog.RefreshIfChanged()) { peers.Clear(); ServerReady = false; }
                ZPackage hello = Packet(Kind.Hello); hello.Write(Protocol); Send(Server, hello);
            }
            // Every two seconds a client holding escrow for this world asks the server for Status
            // until an Outcome settles it; escrow from another world only sets a status message.
            if (Time.unscaledTime >= nextRetry && Player.m_localPlayer)
            {
                nextRetry = Time.unscaledTime + 2f;
                PendingPayment pending = PendingPayment.Read(Player.m_localPlayer);
                if (pending != null)
                {
                    if (pending.World == ZNet.instance.GetWorldUID()) SendOperation(Server, Kind.Status, pending);
                    else UpgradeController.Status = Texts.Get("other_world");
                }
                // A request not granted within 12 seconds is cancelled on the server and forgotten
                // locally.
                if (requested != null && Time.unscaledTime > requestDeadline)
                { SendOperation(Server, Kind.Cancel, requested); requested = null; UpgradeController.Status = Texts.Get("timeout"); }
            }
            // Watched pieces are checked every 0.25 seconds, while the server's outcome
            // announcements are limited to every two seconds through nextRecovery.
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + .25f;
                if (ZNet.instance.IsServer()) SwapEngine.Recover();
                bool announce = ZNet.instance.IsServer() && Time.unscaledTime >= nextRecovery;
                if (announce) nextRecovery = Time.unscaledTime + 2f;
                foreach (ZDOID id in watched.ToArray())
                {
                    ZDO data = ZDOMan.instance.GetZDO(id);
                    // A piece under recovery is skipped but stays watched until recovery ends.
                    if (SwapEngine.IsRecovering(id)) continue;
                    if (data == null || data.GetInt(PhaseKey) == (int)OperationPhase.None) { watched.Remove(id); continue; }
                    // The server expires Prepared transactions whose Unix-seconds deadline has
                    // passed, recording Rejected as the result; a missing deadline reads as 0, so
                    // it expires at once.
                    if (ZNet.instance.IsServer() && data.GetInt(PhaseKey) == (int)OperationPhase.Prepared && data.GetLong(DeadlineKey, 0L) < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                    { data.Set(ResultKey, (int)OperationPhase.Rejected); data.Set(PhaseKey, (int)OperationPhase.None); }
                    // Once the ZDO already has the target prefab, the local object is refreshed to
                    // match it.
                    if (data.GetPrefab() == data.GetInt(ToKey)) SwapEngine.Refresh(data);
                    // The server resends final outcomes in case an Outcome or Ack was lost. The
                    // actor is found by matching the stored player ID against every peer plus the
                    // host itself.
                    if (announce && TransactionRules.IsFinal((OperationPhase)data.GetInt(PhaseKey)))
                    {
                        long actor = data.GetLong(ActorKey, 0L);
                        // World and IgnoreStation stay unset because Reply writes only Id, Source,
                        // From and To.
                        PendingPayment pending = new PendingPayment { Id = data.GetString(TxKey, ""), Source = data.m_uid, From = data.GetInt(FromKey), To = data.GetInt(ToKey) };
                        foreach (long peer in ZNet.instance.GetPeers().Select(p => p.m_uid).Concat(new[] { ZNet.GetUID() }).ToArray())
                        {
                            Player player = Actor(peer);
                            if (player && player.GetPlayerID() == actor) Reply(peer, pending, (OperationPhase)data.GetInt(PhaseKey));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Client entry point. Checks run in order: busy, server readiness, catalogue pair, then
        /// resources and removal rights. Only after all of them pass does it record the request and
        /// send it.
        /// </summary>
        internal static void Request(Piece source, int target)
        {
            if (Busy)
            {
                PendingPayment pending = Player.m_localPlayer ? PendingPayment.Read(Player.m_localPlayer) : null;
                // For example, an escrow record whose World differs from the current world UID
                // reports other_world; any other busy state reports busy.
                string status = pending != null && pending.World != ZNet.instance.GetWorldUID() ? "other_world" : "busy";
                UpgradeController.Status = Texts.Get(status);
                Plugin.Log.LogWarning("Upgrade blocked locally: " + status + " requested=" + (requested != null) + " reserving=" + (reserving != null) + " escrow=" + (pending != null));
                return;
            }
            if (!ServerReady)
            {
                UpgradeController.Status = Texts.Get("server");
                Plugin.Log.LogWarning("Upgrade blocked locally: server_not_ready catalogue=" + Catalog.Ready + " world_recovered=" + WorldCommit.Ready);
                return;
            }
            Player player = Player.m_localPlayer;
            ZNetView sourceView = source.GetComponent<ZNetView>();
            // An invalid view or a pair the catalogue does not allow returns without setting a
            // status.
            if (!sourceView || !sourceView.IsValid() || !Catalog.Allows(sourceView.GetZDO().GetPrefab(), target)) return;
            Piece piece = Catalog.Pieces[target];
            // NoCostCheat bypasses both requirement checks; otherwise the player must both know
            // the recipe and be able to build it.
            bool resources = player.NoCostCheat() || player.HaveRequirements(piece, Player.RequirementMode.IsKnown) && player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
            if (!resources || !Native.Call<bool>(player, "CheckCanRemovePiece", source))
            {
                UpgradeController.Status = Texts.Get("requirements");
                Plugin.Log.LogWarning("Upgrade blocked locally: requirements_or_source_station target=" + Native.PrefabName(piece.gameObject));
                return;
            }
            // The "N" format yields 32 hex characters, which Handle requires of every operation
            // id.
            requested = new PendingPayment { Id = Guid.NewGuid().ToString("N"), World = ZNet.instance.GetWorldUID(), Source = sourceView.GetZDO().m_uid, From = sourceView.GetZDO().GetPrefab(), To = target, IgnoreStation = player.NoCostCheat() };
            requestDeadline = Time.unscaledTime + 12f; UpgradeController.Status = Texts.Get("pending");
            Plugin.Log.LogInfo("Upgrade request: source=" + Native.PrefabName(source.gameObject) + " target=" + Native.PrefabName(piece.gameObject));
            SendOperation(Server, Kind.Request, requested);
        }

        /// <summary>
        /// Ready only when the catalogue is loaded, world recovery has finished on the server, and
        /// every client peer with a nonzero UID has shaken hands; one peer with another protocol
        /// holds everyone back.
        /// </summary>
        private static bool AllPeers() { return Catalog.Ready && (!ZNet.instance.IsServer() || WorldCommit.Ready) && ZNet.instance.GetPeers().Where(p => !p.m_server && p.m_uid != 0).All(p => peers.Contains(p.m_uid)); }
        /// <summary>
        /// Resolves a sender to a Player only when that character's ZDO is owned by the sending
        /// peer, so a packet is attributed only to the sender's own character.
        /// </summary>
        private static Player Actor(long sender)
        {
            if (sender == ZNet.GetUID()) return Player.m_localPlayer;
            ZNetPeer peer = ZNet.instance.GetPeer(sender); if (peer == null) return null;
            GameObject character = ZNetScene.instance.FindInstance(peer.m_characterID);
            Player player = character ? character.GetComponent<Player>() : null; if (!player) return null;
            ZNetView identity = player.GetComponent<ZNetView>();
            return identity && identity.IsValid() && identity.GetZDO().GetOwner() == sender ? player : null;
        }
        /// <summary>
        /// Access is granted when no enabled ward covers the position, or when at least one
        /// covering ward was built by the actor or permits them.
        /// </summary>
        private static bool Access(Player actor, Vector3 position)
        {
            List<PrivateArea> areas = Native.Static<List<PrivateArea>>(typeof(PrivateArea), "m_allAreas");
            bool occupied = false, entitled = false;
            foreach (PrivateArea area in areas)
            {
                if (!area || !Native.Call<bool>(area, "IsEnabled") || !Native.Call<bool>(area, "IsInside", position, 0f)) continue;
                occupied = true;
                Piece token = area.GetComponent<Piece>();
                if (token && token.GetCreator() == actor.GetPlayerID() || Native.Call<bool>(area, "IsPermitted", actor.GetPlayerID())) entitled = true;
            }
            return !occupied || entitled;
        }
        /// <summary>
        /// Each reason is assigned just before its check, so a false result carries the reason of
        /// the first failing check. Commit and the Request branch both call this on the server.
        /// </summary>
        private static bool Validate(Player actor, ZDO data, PendingPayment operation, out Piece source, out Piece target, out string reason)
        {
            source = target = null; reason = "actor_unavailable";
            if (!actor || actor.IsDead() || actor.IsTeleporting()) return false;
            reason = "catalogue";
            if (!AllPeers()) return false;
            reason = "source_missing";
            if (data == null || data.GetPrefab() != operation.From) return false;
            reason = "pair_unavailable";
            if (!Catalog.Allows(operation.From, operation.To) || !Catalog.Pieces.TryGetValue(operation.To, out target)) return false;
            GameObject sourceObject = ZNetScene.instance.FindInstance(data.m_uid);
            reason = "source_missing";
            if (!sourceObject) return false;
            reason = "source_parented";
            if (sourceObject.transform.parent) return false;
            source = sourceObject.GetComponent<Piece>(); reason = "source_health";
            if (!source || source.GetComponent<WearNTear>().GetHealthPercentage() <= 0f) return false;
            reason = "distance";
            float actual = Vector3.Distance(actor.transform.position, sourceObject.transform.position);
            float limit = Native.Get<float>(actor, "m_maxPlaceDistance");
            if (actual > limit) { Plugin.Log.LogWarning("Upgrade distance: actual=" + actual.ToString("F2", CultureInfo.InvariantCulture) + " limit=" + limit.ToString("F2", CultureInfo.InvariantCulture)); return false; }
            reason = "access";
            if (!Access(actor, sourceObject.transform.position)) return false;
            // Matches the live source, the catalogue prototype for From and the prototype for To;
            // on failure the reason comes from InstanceMatches.
            if (!Catalog.InstanceMatches(source, operation.From, out reason) || !Catalog.InstanceMatches(Catalog.Pieces[operation.From], operation.From, out reason) || !Catalog.InstanceMatches(target, operation.To, out reason)) return false;
            reason = "source_station";
            if (!Native.Call<bool>(actor, "CheckCanRemovePiece", source)) return false;
            reason = "target_station";
            // The target station check is skipped when the request set IgnoreStation, when the
            // actor has NoCostCheat, or when the target needs no station.
            if (!operation.IgnoreStation && !actor.NoCostCheat() && target.m_craftingStation && !CraftingStation.HaveBuildStationInRange(target.m_craftingStation.m_name, actor.transform.position)) return false;
            reason = null; return true;
        }

        /// <summary>
        /// The Outcome layout is the operation's Id, Source, From and To followed by the phase as
        /// an int.
        /// </summary>
        private static void Reply(long peer, PendingPayment op, OperationPhase phase)
        {
            ZPackage result = Packet(Kind.Outcome); result.Write(op.Id); result.Write(op.Source);
            result.Write(op.From); result.Write(op.To); result.Write((int)phase); Send(peer, result);
        }
        /// <summary>
        /// Refused carries the id and a reason key, which the client shows through Texts.Get.
        /// </summary>
        private static void Refuse(long peer, string id, string reason = "refused")
        {
            Plugin.Log.LogWarning("Upgrade refused by server: " + reason);
            ZPackage refused = Packet(Kind.Refused); refused.Write(id); refused.Write(reason); Send(peer, refused);
        }

        /// <summary>
        /// Single RPC handler for both roles. Any read or logic exception is caught and logged, so
        /// a short or malformed packet is dropped without side effects.
        /// </summary>
        private static void Handle(long sender, ZPackage packet)
        {
            try
            {
                // Packets over 4096 bytes are dropped before anything is read.
                if (packet.Size() > 4096) return;
                Kind kind = (Kind)packet.ReadInt(); bool server = ZNet.instance.IsServer();
                // Replies are accepted only from the current server peer.
                if ((kind == Kind.HelloReply || kind == Kind.Grant || kind == Kind.Outcome || kind == Kind.Refused) && sender != Server) return;
                // A mismatched protocol removes the sender from peers. The reply's bool tells the
                // client whether requests may start now.
                if (kind == Kind.Hello && server)
                {
                    if (packet.ReadString() == Protocol) peers.Add(sender); else peers.Remove(sender);
                    ZPackage reply = Packet(Kind.HelloReply);
                    reply.Write(Protocol);
                    reply.Write(peers.Contains(sender) && AllPeers()); Send(sender, reply); return;
                }
                // From here on, a client handles only packets that came from the server.
                if (!server && sender != Server) return;
                if (kind == Kind.HelloReply) { ServerReady = packet.ReadString() == Protocol && packet.ReadBool(); return; }
                // A Grant must match the outstanding request on every field. It then moves the
                // payment from requested to reserving. Both escrow callbacks check IsReserving
                // first, so a callback arriving after a reset or cancel does nothing.
                if (kind == Kind.Grant)
                {
                    string id = packet.ReadString(); ZDOID source = packet.ReadZDOID(); int from = packet.ReadInt(); int to = packet.ReadInt();
                    if (requested == null || requested.Id != id || requested.Source != source || requested.From != from || requested.To != to) return;
                    PendingPayment pay = requested; requested = null; reserving = pay;
                    try
                    { InventoryEscrow.Reserve(Player.m_localPlayer, pay, () => { if (!IsReserving(pay)) return; reserving = null; SendOperation(Server, Kind.Paid, pay); }, error => { if (!IsReserving(pay)) return; reserving = null; UpgradeController.Status = error; SendOperation(Server, Kind.Cancel, pay); }); }
                    catch (Exception error) { reserving = null; UpgradeController.Status = error.Message; SendOperation(Server, Kind.Cancel, pay); }
                    return;
                }
                if (kind == Kind.Outcome)
                {
                    string id = packet.ReadString(); ZDOID source = packet.ReadZDOID(); int from = packet.ReadInt(); int to = packet.ReadInt(); OperationPhase phase = (OperationPhase)packet.ReadInt();
                    Player actorPlayer = Player.m_localPlayer; PendingPayment held = actorPlayer ? PendingPayment.Read(actorPlayer) : null;
                    // With no escrow held, a final outcome is still acknowledged so the server can
                    // return the phase to None.
                    if (actorPlayer && held == null && TransactionRules.IsFinal(phase))
                    { SendOperation(Server, Kind.Ack, new PendingPayment { Id = id, Source = source, From = from, To = to }); return; }
                    // Settles only the escrow for the same source and transaction as allowed by
                    // CanSettle: Committed consumes the items, anything else refunds them.
                    if (held == null || held.Source != source || !TransactionRules.CanSettle(true, held.Id, id, phase)) return;
                    if (InventoryEscrow.Settle(actorPlayer, held, phase == OperationPhase.Committed))
                    { SendOperation(Server, Kind.Ack, held); UpgradeController.Status = Texts.Get(phase == OperationPhase.Committed ? "done" : "refunded"); }
                    return;
                }
                if (kind == Kind.Refused)
                {
                    // The reason is optional and defaults to refused when the packet ends after
                    // the id.
                    string id = packet.ReadString(); string reason = packet.GetPos() < packet.Size() ? packet.ReadString() : "refused";
                    if (requested?.Id == id) { requested = null; UpgradeController.Status = Texts.Get(reason); }
                    return;
                }
                if (kind == Kind.Refresh)
                {
                    // The prefab hash is stored only if the catalogue knows it, and new entries
                    // stop at 512 pending refreshes.
                    if (sender != Server) return; ZDOID source = packet.ReadZDOID(); int id = packet.ReadInt();
                    if (refreshes.Count < 512 && Catalog.Pieces.ContainsKey(id)) refreshes[source] = id; return;
                }
                // Every remaining kind is server-only and uses the operation layout written by
                // SendOperation.
                if (!server) return;
                PendingPayment op = new PendingPayment { Id = packet.ReadString(), Source = packet.ReadZDOID(), From = packet.ReadInt(), To = packet.ReadInt(), IgnoreStation = packet.ReadBool() };
                // Ids not exactly 32 characters long are ignored.
                if (op.Id.Length != 32) return;
                Player player = Actor(sender); if (!player) return;
                if (SwapEngine.IsRecovering(op.Source))
                { if (kind == Kind.Request) Refuse(sender, op.Id, "recovery"); return; }
                ZDO data = ZDOMan.instance.GetZDO(op.Source); string active = data?.GetString(TxKey, "") ?? "";
                long actorId = player.GetPlayerID(); if (actorId == 0) return;
                OperationPhase activePhase = data == null ? OperationPhase.None : (OperationPhase)data.GetInt(PhaseKey);
                // same means the ZDO already holds this exact transaction for this actor and piece
                // pair; it makes repeated Request, Status and Paid messages idempotent.
                bool same = active == op.Id && data != null && data.GetLong(ActorKey) == actorId && data.GetInt(FromKey) == op.From && data.GetInt(ToKey) == op.To;
                if (kind == Kind.Request)
                {
                    // A repeated Request for the same Prepared transaction simply gets another
                    // Grant.
                    if (same && activePhase == OperationPhase.Prepared) SendOperation(sender, Kind.Grant, op);
                    else if (activePhase != OperationPhase.None) Refuse(sender, op.Id, "locked");
                    else if (!Validate(player, data, op, out _, out _, out string reason)) Refuse(sender, op.Id, reason);
                    else
                    {
                        // The server takes ownership before writing the keys. Phase is written
                        // last and the ZDO is pushed at once so that clients see a complete
                        // Prepared record.
                        data.SetOwner(ZNet.GetUID()); data.Set(TxKey, op.Id); data.Set(ActorKey, actorId); data.Set(FromKey, op.From); data.Set(ToKey, op.To);
                        data.Set(ResultKey, (int)OperationPhase.None); data.Set(DeadlineKey, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 20L);
                        data.Set(PhaseKey, (int)OperationPhase.Prepared); Watch(data.m_uid); ZDOMan.instance.ForceSendZDO(data.m_uid);
                        SendOperation(sender, Kind.Grant, op);
                    }
                }
                else if (kind == Kind.Status)
                {
                    // A Status for another transaction is answered Rejected. A Prepared one is
                    // committed, since escrow held means payment was made. After an Ack the stored
                    // result is reported.
                    if (!same) Reply(sender, op, OperationPhase.Rejected);
                    else if (activePhase == OperationPhase.Prepared) Commit(sender, player, data, op);
                    else if (TransactionRules.IsFinal(activePhase)) Reply(sender, op, activePhase);
                    else if (activePhase == OperationPhase.None) Reply(sender, op, (OperationPhase)data.GetInt(ResultKey, (int)OperationPhase.Rejected));
                }
                else if (!same)
                { if (kind == Kind.Paid) Reply(sender, op, OperationPhase.Rejected); }
                else if (kind == Kind.Paid) Commit(sender, player, data, op);
                else if (kind == Kind.Cancel && activePhase == OperationPhase.Prepared) { data.Set(ResultKey, (int)OperationPhase.Rejected); data.Set(PhaseKey, (int)OperationPhase.None); }
                else if (kind == Kind.Ack && TransactionRules.IsFinal(activePhase)) { data.Set(PhaseKey, (int)OperationPhase.None); ZDOMan.instance.ForceSendZDO(data.m_uid); }
            }
            catch (Exception error) { Plugin.Log.LogWarning("Ignored incomplete or failed upgrade RPC: " + error); }
        }
        /// <summary>
        /// Checks payment rights and validates again, then swaps inside a staged scope. Success
        /// writes and broadcasts Committed; any failed check or failed swap writes Rejected. Either
        /// way the sender gets the final phase.
        /// </summary>
        private static void Commit(long sender, Player actor, ZDO data, PendingPayment op)
        {
            using (new OperationTiming("server replacement"))
            {
            OperationPhase phase = (OperationPhase)data.GetInt(PhaseKey);
            // When CanPay refuses, a final phase is repeated to the sender and anything else gets
            // no reply.
            if (!TransactionRules.CanPay(phase, data.GetString(TxKey, ""), op.Id, data.GetLong(ActorKey), actor.GetPlayerID()))
            { if (TransactionRules.IsFinal(phase)) Reply(sender, op, phase); return; }
            bool valid = Validate(actor, data, op, out Piece source, out Piece plan, out string reason);
            if (!valid) Plugin.Log.LogWarning("Upgrade commit rejected: " + reason);
            bool done = false;
            if (valid)
            {
                // Committed is written before Complete. If Complete throws, done stays false and
                // the lines below overwrite the phase with Rejected. RecoveryPending returns
                // early, leaving the phase for SwapEngine recovery.
                try { using (SwapEngine.StagedSwap staged = new SwapEngine.StagedSwap(data, source, plan)) { data.Set(PhaseKey, (int)OperationPhase.Committed); data.Set(ResultKey, (int)OperationPhase.Committed); staged.Complete(); done = true; } }
                catch (SwapEngine.RecoveryPending error) { Plugin.Log.LogError("Upgrade blocked until original snapshot is restored: " + error); return; }
                catch (Exception error) { Plugin.Log.LogWarning("Original retained before commit: " + error); }
            }
            // Result and phase are written together and pushed at once, so watchers and Status see
            // the same final value.
            phase = done ? OperationPhase.Committed : OperationPhase.Rejected;
            data.Set(ResultKey, (int)phase); data.Set(PhaseKey, (int)phase); ZDOMan.instance.ForceSendZDO(data.m_uid);
            if (done)
            {
                BuildFeedback.Play(plan, data);
                // Every peer is told the new prefab so it can refresh its local object once the
                // ZDO arrives.
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    ZPackage refresh = Packet(Kind.Refresh); refresh.Write(data.m_uid); refresh.Write(data.GetPrefab()); Send(peer.m_uid, refresh);
                }
            }
            Reply(sender, op, phase);
            }
        }
    }

    /// <summary>
    /// Logs the time between construction and Dispose in milliseconds, so wrapping a block in using
    /// records how long that stage took.
    /// </summary>
    internal sealed class OperationTiming : IDisposable
    {
        private readonly string stage;
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        internal OperationTiming(string stage) { this.stage = stage; }

        public void Dispose()
        {
            clock.Stop();
            Plugin.Log.LogInfo("Upgrade timing: " + stage + " = " + clock.Elapsed.TotalMilliseconds.ToString("F1", CultureInfo.InvariantCulture) + " ms");
        }
    }
}
