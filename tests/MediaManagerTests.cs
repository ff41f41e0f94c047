using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// MediaManager's jobs, joined as the example joins them: Setup started on CoroutineObject, then the engine's frames.
// MediaManager is a singleton whose Media folder comes from the current folder when it is first made: all tests share one.
public class MediaManagerTests
{
    /// <summary>
    /// Static, so every test instance in the run gets the same folder, while mSources is new for
    /// each instance, which xUnit creates per test.
    /// </summary>
    private static readonly string sRoot = Directory.CreateTempSubdirectory("pritetro").FullName;
    private readonly string mSources = Directory.CreateTempSubdirectory("sources").FullName;
    private readonly MediaManager mManager;

    public MediaManagerTests()
    {
        // Must come before the first GetInstance; it also makes the relative paths of data.json,
        // config.json and styles.json resolve into sRoot.
        Directory.SetCurrentDirectory(sRoot);
        mManager = MediaManager.GetInstance();
        // Emptied so that files left by an earlier test stay out of this test's Directory.GetFiles
        // comparisons.
        foreach (string lFile in Directory.GetFiles(mManager.MediaFolder))
        {
            File.Delete(lFile);
        }
    }

    // Writes a source file and gives its file:// URL
    private string Source(string pName, byte[] pBytes)
    {
        string lPath = Path.Combine(mSources, pName);
        File.WriteAllBytes(lPath, pBytes);
        return new Uri(lPath).AbsoluteUri;
    }

    /// <summary>
    /// Only the size matters: a new Texture2D has all-zero pixels, so this is a fully transparent
    /// image.
    /// </summary>
    private static byte[] Png(int pWidth, int pHeight)
    {
        return new Texture2D(pWidth, pHeight).EncodeToPNG();
    }

    private string Downloaded(string pUrl)
    {
        return Path.Combine(mManager.MediaFolder, pUrl.Replace("/", "#!"));
    }

    private void Setup(string pContent, string pConfig = "{}", string pStyles = "{}")
    {
        // config.json and styles.json are rewritten too, so values from the previous test never
        // carry over.
        File.WriteAllText("data.json", "[{\"id\": \"1\", \"name\": \"Accueil\", \"content\": " + pContent + "}]");
        File.WriteAllText("config.json", pConfig);
        File.WriteAllText("styles.json", pStyles);
        CoroutineObject.GetInstance().StartCoroutine(mManager.Setup());
        // Each RunFrame steps the coroutines whose wait is over; the loop ends once none remains.
        while (MonoBehaviour.RunFrame())
        {
        }
    }

    [Fact]
    public void SetupDownloadsWhatDataConfigAndStylesName()
    {
        string lImage = Source("image.png", Png(4, 3));
        string lMedia = Source("media.txt", [1]);
        string lVideo = Source("video.avi", [2]);
        string lPdf = Source("doc.pdf", [3]);
        string lConfigUrl = Source("extra.txt", [4]);
        // Never written, so its download fails and must leave no file.
        string lMissing = new Uri(Path.Combine(mSources, "missing.png")).AbsoluteUri;
        // The second media URL names the sources folder itself, with a trailing slash; the
        // assertion below shows that neither it nor the style background may leave a file.
        Setup($$"""{"images": ["{{lImage}}", "{{lMissing}}"], "medias": [{"url": "{{lMedia}}"}, {"url": "{{new Uri(mSources).AbsoluteUri}}/"}], "video": "{{lVideo}}", "pdf": "{{lPdf}}"}""",
            $$"""{"urls": ["{{lConfigUrl}}"]}""", """{"menu": {"background": "https://localhost:1/style.png", "color": "#FFF"}}""");

        // Only the five reachable files remain; the count of 7 covers image, missing image, media,
        // video, pdf, config URL and style background, while "#FFF" is not counted.
        Assert.Equal(new[] { lImage, lMedia, lVideo, lPdf, lConfigUrl }.Select(Downloaded).Order(), Directory.GetFiles(mManager.MediaFolder).Order());
        // 7 files: the folder is left out, the style's URL counted
        Assert.EndsWith("/7 fichiers)", LoadingManager.Info);
    }

