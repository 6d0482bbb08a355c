/*
 * Plain stand-in for the game's own classes that FreeScale uses. The example and tests set the
 * instances, the avatars and the flags.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool deadSet;
    public bool isLocal;
    public PhotonView photonView;
}

public static class SemiFunc
{
    public static bool menuLevel;
    public static bool textInputActive;

    public static bool MenuLevel() { return menuLevel; }
    public static bool NoTextInputsActive() { return !textInputActive; }
    public static bool IsMasterClientOrSingleplayer() { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; }
}

public class MenuPage { }

public class MenuManager
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
}

public class GameDirector
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
}

public class InputManager
{
    public static InputManager instance;

    // The game's push/pull input: the mouse wheel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float KeyPullAndPush() { return Mouse.current.scroll.ReadValue().y; }
}
