using System;
using System.IO;
using UnityEngine;

// Lecture des images du dossier Media, réduction et miniatures
public static class TexturesUtils
{
    private const byte cPngFirstByte = 0x89;

    // null quand le fichier n'existe pas
    public static Texture2D TextureFromFile(string pPath, FilterMode pFilter, TextureWrapMode pWrap)
    {
        if (!File.Exists(pPath))
        {
            return null;
        }
        // The 2×2 size is only a start: LoadImage takes the decoded image's size.
        Texture2D lTexture = new Texture2D(2, 2);
        lTexture.LoadImage(File.ReadAllBytes(pPath));
        lTexture.filterMode = pFilter;
        lTexture.wrapMode = pWrap;
        return lTexture;
    }

    // Une image plus grande que pMaxWidth×pMaxHeight y est réduite, proportions gardées, et réécrite
    public static void ConvertImage(string pPath, int pMaxWidth, int pMaxHeight, bool pResize)
    {
        Texture2D lTexture = TextureFromFile(pPath, FilterMode.Bilinear, TextureWrapMode.Clamp);
        // Needs an existing file, since TextureFromFile gives null otherwise.
        if (pResize && (lTexture.width > pMaxWidth || lTexture.height > pMaxHeight))
        {
            // The smaller ratio keeps both sides within bounds. For example, 4096×1024 into
            // 2048×2048 gives min(0.5, 2) = 0.5, so 2048×512.
            float lScale = Math.Min((float)pMaxWidth / lTexture.width, (float)pMaxHeight / lTexture.height);
            // Source and target are the same path, so the original file is overwritten.
            WriteScaled(lTexture, pPath, pPath, (int)(lTexture.width * lScale), (int)(lTexture.height * lScale));
        }
        UnityEngine.Object.Destroy(lTexture);
    }

    public static void GenerateThumbnail(string pSource, string pTarget, int pWidth, int pHeight)
    {
        Texture2D lTexture = TextureFromFile(pSource, FilterMode.Bilinear, TextureWrapMode.Clamp);
        WriteScaled(lTexture, pSource, pTarget, pWidth, pHeight);
        UnityEngine.Object.Destroy(lTexture);
    }

    // Écrit dans pTarget une copie pWidth×pHeight de la texture, en PNG si la source l'est, en JPG sinon
    private static void WriteScaled(Texture2D pTexture, string pSource, string pTarget, int pWidth, int pHeight)
    {
        Color[] lPixels = new Color[pWidth * pHeight];
        for (int y = 0; y < pHeight; y++)
        {
            for (int x = 0; x < pWidth; x++)
            {
                // Nearest-neighbour sampling with integer division. For example, with a 420-wide
                // source and a 210-wide target, x = 1 reads source x = 2.
                lPixels[y * pWidth + x] = pTexture.GetPixel(x * pTexture.width / pWidth, y * pTexture.height / pHeight);
            }
        }
        Texture2D lScaled = new Texture2D(pWidth, pHeight);
        lScaled.SetPixels(lPixels);
        // The format follows the source's first byte, not pTarget's extension.
        bool lPng = File.ReadAllBytes(pSource)[0] == cPngFirstByte;
        File.WriteAllBytes(pTarget, lPng ? lScaled.EncodeToPNG() : lScaled.EncodeToJPG());
        UnityEngine.Object.Destroy(lScaled);
    }
}
