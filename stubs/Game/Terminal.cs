// Stand-in for Lethal Company's terminal types (Assembly-CSharp): Terminal, TerminalNode, TerminalKeyword,
// CompatibleNoun, TerminalNodesList. TextPostProcess returns the text it is given; ParsePlayerSentence reads the
// words the player typed (the last textAdded characters of screenText) and finds a keyword's noun node or returns null;
// LoadNewNodeIfAffordable takes the node's itemCost from groupCredits when affordable.
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = string.Empty;
    public bool clearPreviousText;
    public int itemCost;
    public int buyRerouteToMoon = -1;
    public int displayPlanetInfo = -1;
    public bool isConfirmationNode;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public CompatibleNoun[] compatibleNouns;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;
    public int textAdded;
    public SelectableLevel[] moonsCatalogueList;
    public TerminalNodesList terminalNodes;
    public int groupCredits;
    public int numberOfItemsInDropship;
    public readonly List<int> SyncedCredits = new List<int>();

    private void Start()
    {
    }

    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        return modifiedDisplayText;
    }

    public TerminalNode ParsePlayerSentence()
    {
        var typed = screenText.text.Substring(screenText.text.Length - textAdded);
        var words = typed.Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        foreach (var keyword in terminalNodes.allKeywords)
        {
            if (keyword.word != words[0]) continue;
            if (words.Length == 1) return null;
            foreach (var noun in keyword.compatibleNouns ?? new CompatibleNoun[0])
            {
                if (noun.noun != null && noun.noun.word == words[1]) return noun.result;
            }
        }

        return null;
    }

    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (node.itemCost > groupCredits) return;
        groupCredits -= node.itemCost;
    }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        SyncedCredits.Add(newGroupCredits);
    }
}
