// Stand-in of Unity's Texture2D: the pixels stay in memory; images are decoded by StbImageSharp and encoded by StbImageWriteSharp.
using System;
using System.IO;
using System.Linq;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Texture2D : Object
    {
        private Color[] mPixels;

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public Texture2D(int pWidth, int pHeight)
        {
            width = pWidth;
            height = pHeight;
            mPixels = new Color[pWidth * pHeight];
        }

        // Comme le moteur : sur des octets illisibles, la texture devient son image d'erreur 8×8
        public bool LoadImage(byte[] pData)
        {
            try
            {
                ImageResult lImage = ImageResult.FromMemory(pData, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = lImage.Width;
                height = lImage.Height;
                mPixels = Enumerable.Range(0, width * height).Select(i => new Color(lImage.Data[i * 4] / 255f, lImage.Data[i * 4 + 1] / 255f, lImage.Data[i * 4 + 2] / 255f, lImage.Data[i * 4 + 3] / 255f)).ToArray();
                return true;
            }
            catch (Exception)
            {
                width = 8;
                height = 8;
                mPixels = Enumerable.Repeat(new Color(1, 0, 1, 1), 64).ToArray();
                return false;
            }
        }

        public Color[] GetPixels()
        {
            return (Color[])mPixels.Clone();
        }

        /// <summary>
        /// Out-of-range coordinates index the array directly here, throwing or landing on another
        /// row, while Unity clamps or repeats them according to wrapMode.
        /// </summary>
        public Color GetPixel(int pX, int pY)
        {
            return mPixels[pY * width + pX];
        }

        public void SetPixels(Color[] pColors)
        {
            mPixels = (Color[])pColors.Clone();
        }

        public byte[] EncodeToPNG()
        {
            MemoryStream lStream = new MemoryStream();
            new ImageWriter().WritePng(GetBytes(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, lStream);
            return lStream.ToArray();
        }

        public byte[] EncodeToJPG()
        {
            MemoryStream lStream = new MemoryStream();
            new ImageWriter().WriteJpg(GetBytes(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, lStream, 75);
            return lStream.ToArray();
        }

        /// <summary>
        /// Here the pixels are dropped at once; Unity's Destroy takes effect only after the current
        /// frame.
        /// </summary>
        protected override void Release()
        {
            mPixels = null;
        }

        private byte[] GetBytes()
        {
            return mPixels.SelectMany(c => new[] { c.r, c.g, c.b, c.a }).Select(v => (byte)Math.Round(v * 255)).ToArray();
        }
    }
}