    [Fact]
    public void SetupFetchesAgainOnlyTheMediasMarkedUpdate()
    {
        string lKept = Source("kept.txt", [1]);
        string lUpdated = Source("updated.txt", [1]);
        string lContent = $$"""{"medias": [{"url": "{{lKept}}"}, {"url": "{{lUpdated}}", "update": true}]}""";
        Setup(lContent);
        // Rewriting the sources shows what the second Setup fetches: the plain media keeps its
        // first bytes, and the one marked "update": true gets the new ones.
        Source("kept.txt", [2]);
        Source("updated.txt", [2]);
        Setup(lContent);

        Assert.Equal([1], File.ReadAllBytes(Downloaded(lKept)));
        Assert.Equal([2], File.ReadAllBytes(Downloaded(lUpdated)));
    }

    [Fact]
    public void GetTextureAndGetSpriteLoadADownloadedImage()
    {
        string lImage = Source("picture.png", Png(4, 3));
        // Downloaded like any file, but GetTexture must give null for it, not the 8×8 error
        // texture that LoadImage leaves.
        string lBroken = Source("broken.png", "not an image"u8.ToArray());
        Setup($$"""{"images": ["{{lImage}}", "{{lBroken}}"]}""");

        Texture2D lTexture = mManager.GetTexture(lImage);
        Assert.Equal((4, 3), (lTexture.width, lTexture.height));
        Assert.NotNull(mManager.GetSprite(lImage));
        Assert.True(File.Exists(Downloaded(lBroken)));
        Assert.Null(mManager.GetTexture(lBroken));
        // A URL that Setup never downloaded gives no sprite.
        Assert.Null(mManager.GetSprite("file:///unknown/picture.png"));
    }

    [Fact]
    public void GetMeshReadsTheLayoutThatDeserializeReads()
    {
        MemoryStream lStream = new MemoryStream();
        BinaryWriter lWriter = new BinaryWriter(lStream);
        // The counts, then the vertices, triangles, normals and uv
        Array.ForEach([3, 3, 3, 3], lWriter.Write);
        // The float arrays select Write(float): 9 floats for three vertices, then 3 ints, 9 floats
        // of normals and 6 of uv, 124 bytes with the counts.
        Array.ForEach([0f, 0, 0, 1, 0, 0, 0, 1, 0], lWriter.Write);
        Array.ForEach([0, 1, 2], lWriter.Write);
        Array.ForEach([0f, 0, 1, 0, 0, 1, 0, 0, 1], lWriter.Write);
        Array.ForEach([0f, 0, 1, 0, 0, 1], lWriter.Write);
        string lUrl = Source("shape.mesh", lStream.ToArray());
        Setup("{}", $$"""{"urls": ["{{lUrl}}"]}""");

        // GetMesh takes the local path of the downloaded file, not its URL.
        Mesh lMesh = mManager.GetMesh(Downloaded(lUrl));
        Assert.Equal(new Vector3(1, 0, 0), lMesh.vertices[1]);
        Assert.Equal([0, 1, 2], lMesh.triangles);
        Assert.Equal(new Vector3(0, 0, 1), lMesh.normals[2]);
        Assert.Equal(new Vector2(0, 1), lMesh.uv[2]);
    }

    [Fact]
    public void GetRawFileGetGUIFileAndIsVideo()
    {
        string lVideo = Source("movie.avi", [1]);
        string lPdf = Source("notice.pdf", [2]);
        Setup($$"""{"video": "{{lVideo}}", "pdf": "{{lPdf}}"}""");

        // GetRawFile looks up by file name alone; a name matching no download comes back
        // unchanged.
        Assert.Equal(Downloaded(lPdf), mManager.GetRawFile("notice.pdf"));
        Assert.Equal("absent.pdf", mManager.GetRawFile("absent.pdf"));
        // The GUI path is built from a fixed remote path with "#!" separators, even though nothing
        // under it was downloaded here.
        Assert.Equal(Path.Combine(mManager.MediaFolder, "media.example#!AppPritetro#!Pritetro_Projets#!Pritetro_Default#!logo.png"), mManager.GetGUIFile("logo.png"));
        Assert.True(mManager.IsVideo(lVideo));
        Assert.False(mManager.IsVideo(lPdf));
    }

    [Fact]
    public void GetFontAndGetGameObjectFromAssetBundle()
    {
        // The AssetBundle used here reads a bundle as a text file, one asset name per line.
        string lFonts = Source("fonts.bundle", "Roboto\n"u8.ToArray());
        string lInterface = Source("interface.bundle", "Button\nPanel\n"u8.ToArray());
        Setup("{}", $$"""{"urls": ["{{lFonts}}", "{{lInterface}}"]}""");

        Assert.Equal("Roboto", mManager.GetFont(Downloaded(lFonts)).name);
        Assert.Equal("Panel", mManager.GetGameObjectFromAssetBundle(Downloaded(lInterface), "Panel").name);
        // A path with no file gives null from both getters rather than an exception.
        Assert.Null(mManager.GetFont("unknown.bundle"));
        Assert.Null(mManager.GetGameObjectFromAssetBundle("unknown.bundle", "Panel"));
    }

