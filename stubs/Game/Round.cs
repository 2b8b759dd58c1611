// Stand-in for Lethal Company's round and level types (Assembly-CSharp): StartOfRound, RoundManager, TimeOfDay,
// GameNetworkManager, SelectableLevel and the spawn lists. Singletons are set in Awake as the game does. Patched
// methods do the plain part of their work: MoveGlobalTime advances time, SetNewProfitQuota raises the quota,
// SpawnScrapInLevel spawns round(count x scrapAmountMultiplier) items from the level's pool. RPCs record their arguments.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum LevelWeatherType
{
    None = -1,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class SpawnableMapObject
{
    public GameObject prefabToSpawn;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public string riskLevel;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public int minScrap = 8;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canDie = true;
    public bool destroyOnDeath;
    public int MaxCount = 1;
}

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public bool isScrap;
    public bool twoHanded;
    public string grabAnim;
    public GameObject spawnPrefab;
}

public class EndOfGameStats
{
    public int daysSpent;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public List<ulong> fullyLoadedPlayers = new List<ulong>();
    public bool mostRecentlyJoinedClient;
    public int livingPlayers;
    public bool allPlayersDead;
    public bool inShipPhase = true;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int randomMapSeed;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public Transform elevatorTransform;
    public Transform propsContainer;
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public ManualCameraRenderer mapScreen;
    public GameObject ragdollGrabbableObjectPrefab;
    public Camera spectateCamera;
    public Camera activeCamera;
    public bool overrideSpectateCamera;
    public readonly List<ulong> SyncAlreadyHeldObjectsRequests = new List<ulong>();

    private void Awake()
    {
        Instance = this;
    }

    public void StartGame()
    {
        inShipPhase = false;
    }

    public void ReviveDeadPlayers()
    {
        livingPlayers = 0;
        foreach (var player in allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled && !player.isPlayerDead) continue;
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.health = 100;
            livingPlayers++;
        }

        allPlayersDead = false;
    }

    public void OnPlayerConnectedClientRpc(ulong clientId, int connectedPlayers, ulong[] connectedPlayerIdsOrdered, int assignedPlayerObjectId, int serverMoneyAmount, int levelID, int profitQuota, int timeUntilDeadline, int quotaFulfilled, int randomSeed, bool isChallenge)
    {
        ClientPlayerList[clientId] = assignedPlayerObjectId;
        mostRecentlyJoinedClient = clientId == NetworkManager.Singleton.LocalClientId;
    }

    public void SyncAlreadyHeldObjectsServerRpc(int joiningClientId)
    {
        SyncAlreadyHeldObjectsRequests.Add((ulong)joiningClientId);
    }

    public void SwitchCamera(Camera newCamera)
    {
        activeCamera = newCamera;
    }

    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null) { }
    public void SetPlayerObjectExtrapolate(bool enable) { }
    public void RefreshPlayerVoicePlaybackObjects() { }
    public void UpdatePlayerVoiceEffects() { }
}

public class EnemyVent : MonoBehaviour
{
    public bool occupied;
    public float spawnTime;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public float scrapAmountMultiplier = 1f;
    public TimeOfDay timeScript;
    public List<int> enemySpawnTimes = new List<int>();
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public int minEnemiesToSpawn;
    public int minOutsideEnemiesToSpawn;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject mapPropsContainer;
    public DunGen.RuntimeDungeon dungeonGenerator;
    public readonly List<GrabbableObject> SpawnedScrap = new List<GrabbableObject>();

    private void Awake()
    {
        Instance = this;
    }

    public void SpawnScrapInLevel()
    {
        var pool = currentLevel.spawnableScrap;
        // The count is round(minScrap × scrapAmountMultiplier), for example 8 × 1.5 = 12. Items
        // are taken from the pool in order, ignoring rarity. The game instead draws a random count
        // in the level's scrap range and picks each item by rarity weight.
        var count = Mathf.RoundToInt(currentLevel.minScrap * scrapAmountMultiplier);
        for (var i = 0; i < count && pool.Count > 0; i++)
        {
            var item = pool[i % pool.Count].spawnableItem;
            var grabbable = new GameObject(item.itemName).AddComponent<GrabbableObject>();
            grabbable.itemProperties = item;
            SpawnedScrap.Add(grabbable);
        }
    }

    /// <summary>
    /// This is empty here, whereas the game plans the coming hour's enemy spawn times.
    /// </summary>
    public void PlotOutEnemiesForNextHour() { }

    public void BeginEnemySpawning() { }

    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsideEntrance = false)
    {
        foreach (var entrance in Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (entrance.entranceId == 0 && entrance.isEntranceToBuilding == getOutsideEntrance)
            {
                return getTeleportPosition && entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
            }
        }

        return Vector3.zero;
    }

    public void SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        // Here enemyNumber is ignored and a null enemyType throws. When enemyType is null, the
        // game instead takes the prefab from the level's Enemies list at enemyNumber.
        var enemy = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var networkObject = enemy.GetComponent<NetworkObject>();
        networkObject?.Spawn(true);
        var ai = enemy.GetComponent<EnemyAI>();
        if (ai != null) SpawnedEnemies.Add(ai);
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public float globalTime;
    public float currentDayTime;
    public float globalTimeSpeedMultiplier = 1f;
    public int profitQuota = 130;
    public int timesFulfilledQuota;
    public int daysUntilDeadline = 3;
    public int quotaIncrease = 200;
    public readonly List<int> SyncedQuotas = new List<int>();

    private void Awake()
    {
        Instance = this;
    }

    public void MoveGlobalTime()
    {
        // Time grows without limit and currentDayTime just copies globalTime. The game clamps
        // globalTime to the end of the day and converts it per planet.
        globalTime += Time.deltaTime * globalTimeSpeedMultiplier;
        currentDayTime = globalTime;
    }

    public void SetNewProfitQuota()
    {
        if (!IsServer) return;
        // This adds the fixed quotaIncrease, for example 130 + 200 = 330, and always passes an
        // overtime bonus of 0. The game's rise is randomized and grows with timesFulfilledQuota.
        timesFulfilledQuota++;
        profitQuota += quotaIncrease;
        SyncNewProfitQuotaClientRpc(profitQuota, 0, timesFulfilledQuota);
    }

    public void SyncNewProfitQuotaClientRpc(int newProfitQuota, int overtimeBonus, int fulfilledQuota)
    {
        profitQuota = newProfitQuota;
        timesFulfilledQuota = fulfilledQuota;
        SyncedQuotas.Add(newProfitQuota);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake()
    {
        Instance = this;
    }

    public void ResetSavedGameValues()
    {
        ES3.DeleteKey("GroupCredits", currentSaveFileName);
    }

    public void Disconnect()
    {
        localPlayerController = null;
    }
}
