/*
 * Gathers every media URL the app needs from the data nodes, styles, config and landmark lists,
 * downloads missing or forced files into a local Media folder, then indexes that folder so getters
 * can map URLs and ids to files on disk. Setup drives the flow. DownloadAllMedia builds a
 * deduplicated URL set and hands it to Downloading, which runs up to ten DownloadFile coroutines
 * at once. Each download writes to a ".tmp" file; only after all have finished are the good ones
 * copied to their final names. LoadLocalMedia then fills the lookup map that GetTexture, GetMesh,
 * GetFont and the other getters read. MediaType is a separate helper that sniffs a MIME type from
 * a file's leading bytes.
 */
using HtmlAgilityPack;
using SimpleJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Windows;
using static UnityEngine.Networking.UnityWebRequest;

public class MediaManager
{
    private const string pritetroDefaultPath = "https://media.example/AppPritetro/Pritetro_Projets/Pritetro_Default";
    public string MediaFolder { get; private set; }
    /// <summary>
    /// Built by LoadLocalMedia, which stores several keys per file that all point to the same disk
    /// path. Setup creates it, so GetMesh, GetFont and GetGameObjectFromAssetBundle, which read it
    /// without a null check, need Setup to have run first.
    /// </summary>
    private Dictionary<string, string> mLocalUrlById;

    // JSON files
    private const string cIdKey = "id";

    private const string cUrlKey = "url";

    private static MediaManager mInstance;
    /// <summary>
    /// Lazily creates the single instance on the first call; later calls return that same object.
    /// </summary>
    public static MediaManager GetInstance()
    {
        if (mInstance == null)
        {
            mInstance = new MediaManager();
        }
        return mInstance;
    }

