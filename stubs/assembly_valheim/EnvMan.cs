// Stand-in for the game's EnvMan (assembly_valheim): the environment manager, here only its sun.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public Light m_dirLight;

    private void Awake()
    {
        instance = this;
    }
}
