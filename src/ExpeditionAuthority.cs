/*
 * Gives one local player a short lease on a networked boat or lobster pot, stored in the object's
 * ZDO under the user, until and nonce keys. The current owner writes the lease directly. Any other
 * peer sends a request RPC carrying a 32-character nonce to the owner, or to the server when the
 * object has no owner. The owner checks the request, records the lease, snapshots the ZDO, hands
 * ownership to the requester and replies with a grant. The requester claims ownership, applies the
 * snapshot and checks that the lease is its own before ReadyToWrite turns true.
 */
using System;
using UnityEngine;

namespace BetterAngling
{
    public sealed class ExpeditionAuthority : MonoBehaviour
    {
        internal const string UserKey="BA_exp_user", UntilKey="BA_exp_until", NonceKey="BA_exp_nonce";
        private const string RequestRpc="BA_ExpeditionLeaseRequest", GrantRpc="BA_ExpeditionLeaseGrant";
        private ZNetView _view; private bool _registered; private string _pending; private long _expectedOwner;
        private float _retryAt; private bool _invalidState;
        private string _grantedNonce; private long _grantedTo,_grantedUntil; private byte[] _grantedState;
        private ZDO Data => _view != null && _view.IsValid() ? _view.GetZDO() : null;
        /// <summary>
        /// Writes are allowed only as owner, with no request in flight and no failed grant;
        /// _invalidState is cleared only by a later verified grant.
        /// </summary>
        internal bool ReadyToWrite => Data != null && _view.IsOwner() && _pending == null && !_invalidState;
        /// <summary>
        /// Network time in ticks, the same unit stored under UntilKey, so leases are compared in
        /// it.
        /// </summary>
        private static long Now => ZNet.instance.GetTime().Ticks;
        internal static ExpeditionAuthority For(GameObject obj)
        { var c=obj.GetComponent<ExpeditionAuthority>() ?? obj.AddComponent<ExpeditionAuthority>(); c.Initialize(); return c; }
        private void Awake() { Initialize(); }
        /// <summary>
        /// Idempotent; TryAcquire and TryGrant call it again because the view may not yet be valid
        /// at Awake, and the RPCs must be registered once.
        /// </summary>
        internal void Initialize()
        {
            if (_registered) return;
            _view = GetComponent<ZNetView>();
            if (_view == null || !_view.IsValid()) return;
            _view.Register<ZDOID,string>(RequestRpc, OnRequest);
            _view.Register<string,long,ZPackage>(GrantRpc, OnGrant);
            _registered = true;
        }
        internal bool TryAcquire(Player player)
        {
            Initialize(); if (Data == null || player == null || player != Player.m_localPlayer ||
                player.IsDead() || player.IsTeleporting()) return false;
            ZDOID id = player.GetZDOID(), current = Data.GetZDOID(UserKey);
            // While a request is pending, the same nonce is resent at most once per second, so the
            // owner can answer a repeat from its cached grant.
            if (_pending != null) { if (Time.time >= _retryAt) { _retryAt=Time.time+1f; _view.InvokeRPC(_expectedOwner,RequestRpc,id,_pending); } return false; }
            if (_view.IsOwner())
            {
                if (_invalidState) return false;
                // Another player's lease blocks this one until it expires; the same player can
                // renew. A lease runs 3 seconds from network time.
                if (current != ZDOID.None && current != id && Data.GetLong(UntilKey,0L) > Now) return false;
                Data.Set(UserKey, id); Data.Set(UntilKey, ZNet.instance.GetTime().AddSeconds(3).Ticks); return true;
            }
            if (Time.time < _retryAt) return false;
            _pending=Guid.NewGuid().ToString("N"); _expectedOwner=Data.GetOwner();
            // An owner of 0 means the object is unowned, so the request goes to the server, which
            // claims it in OnRequest before granting.
            if (_expectedOwner == 0) _expectedOwner=ZRoutedRpc.instance.GetServerPeerID();
            _retryAt=Time.time+1f; _view.InvokeRPC(_expectedOwner,RequestRpc,id,_pending); return false;
        }
        internal void Release(Player player)
        {
            if (ReadyToWrite && player != null && Data.GetZDOID(UserKey)==player.GetZDOID())
            { Data.Set(UserKey,ZDOID.None); Data.Set(UntilKey,0L); Data.Set(NonceKey,""); }
        }
        internal bool TryGrant(long sender, ZDOID playerId, string nonce, out ZPackage packet)
        {
            packet=null; Initialize(); if (!ReadyToWrite || nonce == null || nonce.Length != 32) return false;
            var playerZdo=ZDOMan.instance.GetZDO(playerId);
            // The sender must own the player's ZDO, so a peer can only ask for a lease for its own
            // player.
            if (playerZdo == null || playerZdo.GetOwner() != sender) return false;
            var boat=GetComponent<Ship>(); var pot=GetComponent<LobsterPot>();
            if (boat != null)
            {
                if (!boat.IsPlayerInBoat(playerId) || Vector3.Distance(playerZdo.GetPosition(),transform.position) > 40f) return false;
            }
            else if (pot != null)
            {
                // A redeemed pot is refused. A sunken pot needs SalvageReachable; otherwise the
                // range is max(6, HookReach), e.g. HookReach 4 gives 6 and 10 gives 10.
                if (Data.GetBool("BA_pot_redeemed", false) || (pot.Sunken ? !pot.SalvageReachable(playerId)
                        : Vector3.Distance(playerZdo.GetPosition(),transform.position)
                            > Math.Max(6f, ExpeditionGear.Instance.HookReach.Value))) return false;
            }
            else return false;
            var current = Data.GetZDOID(UserKey);
            if (current != ZDOID.None && current != playerId && Data.GetLong(UntilKey,0L) > Now) return false;
            Data.Set(UserKey,playerId); Data.Set(UntilKey,ZNet.instance.GetTime().AddSeconds(3).Ticks);
            Data.Set(NonceKey,nonce);
            // The snapshot is taken after the lease keys are set, so the requester receives its
            // own lease inside the state.
            packet=AuthoritySnapshot.Capture(Data);
            _grantedNonce=nonce; _grantedTo=sender; _grantedUntil=Data.GetLong(UntilKey,0L);
            _grantedState=packet.GetArray();
            // Ownership passes to the requester, so this peer stops being ReadyToWrite; the cached
            // grant answers retries of the same nonce until the lease ends.
            Data.SetOwner(sender); return true;
        }
        private void OnRequest(long sender, ZDOID player, string nonce)
        {
            if (Data != null && Data.GetOwner() == 0L && ZNet.instance.IsServer()) _view.ClaimOwnership();
            if (sender == _grantedTo && nonce == _grantedNonce && _grantedState != null && Now <= _grantedUntil)
            { _view.InvokeRPC(sender,GrantRpc,nonce,_grantedUntil,new ZPackage(_grantedState)); return; }
            ZPackage packet; bool ok=TryGrant(sender,player,nonce,out packet);
            // A refusal is sent as until 0 with an empty package, which OnGrant treats as an
            // expired lease.
            _view.InvokeRPC(sender, GrantRpc, nonce, ok ? Data.GetLong(UntilKey,0L) : 0L, packet ?? new ZPackage());
        }
        private void OnGrant(long sender, string nonce, long until, ZPackage packet)
        {
            if (Data == null || nonce != _pending || sender != _expectedOwner) return;
            _pending=null;
            if (until <= Now || Player.m_localPlayer == null)
            {
                // If ownership already reached this peer without a usable grant, local writes stay
                // blocked.
                _invalidState |= _view.IsOwner();
                return;
            }
            // A grant is ignored if a third peer owns the object by now; the next TryAcquire sends
            // a new request.
            if ((Data.GetOwner() != 0L && Data.GetOwner() != ZDOMan.GetSessionID() &&
                 Data.GetOwner() != _expectedOwner)) return; // stale grant; requester retries
            _view.ClaimOwnership(); if (!_view.IsOwner()) return;
            string error;
            if (!AuthoritySnapshot.Apply(Data, packet, out error))
            { _invalidState=true; Plugin.Instance?.WarnOnce("expedition ownership state",new Exception(error)); return; }
            // The applied state must carry this request's nonce and until and name the local
            // player, or writes stay blocked.
            if (Data.GetString(NonceKey,"") != nonce || Data.GetLong(UntilKey,0L) != until ||
                Data.GetZDOID(UserKey) != Player.m_localPlayer.GetZDOID()) { _invalidState=true; return; }
            _invalidState=false;
            _retryAt=0f;
        }
    }
    internal static class AuthoritySnapshot
    {
        internal static ZPackage Capture(ZDO data)
        { var state=new ZPackage(); data.Serialize(state); var p=new ZPackage(); p.Write(1); p.Write(data.m_uid); p.Write(state.GetArray()); return p; }
        internal static bool Apply(ZDO data, ZPackage packet, out string error)
        {
            // The current serialization is kept so any failure below can put it back.
            error=null; var original=new ZPackage(); data.Serialize(original);
            try
            {
                if (packet.Size() > 16*1024*1024) throw new Exception("Ownership state too large");
                packet.SetPos(0); if (packet.ReadInt() != 1 || packet.ReadZDOID() != data.m_uid) throw new Exception("Ownership state belongs to another object");
                var state=new ZPackage(packet.ReadByteArray());
                if (packet.GetPos() != packet.Size()) throw new Exception("Trailing ownership state");
                // The value tables are cleared first so that only values from the snapshot remain
                // after Deserialize.
                int prefab=data.GetPrefab(); ClearValues(data.m_uid);
                data.m_rotation=Vector3.zero;
                data.Deserialize(state);
                // The snapshot must be read to its end and must not change the prefab.
                if (state.GetPos() != state.Size() || data.GetPrefab() != prefab) throw new Exception("Invalid native ownership state");
                // The data revision is raised so the applied state counts as changed.
                data.IncreaseDataRevision(); return true;
            }
            catch (Exception ex)
            {
                ClearValues(data.m_uid); original.SetPos(0); data.m_rotation=Vector3.zero; data.Deserialize(original);
                error=ex.Message + ". Original state restored."; return false;
            }
        }
        private static void ClearValues(ZDOID id)
        {
            ZDOExtraData.s_floats.Remove(id);
            ZDOExtraData.s_vec3.Remove(id);
            ZDOExtraData.s_quats.Remove(id);
            ZDOExtraData.s_ints.Remove(id);
            ZDOExtraData.s_longs.Remove(id);
            ZDOExtraData.s_strings.Remove(id);
            ZDOExtraData.s_byteArrays.Remove(id);
            ZDOExtraData.s_connections.Remove(id);
        }
    }
}
