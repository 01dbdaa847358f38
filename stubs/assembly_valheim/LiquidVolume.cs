// Stand-in for the game's LiquidVolume (assembly_valheim): a tar pit's surface, its mesh built by a
// builder thread from ground rays held in native arrays that are made on its first frame.
using System.Threading;
using Unity.Collections;
using UnityEngine;

public class LiquidVolume : MonoBehaviour
{
    public int m_width = 8;
    private bool m_stopThread;
    private Thread m_builder;
    private Mesh m_mesh;
    private NativeArray<RaycastHit> m_raycastResults;
    private NativeArray<RaycastCommand> m_raycastCommands;

    private void Awake()
    {
        m_mesh = new Mesh();
        m_builder = new Thread(UpdateThread) { IsBackground = true };
        m_builder.Start();
    }

    private void Start()
    {
        m_raycastResults = new NativeArray<RaycastHit>(m_width * m_width, Allocator.Persistent);
        m_raycastCommands = new NativeArray<RaycastCommand>(m_width * m_width, Allocator.Persistent);
    }

    private void UpdateThread()
    {
        while (!m_stopThread) Thread.Sleep(1);
    }

    // Disposes the arrays whether or not they were made.
    private void OnDestroy()
    {
        m_stopThread = true;
        m_builder.Join();
        Object.Destroy(m_mesh);
        m_raycastResults.Dispose();
        m_raycastCommands.Dispose();
    }
}
