using UnityEngine;

// Le MonoBehaviour unique, sur son propre GameObject, qui fait tourner les coroutines des scripts
public class CoroutineObject : MonoBehaviour
{
    private static CoroutineObject mInstance;
    public static CoroutineObject GetInstance()
    {
        // Made on the first call and reused after, so every coroutine shares this one host.
        if (mInstance == null)
        {
            mInstance = new GameObject("CoroutineObject").AddComponent<CoroutineObject>();
        }
        return mInstance;
    }
}
