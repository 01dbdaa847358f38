// Stand-in for the game's DungeonGenerator (assembly_valheim): lays out a dungeon's rooms from a seed taken from its
// zone and places them all in the same call, each a copy of a room prefab with its pieces.
using System.Collections.Generic;
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    public List<Room> m_availableRooms = new List<Room>();
    public int m_maxRooms = 6;
    public List<Room> m_placedRooms;

    private void Awake() => m_placedRooms = new List<Room>();

    // A dungeon whose object was just created in a loaded zone generates its rooms.
    private void Start() => Generate();

    public void Generate()
    {
        var random = new System.Random(ZoneSystem.GetZone(transform.position).GetHashCode());
        Vector3 pos = transform.position;
        for (int i = 0; i < m_maxRooms && m_availableRooms.Count > 0; i++)
        {
            Room room = m_availableRooms[random.Next(m_availableRooms.Count)];
            PlaceRoom(room, pos, Quaternion.Euler(0f, 90f * random.Next(4), 0f));
            pos += new Vector3(room.m_size.x, 0f, 0f);
        }
    }

    public void PlaceRoom(Room room, Vector3 pos, Quaternion rot)
    {
        GameObject placed = Instantiate(room.gameObject, pos, rot, transform);
        m_placedRooms.Add(placed.GetComponent<Room>());
    }
}
