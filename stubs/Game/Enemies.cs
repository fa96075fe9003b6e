// Stand-in for the host game's enemies, by the names the plugin looks up.
using UnityEngine;

public class Enemy : MonoBehaviour { }
