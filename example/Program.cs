/*
 * Example host: does what the mod loader, the engine and the game do around the plug-in, with the
 * stand-ins of stubs/, for a host and its clients in one process. Usage:
 *   [--language NAME] HOST CLIENT...   each player written Name=level,level,... (Name= for no
 *                                      skills); HOST may be - for a dedicated server.
 * It loads the plug-in into each game, runs 12 seconds at 10 frames a second, prints what each
 * panel drew in its last frame, presses F8 on each screen, prints the panels again and quits.
 */
using System.Globalization;
using CyvaNia.CharacterLevel;
using UnityEngine;

int first = args.Length > 1 && args[0] == "--language" ? 2 : 0;
if (first == 2)
{
    PlayerPrefs.SetString("language", args[1]);
}
string[] players = args.Skip(first).ToArray();
if (players.Length == 0 || players.Where((player, index) => !player.Contains('=') && (index > 0 || player != "-")).Any())
{
    Console.Error.WriteLine("usage: [--language NAME] HOST CLIENT...   (each player Name=level,level,...; HOST may be -)");
    return 2;
}

string[] names = players.Select(player => player.Split('=')[0]).ToArray();
var games = new List<Game>();
for (int index = 0; index < players.Length; index++)
{
    bool dedicated = index == 0 && players[0] == "-";
    string skills = dedicated ? "" : players[index].Substring(names[index].Length + 1);
    float[] levels = skills.Length == 0 ? new float[0] : skills.Split(',').Select(level => float.Parse(level, CultureInfo.InvariantCulture)).ToArray();
    var net = new ZNet { m_isServer = index == 0, m_isDedicated = dedicated };
    if (index == 0)
    {
        // The host lists a ready peer for each client; the peer ids are the clients' router ids.
        net.m_peers.AddRange(names.Skip(1).Select((name, number) => new ZNetPeer(number + 2, name)));
    }
    else
    {
        net.m_serverPeer = new ZNetPeer(1, names[0]);
    }
    var game = new Game(index == 0 ? (dedicated ? "dedicated server" : "host") : "client", dedicated ? "server" : names[index], net, new ZRoutedRpc(index + 1), dedicated ? null : new Player(names[index], levels));
    game.MakeCurrent();
    // As the mod loader does: construct the plug-in, then Unity sends Awake.
    game.Plugin = new CharacterLevelPlugin();
    game.Plugin.SendMessage("Awake");
    games.Add(game);
}

for (int frame = 0; frame < 120; frame++)
{
    Time.realtimeSinceStartup = frame / 10f;
    foreach (Game game in games)
    {
        game.MakeCurrent();
        game.Router.Deliver();
        if (game.Plugin.enabled)
        {
            game.Plugin.SendMessage("Update");
            game.Gui(new Event { type = EventType.Repaint });
        }
    }
}
Print(games, "after 12 seconds");
foreach (Game game in games)
{
    game.MakeCurrent();
    game.Gui(new Event { type = EventType.KeyDown, keyCode = KeyCode.F8 });
    game.Gui(new Event { type = EventType.Repaint });
}
Print(games, "after F8 on each screen");
foreach (Game game in games)
{
    game.MakeCurrent();
    game.Plugin.SendMessage("OnDestroy");
}
return 0;

static void Print(List<Game> games, string when)
{
    Console.WriteLine("--- Panels " + when);
    foreach (Game game in games)
    {
        Console.WriteLine(game.Name + " (" + game.Role + "):" + (game.Drawn.Count == 0 ? " nothing drawn" : ""));
        foreach (KeyValuePair<string, Rect> label in game.Drawn)
        {
            Console.WriteLine("  " + label.Key.PadRight(24) + " " + label.Value);
        }
    }
}

/// <summary>
/// One game of the session: its own network, router, local player and plug-in.
/// </summary>
sealed class Game(string role, string name, ZNet net, ZRoutedRpc router, Player player)
{
    public string Role = role;
    public string Name = name;
    public ZRoutedRpc Router = router;
    public CharacterLevelPlugin Plugin;
    public List<KeyValuePair<string, Rect>> Drawn = new List<KeyValuePair<string, Rect>>();

    public void MakeCurrent()
    {
        ZNet.instance = net;
        ZRoutedRpc.instance = Router;
        Player.m_localPlayer = player;
    }

    /// <summary>
    /// Sends the plug-in OnGUI for one event; a repaint keeps the labels it drew.
    /// </summary>
    public void Gui(Event current)
    {
        GUI.Labels.Clear();
        Event.current = current;
        Plugin.SendMessage("OnGUI");
        if (current.type == EventType.Repaint)
        {
            Drawn = GUI.Labels.ToList();
        }
    }
}
