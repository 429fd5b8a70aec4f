// Stand-in for the game's player, containers, wards and respawn (global types of its assembly).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour {
    public enum MessageType { Center = 2 }
}

public class InventoryGui : MonoBehaviour { }

public class Humanoid : MonoBehaviour {
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid {
    public static Player m_localPlayer;
    public float m_maxInteractDistance = 5f;
    public bool IsOwner() => true;
    public bool IsDead() => false;
    public bool IsTeleporting() => false;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => Console.WriteLine("[Message] " + msg);
}

public class Container : MonoBehaviour {
    public Inventory m_inventory = new Inventory("Chest", null, 5, 2);
    public bool m_inUse;
    public Inventory GetInventory() => m_inventory;
}

public class ZNetView : MonoBehaviour {
    public bool IsValid() => this;
}

/// <summary>A ward: no one builds or takes within its radius.</summary>
public class PrivateArea : MonoBehaviour {
    public float m_radius = 32f;
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
        => !FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).Any(area => Vector3.Distance(area.transform.position, point) <= area.m_radius + radius);
}

public class Game : MonoBehaviour {
    public static int m_worldLevel;

    /// <summary>Spawns the local player when there is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRespawn(float dt) {
        if (!Player.m_localPlayer) Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
    }
}
