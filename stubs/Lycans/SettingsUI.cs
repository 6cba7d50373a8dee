// Stand-in for the game's settings menu: present (active) while the player has it open.
using UnityEngine;

public class SettingsUI : MonoBehaviour
{
}
