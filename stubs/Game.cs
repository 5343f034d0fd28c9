// Stand-in for the game the plug-in is loaded into: the players, the network manager, the quick
// menu and the suits that can be unlocked and worn. Only the fields the plug-in reads and the host
// sets; nothing is networked.
using System.Collections.Generic;
using GameNetcodeStuff;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkVariable<T>
    {
        public T Value { get; set; }
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public CharacterController thisController;
        public Camera gameplayCamera;
        public QuickMenuManager quickMenuManager;
        public bool isCrouching;
        public bool isClimbingLadder;
        public bool isTypingChat;
        public bool inTerminalMenu;
    }
}

public class GameNetworkManager
{
    public static GameNetworkManager Instance { get; set; }

    public PlayerControllerB localPlayerController;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class StartOfRound
{
    public static StartOfRound Instance { get; set; }

    public UnlockablesList unlockablesList = new UnlockablesList();
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableItem
{
    public string unlockableName;
}

public class UnlockableSuit : MonoBehaviour
{
    public NetworkVariable<int> syncedSuitID = new NetworkVariable<int>();

    /// <summary>Puts the unlockable suit of that ID on the player.</summary>
    public static void SwitchSuitForPlayer(PlayerControllerB player, int suitID)
    {
        ModelReplacementAPI.SuitChanged(player, StartOfRound.Instance.unlockablesList.unlockables[suitID].unlockableName);
    }
}
