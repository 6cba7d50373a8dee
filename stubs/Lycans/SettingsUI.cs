// Stand-in for the game's settings menu: present (active) while the player has it open.
using UnityEngine;
using UnityEngine.UI;

public partial class SettingsUI : MonoBehaviour
{
    public Slider ambienceVol;
    public Slider sfxVol;

    private void Start() => On.SettingsUI.Run_Start(this, self => { });
}