    [Fact]
    public void MediaTypeReadsTheHeaders()
    {
        // Each array begins with the signature of the format its variable names; the MP4 one has
        // "ftyp" after a four-byte size.
        string lJpeg = MediaType.GetMimeType([0xFF, 0xD8, 0xFF, 0xE0]);
        string lPng = MediaType.GetMimeType(Png(1, 1));
        string lAvi = MediaType.GetMimeType("RIFF\0\0\0\0AVI "u8.ToArray());
        string lM3u8 = MediaType.GetMimeType("#EXTM3U\n"u8.ToArray());
        string lMp4 = MediaType.GetMimeType("\0\0\0 ftypisom\0\0\0\0"u8.ToArray());

        Assert.Equal(["image/jpeg", "image/png", "video/x-msvideo", "application/x-mpegURL", "video/mp4"], new[] { lJpeg, lPng, lAvi, lM3u8, lMp4 });
        // Unrecognised bytes give an empty string, not null.
        Assert.Equal("", MediaType.GetMimeType([1, 2, 3, 4, 5, 6, 7, 8]));
        Assert.True(MediaType.IsImage(lJpeg) && MediaType.IsImage(lPng) && !MediaType.IsImage(lAvi));
        Assert.True(MediaType.IsVideo(lAvi) && MediaType.IsVideo(lM3u8) && MediaType.IsVideo(lMp4) && !MediaType.IsVideo(lPng));
    }

    [Fact]
    public void SetupMakesTheThumbnailsWhereGetTextureLooks()
    {
        string lEarlier = Source("earlier.png", Png(420, 276));
        Setup($$"""{"images": ["{{lEarlier}}"]}""");
        string lLater = Source("later.jpg", new Texture2D(300, 200).EncodeToJPG());
        // The first Setup runs without the Thumbnails module, so the earlier image gets its
        // thumbnail only in this second run, which also downloads the later one.
        Setup($$"""{"images": ["{{lEarlier}}", "{{lLater}}"]}""", """{"modules": {"Thumbnails": true}}""");

        foreach (string lUrl in new[] { lEarlier, lLater })
        {
            Texture2D lThumbnail = mManager.GetTexture(lUrl, getThumbnail: true);
            // Both must be 210×138, which is half of 420×276 but not proportional to 300×200, so
            // the thumbnail size is fixed.
            Assert.Equal((210, 138), (lThumbnail.width, lThumbnail.height));
        }
        Assert.Empty(Directory.GetFiles(mManager.MediaFolder, "*.tmp"));
    }

    [Fact]
    public void SetupScalesLargeImagesDownWithinTheBounds()
    {
        string lLarge = Source("large.png", Png(4096, 1024));
        string lSmall = Source("small.png", Png(100, 50));
        Setup($$"""{"images": ["{{lLarge}}"], "medias": [{"url": "{{lSmall}}"}]}""");

        // 4096×1024 comes back as 2048×512, both sides halved and the 4:1 ratio kept, while the
        // 100×50 media keeps its size.
        Assert.Equal((2048, 512), (mManager.GetTexture(lLarge).width, mManager.GetTexture(lLarge).height));
        Assert.Equal((100, 50), (mManager.GetTexture(lSmall).width, mManager.GetTexture(lSmall).height));
    }

    [Fact]
    public void TheLocalIndexFindsTheDownloadedFilesByUrl()
    {
        string lImage = Source("my_photo.png", Png(420, 276));
        string lVideo = Source("clip.mp4", [1]);
        string lPdf = Source("guide.pdf", [2]);
        Setup($$"""{"images": ["{{lImage}}"], "video": "{{lVideo}}", "pdf": "{{lPdf}}"}""", """{"modules": {"Thumbnails": true}}""");

        Assert.Equal(Downloaded(lVideo), mManager.GetVideo(lVideo));
        Assert.Equal(Downloaded(lImage), mManager.GetTextureFilePath(lImage));
        // GetThumbnailPath must agree with the path that the static helper derives from the
        // downloaded file's path.
        Assert.Equal(MediaManager.ThumbnailPathFromOriginalPath(Downloaded(lImage)), mManager.GetThumbnailPath(lImage));
        Assert.Equal(Downloaded(lPdf), mManager.GetFile(lPdf));
    }
}
