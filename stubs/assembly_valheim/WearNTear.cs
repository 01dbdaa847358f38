// Stand-in for the game's WearNTear (assembly_valheim): a building piece whose support is worked out
// each frame from the colliders it rests on and stands beside (what the physics overlap would find).
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_maxSupport = 100f;
    public float m_supportLoss = 10f;
    public float m_support;
    // The piece it rests on most; null on the ground.
    public WearNTear m_supporter;
    public Collider[] m_colliders;
    public List<Collider> m_below = new List<Collider>();
    public List<Collider> m_beside = new List<Collider>();

    private void Awake() => m_colliders = GetComponentsInChildren<Collider>();

    private void Update() => UpdateSupport();

    // Ground (a collider of no piece) below gives full support; a piece below its support less the
    // loss, a piece beside less twice the loss.
    private void UpdateSupport()
    {
        float best = 0f;
        Collider bestCollider = null;
        foreach (Collider c in m_below)
        {
            if (m_colliders.Contains(c)) continue;
            WearNTear piece = c.GetComponentInParent<WearNTear>();
            float support = piece == null ? m_maxSupport : piece.m_support - m_supportLoss;
            if (support > best)
            {
                best = support;
                bestCollider = c;
            }
        }
        foreach (Collider c in m_beside)
        {
            if (m_colliders.Contains(c)) continue;
            WearNTear piece = c.GetComponentInParent<WearNTear>();
            if (piece != null && piece.m_support - 2f * m_supportLoss > best)
            {
                best = piece.m_support - 2f * m_supportLoss;
                bestCollider = c;
            }
        }
        m_support = best;
        m_supporter = bestCollider != null ? bestCollider.GetComponentInParent<WearNTear>() : null;
    }
}
