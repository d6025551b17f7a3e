// Stand-in for the game's beacon, random spawn, cart, fireplace, sign, item stand, bed and tombstone components (own code, written from the plug-in's callers).
using UnityEngine;

public class Beacon : MonoBehaviour
{
    public float m_range = 20f;
}

public class RandomSpawn : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
    public float m_baseMass = 20f;
    public float m_spring = 5000f;
    public float m_springDamping = 1000f;
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
}

public class Sign : MonoBehaviour
{
}

public class ItemStand : MonoBehaviour
{
}

public class Bed : MonoBehaviour
{
}

public class TombStone : MonoBehaviour
{
}
