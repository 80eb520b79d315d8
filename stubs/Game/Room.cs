// Stand-in for Valheim's Room: one room of a dungeon, part of a location.
using UnityEngine;

public partial class Room : MonoBehaviour
{
}
