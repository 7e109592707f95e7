/*
 * Reaches the game's networking, player and skill types only through reflection, binding to them
 * by name at run time. The constructor finds each type across the loaded assemblies and resolves
 * every member once. It throws a load or missing-member exception when a member is absent or has
 * an unexpected type, and the plugin treats that as an incompatible game. The properties and
 * methods then re-read the static instances on each call. Most of them return null, false, zero or
 * an empty list while the network or the player does not exist; Register throws instead.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CyvaNia.CharacterLevel
{
    internal sealed class GameApi : IGameApi
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so private game fields and
        /// static singletons are found with one flag set.
        /// </summary>
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// The singletons and the local player are kept as MemberInfo because each may be either a
        /// field or a property; Read handles both.
        /// </summary>
        readonly MemberInfo _netInstance;
        readonly MemberInfo _rpcInstance;
        readonly MemberInfo _localPlayer;
        readonly MethodInfo _isServer;
        readonly MethodInfo _isDedicated;
        readonly MethodInfo _getPeers;
        readonly MethodInfo _getServerPeer;
        readonly MethodInfo _serverPeerId;
        readonly FieldInfo _routerId;
        readonly FieldInfo _peerId;
        readonly FieldInfo _peerName;
        readonly MethodInfo _peerReady;
        readonly MethodInfo _getSkills;
        readonly MethodInfo _getSkillList;
        readonly FieldInfo _skillLevel;
        readonly MethodInfo _getPlayerName;
        readonly MethodInfo _register;
        readonly MethodInfo _send;

        internal GameApi()
        {
            Type net = RequireType("ZNet");
            Type rpc = RequireType("ZRoutedRpc");
            Type peer = RequireType("ZNetPeer");
            Type player = RequireType("Player");
            Type skills = RequireType("Skills");
            // Skill is a nested type of Skills, so it cannot be found by RequireType's top-level
            // name search.
            Type skill = skills.GetNestedType("Skill", BindingFlags.Public | BindingFlags.NonPublic);
            if (skill == null) throw new TypeLoadException("Skills.Skill was not found.");

            _netInstance = RequireMember(net, "instance");
            _rpcInstance = RequireMember(rpc, "instance");
            _localPlayer = RequireMember(player, "m_localPlayer");
            // Where a result is later cast, the return type is pinned here, so a changed signature
            // fails at startup instead of at the cast.
            _isServer = RequireMethod(net, "IsServer", Type.EmptyTypes, typeof(bool));
            _isDedicated = RequireMethod(net, "IsDedicated", Type.EmptyTypes, typeof(bool));
            // No return type is demanded for these two, because their results are only enumerated
            // or read through fields.
            _getPeers = RequireMethod(net, "GetPeers", Type.EmptyTypes, null);
            _getServerPeer = RequireMethod(net, "GetServerPeer", Type.EmptyTypes, null);
            _serverPeerId = RequireMethod(rpc, "GetServerPeerID", Type.EmptyTypes, typeof(long));
            _routerId = RequireField(rpc, "m_id", typeof(long));
            _peerId = RequireField(peer, "m_uid", typeof(long));
            _peerName = RequireField(peer, "m_playerName", typeof(string));
            // Looked up without a throw, so a missing IsReady leaves null instead of stopping
            // startup. GetPeers checks it before calling.
            _peerReady = peer.GetMethod("IsReady", All, null, Type.EmptyTypes, null);
            _getSkills = RequireMethod(player, "GetSkills", Type.EmptyTypes, null);
            _getSkillList = RequireMethod(skills, "GetSkillList", Type.EmptyTypes, null);
            _skillLevel = RequireField(skill, "m_level", typeof(float));
            _getPlayerName = RequireMethod(player, "GetPlayerName", Type.EmptyTypes, typeof(string));
            // The last parameter is an object[], so Send must wrap the payload in its own array
            // for the call to match.
            _send = RequireMethod(rpc, "InvokeRoutedRPC", new[] { typeof(long), typeof(string), typeof(object[]) }, null);
            // Register has several overloads. Each one with a single type parameter is closed over
            // string, and the first taking exactly (string, Action<long,string>) is kept.
            _register = rpc.GetMethods(All)
                .Where(method => method.Name == "Register" && method.IsGenericMethodDefinition && method.GetGenericArguments().Length == 1)
                .Select(method => method.MakeGenericMethod(typeof(string)))
                .FirstOrDefault(method =>
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    return parameters.Length == 2 && parameters[0].ParameterType == typeof(string) &&
                           parameters[1].ParameterType == typeof(Action<long, string>);
                });
            if (_register == null) throw new MissingMethodException("ZRoutedRpc.Register<string>(string, Action<long,string>)");
        }

        object Net { get { return Read(_netInstance, null); } }
        object Router { get { return Read(_rpcInstance, null); } }
        object LocalPlayer { get { return Read(_localPlayer, null); } }
        /// <summary>
        /// The router instance serves as a session token, but only while the net instance also
        /// exists. The engine compares it by reference to notice a new session.
        /// </summary>
        public object NetworkToken { get { return Net == null ? null : Router; } }
        public bool IsServer { get { return Net != null && (bool)_isServer.Invoke(Net, null); } }
        public bool IsDedicated { get { return Net != null && (bool)_isDedicated.Invoke(Net, null); } }
        public bool HasLocalPlayer { get { return LocalPlayer != null; } }
        public long LocalPeerId { get { return Router == null ? 0 : (long)_routerId.GetValue(Router); } }

        public long ServerPeerId
        {
            get
            {
                // The host is its own server and uses its router id. A client reads the uid of the
                // server peer and falls back to the router's GetServerPeerID when no peer object
                // is returned.
                if (Net == null || Router == null) return 0;
                if (IsServer) return LocalPeerId;
                object server = _getServerPeer.Invoke(Net, null);
                return server == null ? (long)_serverPeerId.Invoke(Router, null) : (long)_peerId.GetValue(server);
            }
        }

        /// <summary>
        /// Collects each skill's float level in list order and skips null entries. It fails,
        /// leaving levels null and name empty, when the player, skills object or list is missing or
        /// when there are more than MaxSkills entries, so callers get no partial array.
        /// </summary>
        public bool TryGetLocalSkills(out float[] levels, out string name)
        {
            levels = null;
            name = "";
            object player = LocalPlayer;
            if (player == null) return false;
            object skills = _getSkills.Invoke(player, null);
            if (skills == null) return false;
            var list = _getSkillList.Invoke(skills, null) as IEnumerable;
            if (list == null) return false;
            var values = new List<float>();
            foreach (object skill in list)
            {
                if (skill == null) continue;
                // Checked before adding: once 512 values are held, any further non-null skill
                // fails the whole read.
                if (values.Count >= LevelMath.MaxSkills) return false;
                values.Add((float)_skillLevel.GetValue(skill));
            }
            levels = values.ToArray();
            name = (string)_getPlayerName.Invoke(player, null);
            return true;
        }

        public List<OnlinePeer> GetPeers()
        {
            var result = new List<OnlinePeer>();
            // Only the host lists peers. On a client this returns an empty list.
            if (Net == null || !IsServer) return result;
            var peers = _getPeers.Invoke(Net, null) as IEnumerable;
            if (peers == null) return result;
            foreach (object peer in peers)
            {
                if (peer == null) continue;
                // Peers whose IsReady exists, returns bool and reports false are left out.
                if (_peerReady != null && _peerReady.ReturnType == typeof(bool) && !(bool)_peerReady.Invoke(peer, null))
                    continue;
                string name = (string)_peerName.GetValue(peer);
                long id = (long)_peerId.GetValue(peer);
                // Peers with uid 0 or a blank name are also left out, so the engine's id checks
                // never see them.
                if (id != 0 && !string.IsNullOrWhiteSpace(name)) result.Add(new OnlinePeer { Id = id, Name = name });
            }
            return result;
        }

        public void Register(string method, Action<long, string> handler)
        {
            object router = Router;
            // Unlike Send, which does nothing without a router, registration throws. The engine
            // registers only after it has seen a non-null token.
            if (router == null) throw new InvalidOperationException("Valheim network is not ready.");
            _register.Invoke(router, new object[] { method, handler });
        }

        public void Send(long destination, string method, string payload)
        {
            object router = Router;
            if (router != null) _send.Invoke(router, new object[] { destination, method, new object[] { payload } });
        }

        /// <summary>
        /// The name has no namespace, so it matches only global-namespace types. The first assembly
        /// in load order that has the type wins.
        /// </summary>
        static Type RequireType(string name)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name, false);
                if (type != null) return type;
            }
            throw new TypeLoadException("Valheim type was not found: " + name);
        }

        static MemberInfo RequireMember(Type type, string name)
        {
            // A field is preferred over a property of the same name.
            MemberInfo member = (MemberInfo)type.GetField(name, All) ?? type.GetProperty(name, All);
            if (member == null) throw new MissingMemberException(type.FullName, name);
            return member;
        }

        static FieldInfo RequireField(Type type, string name, Type expected)
        {
            FieldInfo field = type.GetField(name, All);
            // The field type must match exactly; a subtype or a wider type is rejected like a
            // missing field.
            if (field == null || field.FieldType != expected) throw new MissingFieldException(type.FullName, name);
            return field;
        }

        static MethodInfo RequireMethod(Type type, string name, Type[] parameters, Type expected = null)
        {
            // Passing explicit parameter types selects one overload. EmptyTypes picks the
            // parameterless one.
            MethodInfo method = type.GetMethod(name, All, null, parameters, null);
            if (method == null || (expected != null && method.ReturnType != expected))
                throw new MissingMethodException(type.FullName, name);
            return method;
        }

        static object Read(MemberInfo member, object instance)
        {
            var field = member as FieldInfo;
            // Called with a null instance, because every member read here is static.
            return field != null ? field.GetValue(instance) : ((PropertyInfo)member).GetValue(instance, null);
        }
    }
}
