// Stand-in for Valheim's Piece: a built piece (wall, floor, chest...). All live pieces are listed so
// the game can find those near a point (GetAllPiecesInRadius).
using System.Collections.Generic;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";

    private void Awake()
    {
        if (m_name.Length == 0) m_name = "$piece_" + gameObject.name.Replace("(Clone)", "");
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        float r2 = radius * radius;
        foreach (Piece piece in s_allPieces)
            if (piece != null && (piece.transform.position - p).sqrMagnitude < r2) pieces.Add(piece);
    }
}
