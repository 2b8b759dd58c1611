// Stand-in for Lethal Company's world and scene types (Assembly-CSharp): entrances, the ship teleporter, the map
// screen, terminal-accessible objects, audio occlusion, interior culling and the sound manager. Fields and empty bodies.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding = true;
    public Transform entrancePoint;
}

public class ShipTeleporter : NetworkBehaviour
{
    public bool isInverseTeleporter;
    public int PressedTimes;

    public void PressTeleportButtonServerRpc()
    {
        PressedTimes++;
    }
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera mapCamera;
    public PlayerControllerB targetedPlayer;
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public GameObject mapRadarObject;

    private void Update()
    {
        mapRadarObject.transform.position = StartOfRound.Instance.mapScreen.mapCamera.transform.position;
    }
}

public class OccludeAudio : MonoBehaviour
{
    public AudioSource thisAudio;

    private void Update()
    {
        thisAudio.volume = 1f;
    }
}

public class AdjacentRoomCullingModified : MonoBehaviour
{
    public bool Ready;
    public Transform TargetOverride;
    protected object currentTile;
    protected bool dirty;

    public void SetToStartTile() { }

    protected void RefreshVisibility() { }
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance;
    public float earsRingingTimer;
    public bool alternateEarsRinging;

    private void Awake()
    {
        Instance = this;
    }
}
