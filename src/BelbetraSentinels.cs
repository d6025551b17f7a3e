using System;
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace ChildrenOfTheAncientHeart
{
    /// <summary>
    /// The Statue of True Love's song. Using the statue starts or stops the track for everyone.
    ///
    /// The track (<c>sentinels_music.mp3</c>) is not a loop: it plays once from its beginning, and the
    /// start time is kept on the statue, so every client plays it from the same point while its player
    /// is near.
    /// </summary>
    public sealed class BelbetraSentinels : MonoBehaviour, Hoverable, Interactable
    {
        private const float Range = 45f;
        private static readonly int StartHash = "belbetra_music_start".GetStableHashCode();

        private ZNetView nview;
        private AudioSource source;
        private float nextCheck;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null) return;
            nview.Register("BELBETRA_Music", RPC_Music);
        }

        public string GetHoverName() { return "Statue of True Love"; }
        public float GetHoverOffset() { return 1f; }

        public string GetHoverText()
        {
            return Localization.instance.Localize("Statue of True Love\n<color=#c8a0a0><i>Two hearts, carved in stone, never to part</i></color>\n[<color=yellow><b>$KEY_Use</b></color>] " + (Playing ? "Let the melody fade" : "Remember"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || nview == null || !nview.IsValid()) return false;
            nview.InvokeRPC("BELBETRA_Music");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        private static AudioClip clip;
        private static bool loading;

        /// <summary>How long the track has been going, taken from the shared start time, so a client
        /// that was away picks it up where it is. Negative: it is not going.</summary>
        private double Elapsed
        {
            get
            {
                long start = nview != null && nview.IsValid() ? nview.GetZDO().GetLong(StartHash, 0) : 0;
                // The ZDO holds the start as DateTime ticks of network time, and zero means
                // stopped, so every client measures elapsed time from the same value.
                return start == 0 ? -1 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
            }
        }
        /// <summary>
        /// Until the clip has loaded its length is unknown, so ten minutes is taken as the limit;
        /// after the track ends Playing turns false on its own even though the start time stays
        /// set.
        /// </summary>
        private bool Playing { get { double at = Elapsed; return at >= 0 && at < (clip != null ? clip.length : 600f); } }

        private void RPC_Music(long sender)
        {
            // Only the ZDO owner writes, so two presses landing at once cannot both toggle; the
            // RPC reaches every peer and the others return here.
            if (!nview.IsOwner()) return;
            // Toggle: a running track is cleared to zero, otherwise it restarts from now,
            // including after it finished.
            nview.GetZDO().Set(StartHash, Playing ? 0 : ZNet.instance.GetTime().Ticks);
        }

        private void Update()
        {
            // Checked twice a second rather than every frame; the sync below tolerates that delay.
            if (nview == null || !nview.IsValid() || Time.time < nextCheck) return;
            nextCheck = Time.time + 0.5f;
            bool want = Playing;
            // A statue far away should not be heard.
            Player player = Player.m_localPlayer;
            // Cut off 15 m past the audible range, so the source stops before a player walking
            // away would hear it end abruptly, and restarts at the right point on return.
            if (want && player != null && Vector3.Distance(player.transform.position, transform.position) > Range + 15f) want = false;
            // Waits for the async load; the next check after the clip arrives starts playback at
            // the current elapsed time.
            if (want && clip == null) { Load(); return; }
            if (want)
            {
                if (source == null) source = MakeSource();
                float at = (float)Elapsed;
                if (!source.isPlaying)
                {
                    // Clamped short of the end so a late joiner near the finish still gets a valid
                    // seek position rather than one past the clip.
                    source.time = Mathf.Clamp(at, 0f, clip.length - 0.05f);
                    source.Play();
                }
                else if (Mathf.Abs(source.time - at) > 1.5f)
                {
                    // Drifting off — a hitch, a late start. Put it back where the shared clock says.
                    source.time = Mathf.Clamp(at, 0f, clip.length - 0.05f);
                }
            }
            else if (source != null && source.isPlaying) source.Stop();
        }

        private AudioSource MakeSource()
        {
            AudioSource audio = gameObject.AddComponent<AudioSource>();
            audio.clip = clip;
            audio.loop = false;
            audio.playOnAwake = false;
            audio.spatialBlend = 1f;                // in the world, not at everyone's ears
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 6f;
            // Linear rolloff reaching zero at Range, inside the 60 m cut-off used in Update.
            audio.maxDistance = Range;
            audio.dopplerLevel = 0f;
            audio.volume = 0.9f;
            // The same mixer group the game's own music uses, so the music-volume controls treat it right.
            if (MusicMan.instance != null && MusicMan.instance.m_musicMixer != null) audio.outputAudioMixerGroup = MusicMan.instance.m_musicMixer;
            return audio;
        }

        private void OnDestroy() { if (source != null) source.Stop(); }

        private static void Load()
        {
            // Static, so one load serves every statue; loading is never reset, so a failed load is
            // not retried this session.
            if (clip != null || loading) return;
            loading = true;
            // The track is unpacked into the BepInEx cache once and loaded through a file URL.
            try
            {
                string path = Path.Combine(BepInEx.Paths.CachePath, "belbetra_sentinels_music.mp3");
                Directory.CreateDirectory(BepInEx.Paths.CachePath);
                using (Stream stream = StoneSoldier.Resource("sentinels_music.mp3"))
                {
                    // Rewritten only when missing or of a different size from the embedded
                    // resource.
                    if (!File.Exists(path) || new FileInfo(path).Length != stream.Length)
                    {
                        using (FileStream disk = File.Create(path)) stream.CopyTo(disk);
                    }
                }
                // Started on the plugin, a static statue instance would not outlive the scene.
                BelbetraPlugin.Instance.StartCoroutine(LoadClip(path));
            }
            catch (Exception e)
            {
                BelbetraPlugin.Log.LogWarning("BELBETRA sentinels: melody not available: " + e.Message);
            }
        }

        private static IEnumerator LoadClip(string path)
        {
            // UnityWebRequest needs a URI, so the local path is turned into a file URL.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) { BelbetraPlugin.Log.LogWarning("BELBETRA sentinels: melody not loaded: " + request.error); yield break; }
                clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip != null)
                {
                    clip.name = "BELBETRA sentinels";
                    BelbetraPlugin.Log.LogInfo("BELBETRA sentinels: melody loaded, " + clip.length.ToString("F0") + " s.");
                }
            }
        }
    }
}
