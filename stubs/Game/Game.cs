/*
 * Stand-in for the game's own assembly (assembly_valheim): only the types and members that the
 * plugin reads, in the global namespace as the game has them. It is not the build the plugin's
 * fingerprints were taken from, so every installer skips on it.
 */
using UnityEngine;

public class Character : MonoBehaviour
{
    public GameObject m_visual;
    public CapsuleCollider m_collider;
}

/// <summary>
/// A terrain tile. m_doLateUpdate is non-zero while a rebuild is pending.
/// </summary>
public class Heightmap : MonoBehaviour
{
    public int m_doLateUpdate;
    public int m_width;
    public float m_scale;
    public Mesh m_collisionMesh;
    public Mesh m_renderMesh;

    /// <summary>
    /// Rebuilds the tile's meshes; the stand-in has none to build.
    /// </summary>
    public void Regenerate() { }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public bool m_teleporting;

    public bool IsTeleporting()
    {
        return m_teleporting;
    }
}

public class ZNet : MonoBehaviour
{
    public static bool IsSinglePlayer { get; set; }
}
