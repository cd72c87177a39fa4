/*
 * Lets the local player open or close one of a ship pen's two gates through a two-hop command. Use
 * sends a Request to a server operation. Apply, on the server, checks the sender's peer and
 * character, validates with Resolve, and forwards the request as a peer command to whichever peer
 * owns the pen's ZDO, while Poll relays that peer's result. ApplyOwner validates again with
 * ownership required and writes the gate flag to the ZDO. Static pending state allows one
 * outstanding request at a time: Use sets it, Tick clears it and shows a centre message when the
 * reply is "moving".
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZalraRia.Keel.Catalog;
using ZalraRia.Keel.Config;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Keel.Runtime;

internal static class KeelPenCommands
{
    /// <summary>
    /// Names of the server operation and of the peer command sent to the pen owner; both are
    /// registered at version 1.0 with the same codec.
    /// </summary>
    private const string Operation = "cyribex.keel.gate";
    private const string OwnerCommand = "cyribex.keel.gate_owner";
    private static IDisposable operation;
    private static IDisposable owner;
    /// <summary>
    /// The in-flight request, with the session generation and player it was sent for, so Tick can
    /// ignore replies that arrive after a session change or for a different local player.
    /// </summary>
    private static Task<OperationResult<string>> pending;
    private static long pendingSession;
    private static Player pendingActor;

    internal static void Initialize(ProductRegistration registration)
    {
        operation = Cyribex.Crucible.Plugin.Services.Operations.Register(registration, new OperationDescriptor(Operation, new Version(1, 0)),
            new Codec(), Apply);
        owner = Cyribex.Crucible.Plugin.Services.PeerCommands.Register(registration, new OperationDescriptor(OwnerCommand, new Version(1, 0)),
            new Codec(), ApplyOwner);
    }

    /// <summary>
    /// Returns false without sending when the pen isn't live, there is no local player, the gate is
    /// not 0 or 1, or a request is still pending. The request toggles the gate: if gate 1 is
    /// closed, Open becomes true.
    /// </summary>
    internal static bool Use(KeelPen pen, int gate)
    {
        var actor = Player.m_localPlayer;
        if (!pen.Live || actor == null || gate < 0 || gate >= 2 || pending != null)
            return false;
        var request = new Request { Ship = pen.View.GetZDO().m_uid, Gate = gate, Open = !pen.Open(gate) };
        pendingSession = Cyribex.Crucible.Plugin.Session.Generation;
        pendingActor = actor;
        pending = Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<Request, string>(Operation, request, CancellationToken.None);
        return true;
    }

    private static OperationExecution<string> Apply(AuthorityContext context, Request request)
    {
        // Runs only on the server and only for the current session generation.
        if (!KeelCatalog.Active || !ZNet.instance || !ZNet.instance.IsServer() || context.Session.Generation != Cyribex.Crucible.Plugin.Session.Generation)
            return OperationExecution<string>.Rejected("KeelInactive");
        Player player = null;
        long actor;
        // Local calls use the host's own player and UID. Remote calls parse the sender id as a
        // peer UID and require a ready, connected peer.
        if (context.IsLocal) { player = Player.m_localPlayer; actor = ZNet.GetUID(); }
        else
        {
            if (!long.TryParse(context.SenderId, NumberStyles.Integer, CultureInfo.InvariantCulture, out actor))
                return OperationExecution<string>.Rejected("ActorUnavailable");
            var peer = ZNet.instance.GetPeer(actor);
            if (peer == null || !peer.IsReady() || peer.m_rpc == null || !peer.m_rpc.IsConnected())
                return OperationExecution<string>.Rejected("ActorUnavailable");
            player = ZNetScene.instance?.FindInstance(peer.m_characterID)?.GetComponent<Player>();
        }
        var view = player != null ? player.GetComponent<ZNetView>() : null;
        // The player's ZDO must be owned by the sending peer, so a peer can act only through its
        // own character.
        if (player == null || player.IsDead() || player.GetPlayerID() == 0L || view == null || !view.IsValid() || view.GetZDO().GetOwner() != actor)
            return OperationExecution<string>.Rejected("ActorUnavailable");
        // These identity fields are overwritten from server-side lookups, so anything the client
        // sent in Character, Actor or Peer is replaced before forwarding.
        request.Character = view.GetZDO().m_uid; request.Actor = player.GetPlayerID(); request.Peer = actor;
        // A validation failure returns Success with "refused" or "moving" rather than a rejection,
        // so the reason reaches the client's reply.
        if (!Resolve(request, false, out var pen, out var reason)) return OperationExecution<string>.Success(reason);
        var authority = pen.View.GetZDO().GetOwner();
        context.MarkDecisionMade();
        // Forwarded to the peer that owns the pen's ZDO, reusing the original request id.
        return Poll(Cyribex.Crucible.Plugin.PeerCommandClient.SendAsync<Request, string>(authority.ToString(CultureInfo.InvariantCulture), OwnerCommand,
            context.Identity.RequestId, request, CancellationToken.None));
    }

    /// <summary>
    /// Returns Pending with a callback that polls again until the task completes. A faulted,
    /// cancelled or unsuccessful forward yields RecoveryRequired; otherwise the owner's reply
    /// passes through unchanged.
    /// </summary>
    private static OperationExecution<string> Poll(Task<OperationResult<string>> task)
    {
        if (!task.IsCompleted) return OperationExecution<string>.Pending(() => Poll(task));
        if (task.Status != TaskStatus.RanToCompletion || task.Result.State != OperationState.Succeeded)
            return OperationExecution<string>.RecoveryRequired();
        return OperationExecution<string>.Success(task.Result.Reply);
    }

    private static OperationExecution<string> ApplyOwner(PeerCommandContext context, Request request)
    {
        // Remote commands must arrive over a verified server connection, and every command must
        // match the current session.
        if ((!context.IsLocal && !context.ServerConnectionVerified) || context.Session.Generation != Cyribex.Crucible.Plugin.Session.Generation)
            return OperationExecution<string>.Rejected("AuthorityUnavailable");
        if (!Resolve(request, true, out var pen, out var reason)) return OperationExecution<string>.Success(reason);
        context.MarkDecisionMade();
        // Resolve was called with mustOwn set, so this peer owns the ZDO it writes to.
        pen.View.GetZDO().Set(PenRules.GateKey(request.Gate), request.Open);
        return OperationExecution<string>.Success("ok");
    }

    /// <summary>
    /// Shared validation for both hops. A false result leaves reason as "refused", except when the
    /// gate rule refuses, which sets "moving".
    /// </summary>
    private static bool Resolve(Request request, bool mustOwn, out KeelPen pen, out string reason)
    {
        pen = null; reason = "refused";
        if (!KeelCatalog.Active || request.Gate < 0 || request.Gate >= 2 || request.Actor == 0L || request.Peer == 0L) return false;
        var ship = ZNetScene.instance?.FindInstance(request.Ship);
        pen = ship != null ? ship.GetComponentInChildren<KeelPen>() : null;
        // The ZDO id found must match the requested ship, and on the owner hop this peer must own
        // the pen's view.
        if (pen == null || !pen.Live || pen.View.GetZDO().m_uid != request.Ship || (mustOwn && !pen.View.IsOwner())) return false;
        if (!KeelCatalog.TryGet(Utils.GetPrefabName(ship), out var built) || !built.Type.HasPen || !built.PenReady) return false;
        var zdo = ZDOMan.instance?.GetZDO(request.Character);
        var prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
        // The character ZDO must still belong to the same peer and player id, be alive and use a
        // prefab with a Player component.
        if (zdo == null || zdo.GetOwner() != request.Peer || zdo.GetLong(ZDOVars.s_playerID, 0L) != request.Actor ||
            zdo.GetBool(ZDOVars.s_dead, false) || prefab == null || prefab.GetComponent<Player>() == null) return false;
        var point = pen.GatePoint(request.Gate);
        var actor = zdo.GetPosition();
        // The character must be within 5 units of the gate point, so 4.9 passes and 5.1 fails. NaN
        // or infinite positions are rejected before the distance is measured.
        if (!Finite(actor) || !Finite(point) || Vector3.Distance(actor, point) > 5f || !WardAccess(request.Actor, point)) return false;
        var config = Plugin.Settings;
        // PenRules decides from the gate count, the desired state, the pen's speed, the
        // containment speed and the rest-only setting; any result other than Permitted reports
        // "moving".
        if (PenRules.Gate(request.Gate, pen.Gates.Length, request.Open, pen.Speed,
            config.Get(KeelSettings.Pens.ContainmentSpeed), config.Get(KeelSettings.Pens.GatesOpenAtRestOnly))
            != GateDecision.Permitted) { reason = "moving"; return false; }
        return true;
    }

    /// <summary>
    /// Grants access as soon as an enabled ward covering the point was created by the actor or
    /// permits them. If no ward covers the point, access is also granted; only when every covering
    /// ward denies is it blocked.
    /// </summary>
    private static bool WardAccess(long actor, Vector3 point)
    {
        var blocked = false;
        foreach (var area in PrivateArea.m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, 0f)) continue;
            blocked = true;
            if (area.m_piece.GetCreator() == actor || area.IsPermitted(actor)) return true;
        }
        return !blocked;
    }

    private static bool Finite(Vector3 p) => !float.IsNaN(p.x) && !float.IsInfinity(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.z);

    internal static void Tick()
    {
        // Nothing happens until the pending task completes. Once it does, it is cleared below
        // whatever its outcome, which frees Use.
        if (pending == null || !pending.IsCompleted) return;
        // The refusal message is shown only if the same local player and session are still
        // current.
        if (pendingActor == Player.m_localPlayer && pendingSession == Cyribex.Crucible.Plugin.Session.Generation && pendingActor != null &&
            pending.Status == TaskStatus.RanToCompletion && pending.Result.State == OperationState.Succeeded && pending.Result.Reply == "moving")
            pendingActor.Message(MessageHud.MessageType.Center, KeelText.Text("gate_refused_moving"));
        pending = null; pendingActor = null;
    }

    internal static void Shutdown()
    {
        // Clearing pending also lets Use accept a new request immediately.
        operation?.Dispose(); owner?.Dispose(); owner = null; operation = null; pending = null; pendingActor = null;
    }

    /// <summary>
    /// Character, Actor and Peer are filled in by the server in Apply before the request is
    /// forwarded to the owner.
    /// </summary>
    private sealed class Request { internal ZDOID Ship; internal ZDOID Character; internal int Gate; internal bool Open; internal long Actor; internal long Peer; }
    private sealed class Codec : IOperationCodec<Request, string>
    {
        public byte[] EncodeRequest(Request value)
        {
            // Layout is ship ZDOID (long plus uint), int gate, bool open, character ZDOID, long
            // actor, long peer: 12+4+1+12+8+8 = 45 bytes, which matches DecodeRequest's length
            // check.
            using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream))
            { writer.Write(value.Ship.UserID); writer.Write(value.Ship.ID); writer.Write(value.Gate); writer.Write(value.Open); writer.Write(value.Character.UserID); writer.Write(value.Character.ID); writer.Write(value.Actor); writer.Write(value.Peer); return stream.ToArray(); }
        }
        public Request DecodeRequest(byte[] bytes)
        {
            if (bytes == null || bytes.Length != 45) throw new InvalidDataException("Malformed gate request");
            using (var stream = new MemoryStream(bytes)) using (var reader = new BinaryReader(stream))
            {
                var r = new Request { Ship = new ZDOID(reader.ReadInt64(), reader.ReadUInt32()), Gate = reader.ReadInt32(), Open = reader.ReadBoolean(), Character = new ZDOID(reader.ReadInt64(), reader.ReadUInt32()), Actor = reader.ReadInt64(), Peer = reader.ReadInt64() };
                // Byte 16 is the Open flag, after 12 bytes of ship id and 4 of gate; values above
                // 1 are rejected so only a canonical boolean byte is accepted.
                if (r.Ship == ZDOID.None || r.Gate < 0 || r.Gate >= 2 || bytes[16] > 1) throw new InvalidDataException("Invalid gate identity");
                return r;
            }
        }
        /// <summary>
        /// Only the three known replies encode; any other string throws.
        /// </summary>
        public byte[] EncodeReply(string value) { if (value != "ok" && value != "refused" && value != "moving") throw new InvalidDataException("Invalid gate reply"); return Encoding.ASCII.GetBytes(value); }
        public string DecodeReply(byte[] bytes)
        {
            // Seven bytes fits the longest allowed reply, "refused". The decoded string is then
            // run through EncodeReply only to reject anything outside the allowed set.
            if (bytes == null || bytes.Length > 7) throw new InvalidDataException("Malformed gate reply");
            var value = Encoding.ASCII.GetString(bytes); EncodeReply(value); return value;
        }
    }
}
