// Stand-in of the Unity engine (the host, not rebuilt): only the members that the scripts call,
// with the engine's frame loop as one call, MonoBehaviour.RunFrame().
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object pMessage)
        {
            Console.WriteLine(pMessage);
        }

        public static void LogWarning(object pMessage)
        {
            Console.WriteLine("Warning: " + pMessage);
        }

        public static void LogError(object pMessage)
        {
            Console.Error.WriteLine("Error: " + pMessage);
        }
    }

    public class Object
    {
        public string name { get; set; }

        public static T Instantiate<T>(T pOriginal) where T : Object
        {
            // A shallow copy here, unlike Unity, which copies the whole object.
            return (T)pOriginal.MemberwiseClone();
        }

        // Comme le moteur : l'objet rend sa mémoire et ne peut plus servir
        public static void Destroy(Object pObject)
        {
            // Released at once here, while Unity waits until the end of the current frame.
            pObject?.Release();
        }

        protected virtual void Release()
        {
        }
    }

    public class GameObject : Object
    {
        public GameObject()
        {
        }

        public GameObject(string pName)
        {
            name = pName;
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            // The component is not attached to the GameObject here; it only copies its name.
            return new T { name = name };
        }
    }

    public class MonoBehaviour : Object
    {
        private static readonly List<Coroutine> sRunning = new List<Coroutine>();

        // Comme le moteur : la coroutine avance tout de suite jusqu'à son premier yield
        public Coroutine StartCoroutine(IEnumerator pRoutine)
        {
            Coroutine lCoroutine = new Coroutine(pRoutine);
            lCoroutine.Step();
            sRunning.Add(lCoroutine);
            return lCoroutine;
        }

        // Une frame du moteur : chaque coroutine dont l'attente a pris fin avance jusqu'à son prochain yield.
        // Rend false quand plus aucune coroutine ne tourne.
        public static bool RunFrame()
        {
            foreach (Coroutine lCoroutine in sRunning.ToList())
            {
                if (!lCoroutine.mDone && lCoroutine.IsReady())
                {
                    lCoroutine.Step();
                }
            }
            sRunning.RemoveAll(c => c.mDone);
            return sRunning.Count > 0;
        }
    }

    public class Coroutine
    {
        private readonly IEnumerator mRoutine;
        private object mWaitingFor;
        internal bool mDone;

        internal Coroutine(IEnumerator pRoutine)
        {
            mRoutine = pRoutine;
        }

        internal bool IsReady()
        {
            return mWaitingFor is Coroutine lCoroutine ? lCoroutine.mDone : !(mWaitingFor is AsyncOperation lOperation) || lOperation.isDone;
        }

        // Une exception est écrite dans le journal et n'arrête que cette coroutine
        internal void Step()
        {
            try
            {
                mDone = !mRoutine.MoveNext();
                mWaitingFor = mDone ? null : mRoutine.Current;
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                mDone = true;
            }
        }
    }

    public class AsyncOperation
    {
        private readonly Task mTask;

        internal AsyncOperation(Task pTask)
        {
            mTask = pTask;
        }

        public bool isDone
        {
            get { return mTask.IsCompleted; }
        }
    }

    public record struct Color(float r, float g, float b, float a);

    public record struct Vector2(float x, float y);

    public record struct Vector3(float x, float y, float z);

    public record struct Rect(float x, float y, float width, float height);

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D pTexture, Rect pRect, Vector2 pPivot)
        {
            // The texture, rect and pivot are ignored, and the sprite is empty.
            return new Sprite();
        }
    }

    public class Font : Object
    {
    }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices;
        public int[] triangles;
        public Vector3[] normals;
        public Vector2[] uv;
    }

    public static class Resources
    {
        // Un asset quand un fichier de ce chemin, quelle que soit son extension, se trouve sous Resources/ du dossier courant
        public static T Load<T>(string pPath) where T : Object, new()
        {
            string lFolder = Path.Combine("Resources", Path.GetDirectoryName(pPath));
            if (!Directory.Exists(lFolder) || Directory.GetFiles(lFolder, Path.GetFileName(pPath) + ".*").Length == 0)
            {
                return null;
            }
            return new T { name = Path.GetFileName(pPath) };
        }
    }

    // Un bundle est ici un fichier texte qui nomme ses assets, un nom par ligne
    public class AssetBundle : Object
    {
        private string[] mNames;

        public static AssetBundle LoadFromFile(string pPath)
        {
            return File.Exists(pPath) ? new AssetBundle { mNames = File.ReadAllLines(pPath) } : null;
        }

        public T LoadAsset<T>(string pName) where T : Object, new()
        {
            return mNames.Contains(pName) ? new T { name = pName } : null;
        }

        public T[] LoadAllAssets<T>() where T : Object, new()
        {
            return mNames.Select(n => new T { name = n }).ToArray();
        }

        /// <summary>
        /// Does nothing here, unlike Unity, which frees the bundle.
        /// </summary>
        public void Unload(bool pUnloadAllLoadedObjects)
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}

// Namespaces that the scripts name in a using and take nothing from
namespace UnityEngine.Events { }
namespace UnityEngine.SceneManagement { }
namespace UnityEngine.UI { }
namespace Windows { }
