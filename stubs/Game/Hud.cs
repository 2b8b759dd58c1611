// Stand-in for Lethal Company's HUD types (Assembly-CSharp): HUDManager and ScanNodeProperties. AttemptScanNode puts
// a node into scanNodes under a HUD element; DisplayTip records what it shows; the RPC records its request.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange = 5;
    public int maxRange = 80;
    public bool requiresLineOfSight = true;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public Dictionary<RectTransform, ScanNodeProperties> scanNodes = new Dictionary<RectTransform, ScanNodeProperties>();
    public Image[] itemSlotIcons = new Image[4];
    public Image[] itemSlotIconFrames = new Image[4];
    public Image holdInteractionFillAmount;
    public CanvasGroup holdInteractionCanvasGroup;
    public GameObject HUDContainer;
    public Transform SpectateBoxesContainer;
    public TextMeshProUGUI spectatingPlayerText;
    public TMP_InputField chatTextField;
    public Animator gameOverAnimator;
    public Animator gasHelmetAnimator;
    public Behaviour audioListenerLowPass;
    public float cadaverFilter;
    public readonly List<string> ShownTips = new List<string>();
    public int SyncAllPlayerLevelsRequests;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
    }

    public void AssignNewNodes(PlayerControllerB playerScript)
    {
    }

    public void AttemptScanNode(ScanNodeProperties node, int i, PlayerControllerB playerScript)
    {
        if (scanNodes.ContainsValue(node)) return;
        var element = new GameObject("ScanElement").AddComponent<RectTransform>();
        scanNodes[element] = node;
    }

    /// <summary>
    /// isWarning, useSave and prefsKey are ignored here, and every call is recorded. In the game,
    /// useSave with prefsKey keeps a tip from being shown again.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        ShownTips.Add(headerText + ": " + bodyText);
    }

    // Sends the typed text to chat (recorded in SentChat) and clears the field.
    public void SubmitChat_performed()
    {
        if (chatTextField.text.Length > 0) SentChat.Add(chatTextField.text);
        chatTextField.text = string.Empty;
    }

    // Stand-in record of the chat messages sent (there is no server to receive them).
    public readonly List<string> SentChat = new List<string>();

    public void SyncAllPlayerLevelsServerRpc()
    {
        SyncAllPlayerLevelsRequests++;
    }

    public void RemoveSpectateUI() { }
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }
    public void SetCracksOnVisor(float amount) { }
    public void HideHUD(bool hide) { }
}
