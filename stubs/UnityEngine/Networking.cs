// Stand-in of UnityEngine.Networking: the request is made for real, file:// from the disk, http and https through HttpClient.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        private static readonly HttpClient sClient = new HttpClient();
        private readonly string mUrl;

        public DownloadHandlerFile downloadHandler;
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string pUrl)
        {
            mUrl = pUrl;
        }

        public AsyncOperation SendWebRequest()
        {
            return new AsyncOperation(Task.Run(async () =>
            {
                try
                {
                    Uri lUri = new Uri(mUrl);
                    byte[] lBody = lUri.IsFile ? File.ReadAllBytes(lUri.LocalPath) : await sClient.GetByteArrayAsync(lUri);
                    downloadHandler?.Receive(lBody);
                    result = Result.Success;
                }
                catch (Exception e)
                {
                    error = e.Message;
                    result = e is HttpRequestException { StatusCode: not null } ? Result.ProtocolError : Result.ConnectionError;
                }
            }));
        }
    }

    public class DownloadHandlerFile
    {
        private readonly string mPath;

        public DownloadHandlerFile(string pPath)
        {
            mPath = pPath;
        }

        internal void Receive(byte[] pBody)
        {
            // Here the whole body is written in one go once it has all arrived; Unity's
            // DownloadHandlerFile writes to its file as the data comes in.
            File.WriteAllBytes(mPath, pBody);
        }
    }
}
