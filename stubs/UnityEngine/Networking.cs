// Stand-in for the Unity engine's UnityWebRequest for local file:// URLs (own code, written from the plug-in's callers).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] m_data;
        public byte[] data => m_data;
        public string text => m_data == null ? null : System.Text.Encoding.UTF8.GetString(m_data);
        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        internal virtual void Receive(byte[] bytes, string url) { m_data = bytes; isDone = true; }
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType m_type;
        AudioClip m_clip;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_type = audioType; }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) { m_type = audioType; }
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip => m_clip;
        /// <summary>
        /// No audio is decoded: the clip gets only a name, an estimated length and a sample count,
        /// whereas Unity decodes the data into a playable clip.
        /// </summary>
        internal override void Receive(byte[] bytes, string url)
        {
            base.Receive(bytes, url);
            m_clip = new AudioClip { m_name = Path.GetFileNameWithoutExtension(url) };
            m_clip.length = Seconds(bytes, m_type);
            m_clip.samples = (int)(m_clip.length * m_clip.frequency);
        }
        // A rough duration: WAV from its header, MPEG from the first frame's bit rate.
        static float Seconds(byte[] b, AudioType type)
        {
            if (b.Length > 44 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F')
            {
                int rate = BitConverter.ToInt32(b, 28);
                return rate > 0 ? (b.Length - 44) / (float)rate : 0f;
            }
            int[] kbps = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
            int i = 0;
            if (b.Length > 10 && b[0] == 'I' && b[1] == 'D' && b[2] == '3') i = 10 + ((b[6] & 0x7F) << 21 | (b[7] & 0x7F) << 14 | (b[8] & 0x7F) << 7 | (b[9] & 0x7F));
            for (; i + 3 < b.Length; i++)
                if (b[i] == 0xFF && (b[i + 1] & 0xE0) == 0xE0)
                {
                    int br = kbps[(b[i + 2] >> 4) & 0xF];
                    if (br > 0) return (b.Length - i) * 8f / (br * 1000f);
                }
            return 0f;
        }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.m_clip;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        public const string kHttpVerbGET = "GET";
        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public long responseCode { get; private set; }
        public float downloadProgress => isDone ? 1f : 0f;
        public ulong downloadedBytes => (ulong)(downloadHandler?.data?.Length ?? 0);
        public int timeout { get; set; }
        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, object uploadHandler) { this.url = url; this.method = method; this.downloadHandler = downloadHandler; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        /// <summary>
        /// Headers are dropped here, and GetResponseHeader always gives null.
        /// </summary>
        public void SetRequestHeader(string name, string value) { }
        public string GetResponseHeader(string name) => null;
        /// <summary>
        /// Works synchronously on file URLs only: the file is read at once and the returned
        /// operation is already done. Any other scheme, or a missing file or folder, ends as
        /// ConnectionError. Unity sends real requests and finishes them over later frames.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                Uri u = new Uri(url);
                if (!u.IsFile) throw new IOException("Cannot connect to destination host");
                byte[] bytes = File.ReadAllBytes(u.LocalPath);
                (downloadHandler ??= new DownloadHandlerBuffer()).Receive(bytes, u.LocalPath);
                result = Result.Success; responseCode = 200;
            }
            catch (Exception e)
            {
                result = Result.ConnectionError; error = e is FileNotFoundException || e is DirectoryNotFoundException ? "Cannot connect to destination host" : e.Message;
            }
            isDone = true;
            return new UnityWebRequestAsyncOperation { webRequest = this, isDone = true };
        }
        public void Abort() { }
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri.AbsoluteUri, audioType);
    }
}