    /// <summary>
    /// Number of DownloadFile coroutines still running. Every exit path of DownloadFile decrements
    /// it; if one did not, Downloading's wait loops would never end.
    /// </summary>
    private int m_DownloadCount = 0;
    /// <summary>
    /// Files handled so far, finished or skipped, used only for the progress text.
    /// </summary>
    private int m_DownloadFinish = 0;
    private bool m_GenerateThumbnail = false;
    /// <summary>
    /// URLs of images that should be converted and resized after download. Rebuilt on each
    /// DownloadAllMedia run.
    /// </summary>
    private List<string> urlsToResize = new List<string>();
    /// <summary>
    /// ".tmp" paths whose download or conversion failed. Downloading deletes these without copying
    /// them to their final name.
    /// </summary>
    private readonly List<string> m_FilesToDelete = new List<string>();
    /// <summary>
    /// Chooses the Media folder root: the current directory, or its parent in production, or two
    /// levels above the registry's AppPath value when the twin module is active. CreateDirectory
    /// does nothing if the folder already exists.
    /// </summary>
    private MediaManager()
    {
        string path = Directory.GetCurrentDirectory();
        // Si nous somme en prod, alors le répertoire courant est le répertoire ou le launcher se trouve 
        if (UtilsProd.IsProduction())
        {
            path = Directory.GetParent(Directory.GetCurrentDirectory()).FullName;

            // Si nous sommes en twin, la version est sous le dossier principale
            if (Config.GetModuleActivation("TwinAppModule", false))
            {
                path = Directory.GetParent(Directory.GetParent((string)Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Evlarel\\Pritetro").GetValue("AppPath")).FullName).FullName;
            }
        }
        MediaFolder = Path.Combine(path, "Media");
        Directory.CreateDirectory(MediaFolder);
    }

    /// <summary>
    /// The order matters: a fresh map, then the thumbnail flag that Downloading and DownloadFile
    /// read, then all downloads, and only then the folder index, so newly finished files are
    /// included.
    /// </summary>
    public IEnumerator Setup()
    {

        mLocalUrlById = new Dictionary<string, string>();
        LoadingManager.SetInfo("Téléchargements des nouvelles données ...");
        m_GenerateThumbnail = Config.GetModuleActivation("Thumbnails", false);
        Stopwatch lTime = new Stopwatch();
        lTime.Start();
        yield return CoroutineObject.GetInstance().StartCoroutine(DownloadAllMedia());
        lTime.Stop();
        UnityEngine.Debug.Log("Téléchargement des médias ! " + lTime.ElapsedMilliseconds + "ms");
        LoadLocalMedia();
    }

    /// <summary>
    /// Collects URLs into a HashSet so a file referenced by several nodes is downloaded once.
    /// Sources are the landmark files, node "images", "medias", "video" and "pdf" fields, style
    /// values starting with "http", and Config URLs. It then drops URLs that end in a folder and
    /// starts Downloading.
    /// </summary>
    public IEnumerator DownloadAllMedia()
    {
        Stopwatch time = new Stopwatch();
        time.Start();

        HashSet<string> forceURLs = new HashSet<string>();
        HashSet<string> allMediaURLs = new HashSet<string>();
        Dictionary<string, DataNode> urlsNodes = new Dictionary<string, DataNode>();

        allMediaURLs.UnionWith(GetLandmarksFiles());

        urlsToResize = new List<string>();
        UnityEngine.Debug.Log(time.ElapsedMilliseconds + " : download all media");

        foreach (DataNode data in DataManager.GetInstance().GetAllNode())
        {
            if (data.ContentNode != null && data.ContentNode["images"] != null)
            {
                for (int j = 0; j < data.ContentNode["images"].Count; j++)
                {
                    string url = ((string)data.ContentNode["images"][j]).Replace("http:", "https:");
                    allMediaURLs.Add(url);
                    urlsToResize.Add(url);
                    // The last node seen for a URL wins; this map is used only to name the node in
                    // the broken-URL report.
                    urlsNodes[url] = data;
                }
            }
            if (data.ContentNode != null && data.ContentNode["medias"] != null)
            {
                for (int j = 0; j < data.ContentNode["medias"].Count; j++)
                {
                    string url = data.ContentNode["medias"][j][cUrlKey];
                    if (!string.IsNullOrEmpty(url))
                    {
                        string urlhttp = url.Replace("http:", "https:");
                        // A media entry with "update" set true is re-downloaded even when its file
                        // already exists on disk.
                        if (data.ContentNode["medias"][j]["update"].AsBool)
                        {
                            forceURLs.Add(urlhttp);
                        }
                        allMediaURLs.Add(urlhttp);
                        urlsNodes[urlhttp] = data;

                        // Only media whose URL contains an image extension, in any letter case, is
                        // queued for resizing; videos and other files are downloaded as they are.
                        if (urlhttp.ToLower().Contains(".jpg") || urlhttp.ToLower().Contains(".jpeg") || urlhttp.ToLower().Contains(".png") || urlhttp.ToLower().Contains(".bmp"))
                        {
                            urlsToResize.Add(urlhttp);
                        }
                    }
                }
            }
            if (data.ContentNode != null && data.ContentNode["video"] != null)
            {
                string urlhttp = ((string)data.ContentNode["video"]).Replace("http:", "https:");
                allMediaURLs.Add(urlhttp);
                urlsNodes[urlhttp] = data;
            }
            if (data.ContentNode != null && !string.IsNullOrEmpty(data.ContentNode["pdf"]))
            {
                string urlhttp = ((string)data.ContentNode["pdf"]).Replace("http:", "https:");
                allMediaURLs.Add(urlhttp);
                urlsNodes[urlhttp] = data;
            }
        }

        UnityEngine.Debug.Log(time.ElapsedMilliseconds + " : end download  all");

        List<Style> styles = Style.GetAllStyles();
        for (int i = 0; i < styles.Count; i++)
        {
            List<string> values = styles[i].GetAllValues();
            for (int j = 0; j < values.Count; j++)
            {
                if (values[j].StartsWith("http"))
                {
                    string urlhttp = values[j].Replace("http:", "https:");
                    allMediaURLs.Add(urlhttp);
                }

            }
        }

        allMediaURLs.UnionWith(Config.GetURLs());

        UnityEngine.Debug.Log(time.ElapsedMilliseconds + " : end download  all 2");


        string brokenUrls = "";
        foreach (var url in allMediaURLs)
        {
            if (Path.GetFileName(url) == "")
            {
                if (urlsNodes.ContainsKey(url))
                {
                    var node = urlsNodes[url];
                    brokenUrls += "Cette url est associée à un chemin vide: « " + url + " ». Le nœud associé a pour identifiant: « " + node.Id + " » et pour nom « " + node.Name + " ».\n";
                }
                else
                {
                    brokenUrls += "Cette url est associée à un chemin vide: « " + url + " ».\n";
                }
            }
        }
        // A URL such as ".../folder/" has an empty file name and is removed here, after its report
        // line was built in the loop above.
        int numberOfRemovedUrl = allMediaURLs.RemoveWhere((string url) => Path.GetFileName(url) == "");
        if (numberOfRemovedUrl > 0)
        {
            UnityEngine.Debug.LogError(String.Format("MediaManager.DownloadAllMedia : présence de {0} url(s)", numberOfRemovedUrl) +
                "pointant vers un dossier au lieu de pointer vers un ficher.\n" + brokenUrls);
        }
        yield return CoroutineObject.GetInstance().StartCoroutine(Downloading(allMediaURLs.ToList(), forceURLs.ToList()));
    }

    /// <summary>
    /// Flattens a URL into one file name that stays unique across folders, for example
    /// "x/y/a%20b.png" (after the scheme) becomes "x#!y#!a_20b.png".
    /// </summary>
    private string BuildUniqueFileNameFromUrl(string url)
    {
        return url.Replace("https://", "").Replace("http://", "").Replace("%", "_").Replace("/", "#!");

    }
    private string RebuildUrlFromUniqueFileName(string filenameOnDisk)
    {
        return "https://" + filenameOnDisk.Replace("#!", "/").Replace("_", "%");

    }

    // On lance les telechargements
    private IEnumerator Downloading(List<string> urls, List<string> forceUrls)
    {
        m_FilesToDelete.Clear();
        m_DownloadFinish = 0;
        m_DownloadCount = 0;
        // At most this many DownloadFile coroutines run at once; the loop below waits a frame
        // while all slots are taken.
        int parallelDownloadCount = 10;

        int thumbnailCount = 0;

        LoadingManager.isDownloading = true;
        var watch = new Stopwatch();
        watch.Start();
        for (int i = 0; i < urls.Count; i++)
        {
            while (m_DownloadCount >= parallelDownloadCount)
            {
                // The "00 %" format multiplies by 100, so 37 of 100 files finished shows "37 %".
                LoadingManager.SetInfo("Téléchargement des fichiers : " + ((float)m_DownloadFinish / urls.Count).ToString("00 %") + "\n(" + m_DownloadFinish + "/" + urls.Count + " fichiers)");
                yield return null;
            }
            // The older naming scheme used only the last URL segment with "%" replaced by "_". A
            // file already stored under that name counts as downloaded.
            string lOldPath = Path.Combine(MediaFolder, Path.GetFileName(urls[i])).Replace("%", "_");
            string lPath = Path.Combine(MediaFolder, BuildUniqueFileNameFromUrl(urls[i]));
            // Drops the query string so the same file reached with different queries maps to one
            // path.
            if (lPath.Contains('?'))
            {
                lPath = lPath.Substring(0, lPath.IndexOf('?'));
            }
            // Downloads land in the ".tmp" file so that a partial or failed download never takes
            // the final name.
            string lTempPath = lPath + ".tmp";

            // A URL is downloaded when its final file is missing or it is forced, and only if it
            // starts with "http" or "file". Any other case falls through to the thumbnail step on
            // the existing path.
            if (!File.Exists(lPath) || forceUrls.Contains(urls[i]))
            {
                if (urls[i].StartsWith("http") || urls[i].StartsWith("file"))
                {

                    if (!File.Exists(lOldPath))
                    {
                        // Téléchargement des fichiers en parallele
                        CoroutineObject.GetInstance().StartCoroutine(DownloadFile(urls[i], lTempPath, urlsToResize.Contains(urls[i])));
                        m_DownloadCount++;
                    }
                    else
                    {
                        // Check si mippmap sinon on le génère et on l'ajoute au cache
                        if (urlsToResize.Contains(urls[i]) && m_GenerateThumbnail)
                        {
                            // On Convertit l'image
                            if (GenerateThumbnails(lOldPath))
                                thumbnailCount++;

                            // Toute les 20 thumbnails crée, on met le process en pause 1 game frame
                            if (thumbnailCount % 20 == 0)
                            {
                                // The pause happens whenever the running count is a multiple of 20
                                // after this image. That includes 0 while no thumbnail has been
                                // created yet, so already-thumbnailed images each cost one frame.
                                yield return null;
                            }
                        }
                        m_DownloadFinish++;
                    }

                    continue;
                }
            }

            // Check si mippmap sinon on le génère et on l'ajoute au cache
            if (urlsToResize.Contains(urls[i]) && m_GenerateThumbnail)
            {
                // On Convertit l'image
                if (GenerateThumbnails(lPath))
                    thumbnailCount++;

                // Toute les 20 thumbnails crée, on met le process en pause 1 game frame
                if (thumbnailCount % 20 == 0)
                {
                    yield return null;
                }
            }
            // Files that need no download still advance the progress count, so the percentage
            // reaches the total.
            m_DownloadFinish++;

        }

        // Waits for the last in-flight downloads so that every ".tmp" file is complete before the
        // copy step below.
        while (m_DownloadCount > 0)
        {
            LoadingManager.SetInfo("Téléchargement des fichiers : " + ((float)m_DownloadFinish / urls.Count).ToString("00 %") + "\n(" + m_DownloadFinish + "/" + urls.Count + " fichiers)");
            yield return null;
        }

        // Promotion step: each complete ".tmp" file not flagged as failed overwrites the final
        // file. The ".tmp" is then deleted whether it was copied or not, and a failed delete is
        // only logged.
        for (int i = 0; i < urls.Count; i++)
        {
            string lPath = Path.Combine(MediaFolder, BuildUniqueFileNameFromUrl(urls[i]));
            if (lPath.Contains('?'))
            {
                lPath = lPath.Substring(0, lPath.IndexOf('?'));
            }
            if (File.Exists(lPath + ".tmp"))
            {
                if (!m_FilesToDelete.Contains(lPath + ".tmp"))
                    File.Copy(lPath + ".tmp", lPath, true);
                try
                {
                    File.Delete(lPath + ".tmp");
                }
                catch (Exception err)
                {
                    UnityEngine.Debug.LogError("La suppression de ce fichier à échouée : " + lPath + ".tmp" + " ===> " + err.Message);
                }
            }

            // Handles one URL per frame so a long list does not freeze the loading screen.
            yield return null;
        }
        LoadingManager.isDownloading = false;
    }

    /// <summary>
    /// The path is the ".tmp" target. If that file is already there, the download is skipped and
    /// only the conversion step runs. On every path the running count drops by one and the finished
    /// count rises by one.
    /// </summary>
    private IEnumerator DownloadFile(string url, string path, bool resize = false)
    {
        // Removes line breaks that may be embedded in URL-derived names before the path is used on
        // disk.
        path = path.Replace("\r\n", "");
        path = path.Replace("\r", "");
        path = path.Replace("\n", "");
        if (!File.Exists(path))
        {
            UnityWebRequest request = new UnityWebRequest(url);
            try
            {
                // DownloadHandlerFile writes the response straight to the path. An
                // ArgumentException here flags the file and frees the slot before leaving.
                request.downloadHandler = new DownloadHandlerFile(path);
            }
            catch (ArgumentException e)
            {
                m_FilesToDelete.Add(path);
                string error = "Erreur du chargement de l’image: « " + url + " » erreur: « " + e.ToString() + " ».";
                UnityEngine.Debug.LogWarning(error);
                m_DownloadCount--;
                m_DownloadFinish++;
                UnityEngine.Debug.LogError(error);
                yield break;
            }
            yield return request.SendWebRequest();
            // A failed request still leaves the slot accounting below intact; the flagged ".tmp"
            // is later deleted instead of promoted.
            if (request.result != Result.Success)
            {
                m_FilesToDelete.Add(path);
                UnityEngine.Debug.LogWarning("Erreur du chargement de l’image: « " + url + " » erreur: « " + request.error.ToString() + " ».");
            }
            else
            {
                // Check si mippmap sinon on le génère et on l'ajoute au cache
                try
                {
                    if (resize)
                    {
                        // A conversion exception flags the ".tmp" so a broken image is not
                        // promoted to its final name.
                        ConvertAndResizeImage(path, urlsToResize.Contains(url));
                        if (m_GenerateThumbnail)
                        {
                            GenerateThumbnails(path);
                        }
                    }
                }
                catch
                {
                    m_FilesToDelete.Add(path);
                }
            }
            m_DownloadCount--;
            m_DownloadFinish++;
        }
        else
        {
            // Check si mippmap sinon on le génère et on l'ajoute au cache
            try
            {
                if (resize)
                {
                    ConvertAndResizeImage(path, urlsToResize.Contains(url));
                    if (m_GenerateThumbnail)
                    {
                        GenerateThumbnails(path);
                    }
                }
            }
            catch
            {
                m_FilesToDelete.Add(path);
            }
            m_DownloadCount--;
            m_DownloadFinish++;
        }
    }

    private void ConvertAndResizeImage(string lPath, bool resize)
    {
        // The path still ends in ".tmp", so the extension check uses the name without it, for
        // example "a.png.tmp" is checked as "a.png".
        string lName = WithoutTmp(lPath).ToLower();
        if (lName.EndsWith("jpg") || lName.EndsWith("jpeg") || lName.EndsWith("png") || lName.EndsWith("bmp"))
        {
            // Files whose path contains "landmarknames" are never converted.
            if (!lPath.ToLower().Contains("landmarknames"))
            {
                try
                {
                    // The image is converted in place, bounded by 2048 by 2048, before it is
                    // promoted.
                    TexturesUtils.ConvertImage(lPath, 2048, 2048, resize);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("Error when convert : " + e.GetType() + " : " + e.Message + "\nStackTrace : " + e.StackTrace);
                    m_FilesToDelete.Add(lPath);
                }
            }
        }
    }

    // Le chemin du fichier téléchargé dont pPath est le ".tmp"
    private static string WithoutTmp(string pPath)
    {
        // Strips exactly the four characters of ".tmp": "a.png.tmp" becomes "a.png", and any other
        // path is returned unchanged.
        return pPath.EndsWith(".tmp") ? pPath.Substring(0, pPath.Length - 4) : pPath;
    }

    /// <summary>
    /// Returns true only when a new 210 by 138 thumbnail was written; an existing thumbnail is
    /// kept. The thumbnail is named after the final file, while its pixels are read from the given
    /// path, which may still be the ".tmp".
    /// </summary>
    private bool GenerateThumbnails(string pOriginalPath)
    {
        string newPath = ThumbnailPathFromOriginalPath(WithoutTmp(pOriginalPath));
        if (!File.Exists(newPath))
        {
            int w = 210;
            int h = 138;
            TexturesUtils.GenerateThumbnail(pOriginalPath, newPath, w, h);
            return true;
        }
        return false;
    }

    // Local files getter
    private void LoadLocalMedia()
    {
        // Registers three keys for each file: its full path, its file name, and a short key. The
        // short key is the URL's last segment without extension, with "%" as "_". For example
        // "x#!y#!a_20b.png" gives the short key "a_20b", which matches what GetTextureFilePath and
        // GetFile look up.
        foreach (string path in Directory.GetFiles(MediaFolder))
        {
            string filename = Path.GetFileName(path);
            // The guard checks only the full-path key. The two other keys use the indexer, so a
            // later file with the same short key replaces an earlier one.
            if (!mLocalUrlById.ContainsKey(Path.Combine(MediaFolder, filename)))
            {
                mLocalUrlById.Add(Path.Combine(MediaFolder, filename), path);
                mLocalUrlById[filename] = path;
                mLocalUrlById[Path.GetFileNameWithoutExtension(RebuildUrlFromUniqueFileName(filename)).Replace("%", "_")] = path;
            }
        }
    }

    private void LoadMedia(JSONNode pNode)
    {
        if (pNode[cIdKey] != null && pNode[cUrlKey] != null)
        {
            // Dictionary.Add throws if the id is already present.
            mLocalUrlById.Add(pNode[cIdKey], pNode[cUrlKey]);
        }
    }

    // Landmarks getter
    private List<string> GetLandmarksFiles()
    {
        // Each department in the config adds two URLs, a landmark texture and a landmark info
        // file, under the landmark folder URL.
        List<string> lTab = new List<string>();

        string[] departements = Config.Modules.GetDptLandmarks();

        string url = "https://media.example/AppPritetro/Pritetro_Projets/fullLandmark_v2/";

        for (int i = 0; i < departements.Length; i++)
        {
            lTab.Add(Path.Combine(url, departements[i] + "_landmarks_texture.png"));
            lTab.Add(Path.Combine(url, departements[i] + "_landmarks_infos.json"));
        }

        return lTab;
    }



    // Media getters
    public Sprite GetSprite(string url, FilterMode filter = FilterMode.Trilinear, TextureWrapMode wrap = TextureWrapMode.Clamp)
    {
        Texture2D texture = GetTexture(url, filter, wrap);
        if (texture == null)
        {
            return null;
        }

        // The sprite covers the whole texture with a centred pivot and takes the texture's name.
        Sprite lSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        lSprite.name = texture.name;
        return lSprite;
    }

    /// <summary>
    /// Reads a binary mesh: four Int32 counts (vertices, triangle indices, normals, UVs), then the
    /// raw float or int data for each in that order. For example, with 3 vertices it reads 36
    /// bytes, which become 9 floats and 3 Vector3 values.
    /// </summary>
    private Mesh Deserialize(string file)
    {
        FileStream fileStream = new FileStream(file, FileMode.Open);
        BinaryReader reader = new BinaryReader(fileStream);
        int vl = reader.ReadInt32();
        int tl = reader.ReadInt32();
        int nl = reader.ReadInt32();
        int ml = reader.ReadInt32();
        Vector3[] v = new Vector3[vl];
        int[] t = new int[tl];
        Vector3[] n = new Vector3[nl];
        Vector2[] u = new Vector2[ml];

        byte[] bv = reader.ReadBytes(v.Length * 3 * 4);
        float[] bvf = new float[v.Length * 3];
        Buffer.BlockCopy(bv, 0, bvf, 0, bv.Length);
        for (int i = 0; i < v.Length; i++)
        {
            v[i] = new Vector3(bvf[i * 3], bvf[i * 3 + 1], bvf[i * 3 + 2]);
        }


        byte[] bt = reader.ReadBytes(t.Length * 4);
        // Triangle indices are copied directly as 4-byte ints, with no conversion per element.
        Buffer.BlockCopy(bt, 0, t, 0, bt.Length);

        byte[] bn = reader.ReadBytes(n.Length * 3 * 4);
        float[] bnf = new float[n.Length * 3];
        Buffer.BlockCopy(bn, 0, bnf, 0, bn.Length);
        for (int i = 0; i < n.Length; i++)
        {
            n[i] = new Vector3(bnf[i * 3], bnf[i * 3 + 1], bnf[i * 3 + 2]);
        }

        byte[] bu = reader.ReadBytes(u.Length * 2 * 4);
        float[] buf = new float[u.Length * 2];
        Buffer.BlockCopy(bu, 0, buf, 0, bu.Length);
        for (int i = 0; i < u.Length; i++)
        {
            u[i] = new Vector2(buf[i * 2], buf[i * 2 + 1]);
        }
        Mesh mesh = new Mesh();
        // 32-bit indices let the mesh hold more than 65535 vertices.
        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = v;
        mesh.triangles = t;
        mesh.normals = n;
        mesh.uv = u;

        reader.Close();
        fileStream.Close();
        return mesh;
    }

    public Mesh GetMesh(string pId)
    {
        // Looks up the id as given first; if that fails, it tries the file name without extension
        // and removes ".obj" from the stored path.
        if (mLocalUrlById.ContainsKey(pId))
        {
            string path = mLocalUrlById[pId];
            if (File.Exists(path))
            {
                return Deserialize(path);
            }
            else
            {
                UnityEngine.Debug.Log("No file : " + path);
            }

            return null;
        }
        pId = Path.GetFileNameWithoutExtension(pId);
        if (mLocalUrlById.ContainsKey(pId))
        {
            string path = mLocalUrlById[pId].Replace(".obj", "");
            if (File.Exists(path))
            {
                return Deserialize(path);
            }
            else
            {
                UnityEngine.Debug.Log("No file : " + path);
            }
        }
        else
        {
            UnityEngine.Debug.LogWarning("No mesh for id : " + pId);
        }
        return null;
    }

    /// <summary>
    /// Reference texture that GetTexture compares against, created once and then reused.
    /// </summary>
    static Texture2D failImage;

    static Texture2D GetFailImage()
    {
        if (failImage == null)
        {
            failImage = new Texture2D(1, 1);
            var data = new byte[0];
            failImage.LoadImage(data);
        }
        return failImage;
    }

    /// <summary>
    /// Inserts "_thumbnail" before the extension: "a.png" becomes "a_thumbnail.png". Replace acts
    /// on every match of the extension text. A path with no dot makes Substring throw, and the path
    /// is then returned unchanged.
    /// </summary>
    public static string ThumbnailPathFromOriginalPath(string pImgPath)
    {
        var newPath = pImgPath;
        try
        {
            var ext = pImgPath.Substring(pImgPath.LastIndexOf('.'));
            newPath = pImgPath.Replace(ext, "_thumbnail" + ext);
        }
        catch
        {

        }
        return newPath;
    }

    /// <summary>
    /// Resolves a URL to a texture on disk. It tries three names in order: the unique flattened
    /// name, the last segment without extension, and the legacy last-segment name. When asked, it
    /// then prefers the thumbnail if one exists.
    /// </summary>
    public Texture2D GetTexture(string url, FilterMode filter = FilterMode.Trilinear, TextureWrapMode wrap = TextureWrapMode.Clamp, bool getThumbnail = false)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }
        if (url.Contains("flag"))
        {
            UnityEngine.Debug.Log("debug");
        }

        // The query string is removed so the lookup matches the names Downloading wrote, which are
        // also trimmed at "?".
        if (url.Contains('?'))
        {
            url = url.Substring(0, url.IndexOf('?'));
        }


        string filenameWithoutExt = Path.GetFileNameWithoutExtension(url).Replace("%", "_");
        string urlactu = Path.Combine(MediaFolder, filenameWithoutExt);
        string urlReverse = Path.Combine(MediaFolder, BuildUniqueFileNameFromUrl(url));
        string filenameWithoutReplace = Path.GetFileName(url).Replace("%", "_");
        string urlold = Path.Combine(MediaFolder, filenameWithoutReplace);

        string localPath = "";
        if (File.Exists(urlReverse))
        {
            localPath = urlReverse;
        }
        else if (File.Exists(urlactu))
        {
            localPath = urlactu;
        }
        else if (File.Exists(urlold))
        {
            localPath = urlold;
        }

        Texture2D tex;
        if (getThumbnail)
        {
            try
            {
                string thumbnailPath = ThumbnailPathFromOriginalPath(localPath);
                if (File.Exists(thumbnailPath))
                    localPath = thumbnailPath;
                else
                    UnityEngine.Debug.LogWarning("No thumbnail for : " + localPath);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("Error when create thumbnail : " + e.Message);
            }
        }

        tex = TexturesUtils.TextureFromFile(localPath, filter, wrap);

        if (tex != null)
        {
            // The name is cleared; GetSprite copies it onto the sprite.
            tex.name = "";
        }

        // An 8 by 8 texture whose pixels match the reference texture is destroyed, and the caller
        // gets null instead.
        if (tex != null && tex.width == 8 && tex.height == 8 && CompareTexture(tex, GetFailImage()))
        {
            UnityEngine.Object.Destroy(tex);
            tex = null;
        }

        return tex;
    }

