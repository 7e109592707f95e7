/*
 * What the ranking engine needs from the game: the current network session, the local player's
 * skills and name, the peers the host lists, and the routed RPC to register handlers and send
 * payloads. GameApi implements it over the game's own types.
 */
using System;
using System.Collections.Generic;

namespace CyvaNia.CharacterLevel
{
    internal interface IGameApi
    {
        object NetworkToken { get; }
        bool IsServer { get; }
        bool IsDedicated { get; }
        bool HasLocalPlayer { get; }
        long LocalPeerId { get; }
        long ServerPeerId { get; }
        bool TryGetLocalSkills(out float[] levels, out string name);
        List<OnlinePeer> GetPeers();
        void Register(string method, Action<long, string> handler);
        void Send(long destination, string method, string payload);
    }
}
