// Stand-in for Lethal Company's world and scene types (Assembly-CSharp): entrances, the ship teleporter, the map
// screen, terminal-accessible objects, audio occlusion, interior culling and the sound manager. Fields and empty bodies;
// the map screen's updateMapTarget coroutine picks the radar target whose player is controlled.
using System.Collections;
using System.Collections.Generic;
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

    /// <summary>
    /// Only counted locally in this stub; the game's ServerRpc is sent from the calling client to
    /// the server.
    /// </summary>
    public void PressTeleportButtonServerRpc()
    {
        PressedTimes++;
    }
}

public class TransformAndName
{
    public Transform transform;
}

public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera mapCamera;
    public PlayerControllerB targetedPlayer;
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    public int targetTransformIndex;

    // Next frame, targets radar target setRadarTargetIndex, or the next one after it whose player is controlled.
    public IEnumerator updateMapTarget(int setRadarTargetIndex, bool calledFromRPC = true)
    {
        yield return null;
        for (var i = 0; i < radarTargets.Count; i++)
        {
            var index = (setRadarTargetIndex + i) % radarTargets.Count;
            var player = radarTargets[index].transform.GetComponent<PlayerControllerB>();
            if (!player.isPlayerControlled) continue;
            targetTransformIndex = index;
            targetedPlayer = player;
            yield break;
        }
    }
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
