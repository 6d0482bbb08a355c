/*
 * The start: does the loader's and the engine's part on the stand-ins. It sets up the scene of a role,
 * adds FreeScale to a GameObject as BepInEx does, then carries out one command a line from standard
 * input, runs its frames of 1/60 s and prints what a player would see.
 */
using System;
using System.Globalization;
using System.Linq;
using FreeScale;
using Photon.Pun;
using Photon.Realtime;
using ScalerCore;
using UnityEngine;
using UnityEngine.InputSystem;

public static class Program
{
    static readonly string[] Roles = { "offline", "host", "client", "nomod" };
    public static float PushPull; // what the game's push/pull input read after the last command

    public static void Main(string[] args)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string role = args.Length > 0 ? args[0] : "offline";
        if (!Roles.Contains(role))
        {
            Console.WriteLine("usage: dotnet run --project example -- [offline|host|client|nomod] < commands.txt");
            return;
        }
        Start(role);
        string line;
        while ((line = Console.ReadLine()) != null)
            Console.WriteLine(Run(line) ? Status()
                : "usage: hold KEY | release KEY | up | down | wait S | receive ACTOR VALUE | dead [ACTOR] | alive [ACTOR] | master ACTOR | pause | resume");
    }

    // offline: the local avatar alone. host: the local player is actor 1 and master, beside actor 2.
    // client and nomod: the local player is actor 2 and actor 1 the master, who advertises the plugin in client.
    public static Plugin Start(string role)
    {
        Engine.Reset();
        PhotonNetwork.Sent.Clear();
        SemiFunc.menuLevel = SemiFunc.textInputActive = false;
        bool inRoom = role != "offline";
        var master = new Player(1);
        var me = role == "host" ? master : new Player(2);
        PhotonNetwork.CurrentRoom = inRoom ? new Room() : null;
        PhotonNetwork.LocalPlayer = inRoom ? me : null;
        PhotonNetwork.MasterClient = inRoom ? master : null;
        if (role == "client") PhotonNetwork.CurrentRoom.CustomProperties["valrilix.freescale.host"] = 1;
        GameDirector.instance = new GameDirector();
        PlayerAvatar.instance = AddAvatar(inRoom ? me : null, true);
        if (inRoom) AddAvatar(role == "host" ? new Player(2) : master, false);
        MenuManager.instance = new MenuManager();
        InputManager.instance = new InputManager();
        return new GameObject().AddComponent<Plugin>();
    }

    public static PlayerAvatar AddAvatar(Player owner, bool local)
    {
        var a = new GameObject().AddComponent<PlayerAvatar>();
        a.isLocal = local;
        a.photonView = new PhotonView { Owner = owner };
        GameDirector.instance.PlayerList.Add(a);
        return a;
    }

    // Carries out one command and runs its frames; false where the line can't be read.
    public static bool Run(string line)
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return false;
        int frames = 1;
        switch (w[0])
        {
            case "hold":
            case "release":
                if (w.Length != 2 || !Enum.TryParse(w[1], true, out Key key)) return false;
                Keyboard.current[key].isPressed = w[0] == "hold";
                break;
            case "up":
            case "down":
                Mouse.current.scroll.value = new Vector2(0f, w[0] == "up" ? 1f : -1f);
                break;
            case "wait":
                if (w.Length != 2 || !float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) return false;
                frames = (int)Math.Round(s * 60f);
                break;
            case "receive":
                if (w.Length != 3 || !int.TryParse(w[1], out int sender)
                    || !float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return false;
                PhotonNetwork.Deliver(166, new object[] { f }, sender);
                break;
            case "dead":
            case "alive":
                var a = w.Length == 1 ? PlayerAvatar.instance : Avatar(w[1]);
                if (a == null) return false;
                a.deadSet = w[0] == "dead";
                break;
            case "master":
                if (w.Length != 2 || !int.TryParse(w[1], out int actor)) return false;
                PhotonNetwork.MasterClient = actor == PhotonNetwork.LocalPlayer?.ActorNumber ? PhotonNetwork.LocalPlayer : new Player(actor);
                break;
            case "pause":
            case "resume":
                MenuManager.instance.currentMenuPage = w[0] == "pause" ? new MenuPage() : null;
                break;
            default:
                return false;
        }
        for (int i = 0; i < frames; i++) Engine.RunFrame(1f / 60f);
        PushPull = InputManager.instance.KeyPullAndPush();
        Mouse.current.scroll.value = default;
        return true;
    }

    public static PlayerAvatar Avatar(string actor)
    {
        return GameDirector.instance.PlayerList.FirstOrDefault(a => Actor(a).ToString() == actor);
    }

    static int Actor(PlayerAvatar a) { return a.photonView.Owner?.ActorNumber ?? 0; }

    // The factor ScalerCore holds for the avatar; 1 where it isn't scaled.
    public static float Size(PlayerAvatar a)
    {
        var ctrl = a.gameObject.GetComponent<ScaleController>();
        return ctrl != null && ctrl.IsScaled ? ctrl.CurrentOptions.Factor : 1f;
    }

    // Time, label, push/pull input, sizes, the local avatar's screen-effect plays, events sent since the last line.
    static string Status()
    {
        var label = GUI.Drawn.Count > 0 ? GUI.Drawn.Last().Text : "none";
        var sizes = GameDirector.instance.PlayerList.Select(a => Actor(a) + "=" + Size(a));
        var effects = PlayerAvatar.instance.gameObject.GetComponent<ScaleController>()?.ScreenEffectPlays ?? 0;
        var sent = PhotonNetwork.Sent.Select(e => e.Code + " [" + string.Join(", ", (object[])e.Content) + "] to " + e.Receivers).ToList();
        PhotonNetwork.Sent.Clear();
        return $"{Time.unscaledTime:0.00}s | label {label} | push/pull {PushPull} | sizes {string.Join(" ", sizes)}"
            + $" | effects {effects} | sent {(sent.Count > 0 ? string.Join(", ", sent) : "none")}";
    }
}
