/*
 * Stand-in for the game's own network and player types, not the game: only the members that the
 * plug-in finds by name, in the global namespace, and that the example host and the tests call.
 * One process may hold several games; each keeps its own objects, and the host part makes a
 * game's statics current before running its frame. A routed call is queued for the router whose
 * id it targets and reaches that router's handlers, with the sender's id, when its own game
 * calls Deliver.
 */
using System;
using System.Collections.Generic;

public class ZNet
{
    public static ZNet instance;
    public bool m_isServer;
    public bool m_isDedicated;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>
    /// The server's peer, on a client.
    /// </summary>
    public ZNetPeer m_serverPeer;

    public bool IsServer()
    {
        return m_isServer;
    }

    public bool IsDedicated()
    {
        return m_isDedicated;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    public ZNetPeer GetServerPeer()
    {
        return m_isServer ? null : m_serverPeer;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public bool m_ready = true;

    public ZNetPeer(long uid, string playerName)
    {
        m_uid = uid;
        m_playerName = playerName;
    }

    public bool IsReady()
    {
        return m_ready;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    /// <summary>
    /// Every router by id, across the games of the process: the network between them.
    /// </summary>
    private static readonly Dictionary<long, ZRoutedRpc> Routers = new Dictionary<long, ZRoutedRpc>();
    public long m_id;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    private readonly Queue<(long sender, string method, object[] parameters)> m_inbox = new Queue<(long, string, object[])>();

    /// <summary>
    /// A new router takes the id over from any earlier one.
    /// </summary>
    public ZRoutedRpc(long id)
    {
        m_id = id;
        Routers[id] = this;
    }

    public long GetServerPeerID()
    {
        if (ZNet.instance == null)
        {
            return 0;
        }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        return ZNet.instance.IsServer() ? m_id : server == null ? 0 : server.m_uid;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = f;
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZRoutedRpc target;
        if (Routers.TryGetValue(targetPeerID, out target))
        {
            target.m_inbox.Enqueue((m_id, methodName, parameters));
        }
    }

    /// <summary>
    /// Hands each queued call to the handler registered under its name; a call with no handler is
    /// dropped.
    /// </summary>
    public void Deliver()
    {
        while (m_inbox.Count > 0)
        {
            (long sender, string method, object[] parameters) = m_inbox.Dequeue();
            Delegate handler;
            if (m_functions.TryGetValue(method, out handler))
            {
                handler.DynamicInvoke(sender, parameters[0]);
            }
        }
    }
}

public class Player
{
    public static Player m_localPlayer;
    private readonly string m_name;
    private readonly Skills m_skills;

    public Player(string name, params float[] levels)
    {
        m_name = name;
        m_skills = new Skills(levels);
    }

    public Skills GetSkills()
    {
        return m_skills;
    }

    public string GetPlayerName()
    {
        return m_name;
    }
}

public class Skills
{
    public class Skill
    {
        public float m_level;
    }

    private readonly List<Skill> m_skills = new List<Skill>();

    public Skills(IEnumerable<float> levels)
    {
        foreach (float level in levels)
        {
            m_skills.Add(new Skill { m_level = level });
        }
    }

    public List<Skill> GetSkillList()
    {
        return m_skills;
    }
}
