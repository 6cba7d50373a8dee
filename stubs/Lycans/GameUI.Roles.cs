// Stand-in for the game's GameUI (continued): the screen's own texts, which the game's scene holds, exist
// from the start (the role line, the spectated player's name, the action prompt's key hint).
using TMPro;
using UnityEngine;

public partial class GameUI
{
    private void Awake()
    {
        if (roleText == null) roleText = Text("RoleText");
        if (spectatedUsername == null) spectatedUsername = Text("SpectatedUsername");
        if (actionShortcut == null) actionShortcut = Text("ActionShortcut").gameObject.AddComponent<ActionShortcut>();
    }

    private TextMeshProUGUI Text(string name)
    {
        var text = new GameObject(name);
        text.transform.SetParent(transform, false);
        return text.AddComponent<TextMeshProUGUI>();
    }
}