    /// <summary>
    /// Pixel-by-pixel equality; textures with different pixel counts are never equal.
    /// </summary>
    private bool CompareTexture(Texture2D first, Texture2D second)
    {
        var firstPix = first.GetPixels();
        var secondPix = second.GetPixels();

        if (firstPix.Length != secondPix.Length)
        {
            return false;
        }

        for (var i = 0; i < firstPix.Length; i++)
        {
            if (firstPix[i] != secondPix[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns null for an empty id, "" when the short key is not indexed, and otherwise the file
    /// path. The short key is built the same way as LoadLocalMedia's third key.
    /// </summary>
    public string GetTextureFilePath(string pId)
    {
        if (string.IsNullOrEmpty(pId))
        {
            return null;
        }
        if (pId.Contains('?'))
        {
            pId = pId.Substring(0, pId.IndexOf('?'));
        }
        pId = Path.GetFileNameWithoutExtension(pId).Replace("%", "_");
        string path = "";
        if (mLocalUrlById != null && mLocalUrlById.ContainsKey(pId))
        {
            path = mLocalUrlById[pId];
        }
        return path;
    }

    public string GetThumbnailPath(string pId)
    {
        if (string.IsNullOrEmpty(pId))
        {
            return null;
        }
        if (pId.Contains('?'))
        {
            pId = pId.Substring(0, pId.IndexOf('?'));
        }
        pId = Path.GetFileNameWithoutExtension(pId).Replace("%", "_");
        string path = "";
        if (mLocalUrlById != null && mLocalUrlById.ContainsKey(pId))
        {
            path = mLocalUrlById[pId];
        }
        // Falls back to the original file path when no thumbnail file exists.
        string pathThumbnail = ThumbnailPathFromOriginalPath(path);
        if (File.Exists(pathThumbnail))
            path = pathThumbnail;
        return path;
    }

    public bool IsVideo(string URL)
    {
        if (URL.Contains('?'))
        {
            URL = URL.Substring(0, URL.IndexOf('?'));
        }

        // The flattened name is the on-disk file name, which LoadLocalMedia registers as a key. If
        // the file is not indexed, the URL itself is checked.
        string lId = BuildUniqueFileNameFromUrl(URL);
        string lUrl = URL;
        if (mLocalUrlById != null)
        {
            if (mLocalUrlById.ContainsKey(lId))
            {
                lUrl = mLocalUrlById[lId];
            }
        }

        // The extension test is case-sensitive, so ".MP4" does not count as a video.
        return (lUrl.EndsWith(".avi") || lUrl.EndsWith(".mp4") || lUrl.EndsWith(".m4v"));
    }

    public string GetVideo(string URL)
    {
        if (URL.Contains('?'))
        {
            URL = URL.Substring(0, URL.IndexOf('?'));
        }

        string lId = BuildUniqueFileNameFromUrl(URL);
        string lUrl = "";
        if (mLocalUrlById != null)
        {
            if (mLocalUrlById.ContainsKey(lId))
            {
                lUrl = mLocalUrlById[lId];
            }
        }

        // Returns "" when the video is not indexed or its file is missing.
        if (!File.Exists(lUrl))
        {
            UnityEngine.Debug.LogWarning("No video for : " + lId);
            lUrl = "";
        }

        return lUrl;
    }

    public string GetFile(string pId)
    {
        string path = pId;
        // Uses the short key. An id that is not indexed is returned unchanged.
        string filename = Path.GetFileNameWithoutExtension(pId);
        if (mLocalUrlById != null && mLocalUrlById.ContainsKey(filename))
        {
            path = mLocalUrlById[filename];
        }
        return path;
    }

    /// <summary>
    /// Builds the flattened name of a file under the default media folder URL.
    /// </summary>
    public string GetGUIFile(string pId)
    {
        string path = Path.Combine(MediaFolder, BuildUniqueFileNameFromUrl(pritetroDefaultPath + "/" + pId));
        if (!File.Exists(path))
        {
            // Legacy name
            path = Path.Combine(MediaFolder, BuildUniqueFileNameFromUrl(pritetroDefaultPath + "/" + pId));
        }
        return path;
    }

    /// <summary>
    /// Any file whose path ends with the given file name matches, and the last match listed wins.
    /// When nothing matches, the id is returned unchanged.
    /// </summary>
    public string GetRawFile(string pId)
    {
        string path = pId;
        string filename = Path.GetFileName(pId);

        foreach (string _path in Directory.GetFiles(MediaFolder))
        {
            if (_path.EndsWith(filename))
            {
                path = _path;
            }
        }
        return path;
    }

    /// <summary>
    /// Tries the id as given, then without extension, and finally falls back to a font under
    /// "Fonts/" in Resources.
    /// </summary>
    public Font GetFont(string pId)
    {
        if (string.IsNullOrEmpty(pId))
        {
            return null;
        }
        if (!mLocalUrlById.ContainsKey(pId))
        {
            pId = Path.GetFileNameWithoutExtension(pId);
            if (!mLocalUrlById.ContainsKey(pId))
            {
                Font font = Resources.Load<Font>("Fonts/" + pId);
                if (font != null)
                {
                    return font;
                }
                else
                {
                    UnityEngine.Debug.LogError("No gameobject for : " + pId);
                    return null;
                }
            }
        }

        AssetBundle bundle = AssetBundle.LoadFromFile(mLocalUrlById[pId]);
        if (bundle == null)
        {
            UnityEngine.Debug.LogError("Failed to load AssetBundle !");
            return null;
        }

        // Expects at least one font in the bundle. Unload(false) frees the bundle but keeps the
        // loaded font usable.
        Font bundleFont = bundle.LoadAllAssets<Font>()[0];
        bundle.Unload(false);

        return bundleFont;

    }

    public GameObject GetGameObjectFromAssetBundle(string pId, string pName)
    {
        if (string.IsNullOrEmpty(pId))
        {
            return null;
        }
        if (!mLocalUrlById.ContainsKey(pId))
        {
            pId = Path.GetFileNameWithoutExtension(pId);
            if (!mLocalUrlById.ContainsKey(pId))
            {
                UnityEngine.Debug.LogError("No gameobject for : " + pId);
                return null;
            }
        }

        AssetBundle bundle = AssetBundle.LoadFromFile(mLocalUrlById[pId]);
        if (bundle == null)
        {
            UnityEngine.Debug.LogError("Failed to load AssetBundle !");
            return null;
        }

        // The instance is created before the bundle is unloaded with false, so it keeps its
        // assets.
        GameObject go = UnityEngine.Object.Instantiate(bundle.LoadAsset<GameObject>(pName));
        go.name = pName;
        bundle.Unload(false);

        return go;
    }

    public static List<string> idAlreadyLog = new List<string>();
}

/// <summary>
/// Identifies a file type by comparing its first bytes against stored signature arrays.
/// </summary>
public static class MediaType
{
    static readonly byte[] JPG_JPEG = new byte[] { 0xFF, 0xD8, 0xFF };
    static readonly byte[] PNG = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
    static readonly byte[] WAV_AVI = new byte[] { 0x52, 0x49, 0x46, 0x46 };
    static readonly byte[] MP4 = new byte[] { 0x66, 0x74, 0x79, 0x70, 0x69, 0x73, 0x6F, 0x6D };
    static readonly byte[] M3U8 = new byte[] { 0x23, 0x45, 0x58, 0x54, 0x4D, 0x33, 0x55 };

    /// <summary>
    /// The checks run in a fixed order and the first match wins. Arrays shorter than a signature
    /// simply fail that test. Any input that matches no signature is logged and gives "".
    /// </summary>
    public static string GetMimeType(byte[] file)
    {
        string mimeType = "";
        // An empty array is logged here. It then matches no signature, so it is also logged as
        // unknown and still returns "".
        if (file.Length == 0)
        {
            mimeType = "";
            UnityEngine.Debug.LogError("byte array from file is null.");
        }
        if (file.Take(3).SequenceEqual(JPG_JPEG))
        {
            mimeType = "image/jpeg";
        }
        else if (file.Take(8).SequenceEqual(PNG))
        {
            mimeType = "image/png";
        }
        else if (file.Skip(4).Take(8).SequenceEqual(MP4))
        {
            mimeType = "video/mp4";
        }
        else if (file.Take(4).SequenceEqual(WAV_AVI))
        {
            mimeType = "video/x-msvideo";
        }
        else if (file.Take(7).SequenceEqual(M3U8))
        {
            mimeType = "application/x-mpegURL";
        }
        else
        {
            UnityEngine.Debug.LogError("Unknown MimeType. Make sure it is defined in MediaType, and case is defined in GetMimeType() function");
            mimeType = "";
        }
        return mimeType;
    }

    /// <summary>
    /// Only JPEG and PNG count as images.
    /// </summary>
    public static bool IsImage(string mimeType)
    {

        bool ret = false;
        if (mimeType == "image/jpeg" || mimeType == "image/png")
        {
            ret = true;
        }

        return ret;
    }

    /// <summary>
    /// MP4, AVI and the streaming-playlist type count as videos.
    /// </summary>
    public static bool IsVideo(string mimeType)
    {

        bool ret = false;
        if (mimeType == "video/mp4" || mimeType == "video/x-msvideo" || mimeType == "application/x-mpegURL")
        {
            ret = true;
        }

        return ret;
    }

}
