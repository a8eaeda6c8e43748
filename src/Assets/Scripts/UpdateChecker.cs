/*
 * Runs once per launch of a standalone player. A persistent object fetches a JSON manifest from
 * the update server, compares its version with Application.version and, if the server's is higher,
 * shows an immediate-mode dialog. Choosing to update downloads the installer to the temp folder,
 * checks its SHA-256 against the manifest, starts it with silent switches and quits the game. A
 * second coroutine sends heartbeat requests to the same manifest address carrying the usage query
 * string, unless the player has switched sharing off. The coroutines write showing, installing,
 * failed, status and progress, and OnGUI reads them every frame.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace DragonWars
{
    /// <summary>
    /// Checks the update server on launch; if a newer build is up, offers a button that downloads it, checks it against the
    /// published hash and runs its installer silently, then quits so the installer can replace the game's files.
    /// The update offer reappears on every launch until the newer version is installed.
    /// </summary>
    public class UpdateChecker : MonoBehaviour
    {
        /// <summary>
        /// When the environment variable is set, it replaces the whole base address. File names are
        /// appended without a separator, so the value needs its trailing slash.
        /// </summary>
        static readonly string BaseUrl = Environment.GetEnvironmentVariable("DW_UPDATE_URL") ?? "https://updates.example/dragonwars/";
        static readonly string ManifestUrl = BaseUrl + "latest.json";

        /// <summary>
        /// JsonUtility fills these fields by name. Missing keys leave null strings and a zero size,
        /// and a zero size is shown as unknown.
        /// </summary>
        [Serializable] class Manifest { public string version; public string url; public string sha256; public string notes; public long size; }

        /// <summary>
        /// Boot checks this so it never adds a second checker.
        /// </summary>
        static UpdateChecker instance;
        Manifest latest;
        /// <summary>
        /// showing keeps the dialog up, installing greys out its buttons while work runs, and
        /// failed relabels the first button as a retry.
        /// </summary>
        bool showing, installing, failed;
        string status = "";
        /// <summary>
        /// A negative value hides the progress bar; a value from 0 to 1 is the download fraction.
        /// </summary>
        float progress = -1f;
        GUIStyle title, body, button;
        Texture2D panel, fill, back;

        // ---------------- anonymous usage stats ----------------------------------------
        static string sessionId;
        /// <summary>
        /// Holds the realtimeSinceStartup of the latest key press, mouse move or scroll, which
        /// gives the idle figure in the usage query.
        /// </summary>
        static float lastInput;
        static Vector3 lastMouse;

        /// <summary>Player-switchable; remembered between runs.</summary>
        public static bool SharingEnabled
        {
            // A missing key reads as 1, so sharing counts as on until the player turns it off.
            get { return PlayerPrefs.GetInt("usageStats", 1) == 1; }
            set { PlayerPrefs.SetInt("usageStats", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        void Update()
        {
            Vector3 m = Input.mousePosition;
            // Comparing against the previous frame's mouse position counts mouse movement without
            // any key press as activity.
            if (Input.anyKey || m != lastMouse || Input.mouseScrollDelta != Vector2.zero) lastInput = Time.realtimeSinceStartup;
            lastMouse = m;
        }

        /// <summary>A random 16-char id made the first time the game ran, remembered between runs.</summary>
        static string InstallId()
        {
            string id = PlayerPrefs.GetString("installId", "");
            // Any stored value that is not 16 characters long, including the empty default, is
            // replaced with the first 16 hex digits of a new dashless GUID.
            if (id.Length != 16) { id = Guid.NewGuid().ToString("N").Substring(0, 16); PlayerPrefs.SetString("installId", id); PlayerPrefs.Save(); }
            return id;
        }

        /// <summary>The query string tacked on to every check: the install id, a per-run session id, the version, seconds
        /// since launch, seconds idle, the current level and map. Empty if opted out.</summary>
        static string UsageQuery(string ev)
        {
            // An empty result leaves the URL without usage fields, and BeatRoutine uses that to
            // skip sending.
            if (!SharingEnabled) return "";
            if (sessionId == null) sessionId = Guid.NewGuid().ToString("N").Substring(0, 8);
            Game g = Game.Current;
            return "&e=" + ev +
                   "&id=" + InstallId() +
                   "&s=" + sessionId +
                   "&v=" + Application.version +
                   "&up=" + Mathf.RoundToInt(Time.realtimeSinceStartup) +
                   "&ia=" + Mathf.Clamp(Mathf.RoundToInt(Time.realtimeSinceStartup - lastInput), 0, 86400) +
                   "&lv=" + (g != null ? g.TopLevel : 0) +
                   "&m=" + (g != null ? g.MapId : 0);
        }

        /// <summary>The exact address a check is sent to, so anyone can see what is collected.</summary>
        public static string PreviewUsageUrl(string ev)
        {
            // Same shape as CheckRoutine's URL, but with t=0 in place of a timestamp. Calling it
            // also fixes the session id that later requests reuse.
            return ManifestUrl + "?t=0" + (SharingEnabled ? UsageQuery(ev) : "&e=off");
        }

        /// <summary>
        /// AfterSceneLoad makes Unity call Boot after the first scene has loaded, so no scene
        /// object is needed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Nothing runs in the editor, in batch mode, or when the -selftest argument is given.
            if (instance != null || Application.isEditor || Application.isBatchMode) return;
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-selftest") >= 0) return;
            GameObject go = new GameObject("UpdateChecker");
            // Keeps the object, and with it both coroutines, alive across scene changes.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<UpdateChecker>();
            instance.StartCoroutine(instance.CheckRoutine());
            instance.StartCoroutine(instance.BeatRoutine());
        }

        /// <summary>A "still here" note a few minutes in and then periodically, so a running game is counted as such.</summary>
        IEnumerator BeatRoutine()
        {
            // Heartbeats go out at 1 and 3 minutes after start, then every 300 s: at 8, 13, 18
            // minutes and so on.
            float[] waits = new[] { 60f, 120f };   // then every 5 minutes
            for (int i = 0; ; i++)
            {
                yield return new WaitForSecondsRealtime(i < waits.Length ? waits[i] : 300f);
                // With sharing off, the loop keeps its timing but sends nothing, so turning
                // sharing back on resumes at the next tick.
                string q = UsageQuery("beat"); if (q.Length == 0) continue;
                // The tick count makes each URL unique, so no cache can answer in place of the
                // server.
                using (UnityWebRequest req = UnityWebRequest.Get(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks + q))
                {
                    req.timeout = 8;
                    yield return req.SendWebRequest();
                    Debug.Log("[Usage] heartbeat " + (req.result == UnityWebRequest.Result.Success ? "sent" : "not sent: " + req.error));
                }
            }
        }

        /// <summary>
        /// Returns false unless the manifest has both a version and a url and both versions parse
        /// with System.Version. Parts compare as numbers, so 1.4.10 beats 1.4.9. A string such as
        /// 1.5-beta fails to parse and offers nothing.
        /// </summary>
        bool IsBehind()
        {
            if (latest == null || string.IsNullOrEmpty(latest.version) || string.IsNullOrEmpty(latest.url)) return false;
            Version remote, ours;
            return Version.TryParse(latest.version, out remote) && Version.TryParse(Application.version, out ours) && remote > ours;
        }

        IEnumerator CheckRoutine()
        {
            // With sharing off, the request carries e=off instead of the usage fields.
            using (UnityWebRequest req = UnityWebRequest.Get(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks + (SharingEnabled ? UsageQuery("launch") : "&e=off")))
            {
                req.timeout = 8;                       // never keep anyone waiting on a flaky connection
                req.SetRequestHeader("Cache-Control", "no-cache");
                yield return req.SendWebRequest();
                Debug.Log("[Usage] anonymous usage stats are " + (SharingEnabled ? "on (Options switches them off)" : "off"));
                // Any failure, timeouts included, leaves showing false, so the game runs on
                // without the dialog.
                if (req.result != UnityWebRequest.Result.Success) { Debug.Log("[Update] check skipped: " + req.error); yield break; }
                try { latest = JsonUtility.FromJson<Manifest>(req.downloadHandler.text); }
                catch (Exception e) { Debug.LogWarning("[Update] bad manifest: " + e.Message); yield break; }
            }
            if (!IsBehind()) yield break;
            Debug.Log("[Update] " + Application.version + " -> " + latest.version + " available");
            // latest is already set at this point, and OnGUI dereferences it as soon as this flag
            // is true.
            showing = true;
        }

        void BeginInstall()
        {
            if (installing) return;
            // On other platforms, or when the manifest has no hash, this opens the base address in
            // the browser instead of installing.
            if (Application.platform != RuntimePlatform.WindowsPlayer || string.IsNullOrEmpty(latest.sha256))
            {
                Application.OpenURL(BaseUrl);
                return;
            }
            installing = true; failed = false; progress = 0f; status = "Downloading...";
            StartCoroutine(InstallRoutine());
        }

        IEnumerator InstallRoutine()
        {
            // The name depends only on the version, so a retry reuses the same path, and the
            // delete below clears any earlier copy first.
            string dest = Path.Combine(Path.GetTempPath(), "DragonWars-Setup-" + latest.version + ".exe");
            // Delete any leftover from an earlier try.
            try { if (File.Exists(dest)) File.Delete(dest); } catch { }
            using (UnityWebRequest req = new UnityWebRequest(latest.url, "GET"))
            {
                // removeFileOnAbort removes the partial file if the request is aborted.
                req.downloadHandler = new DownloadHandlerFile(dest) { removeFileOnAbort = true };
                var op = req.SendWebRequest();
                while (!op.isDone)
                {
                    progress = req.downloadProgress;
                    // Divides by 1048576 bytes per MB, so a size of 52428800 shows as " / 50". A
                    // size of 0 omits the total.
                    string total = latest.size > 0 ? " / " + (latest.size / 1048576f).ToString("0") : "";
                    status = "Downloading...  " + (progress * 100f).ToString("0") + "%   (" + (req.downloadedBytes / 1048576f).ToString("0") + total + " MB)";
                    yield return null;
                }
                if (req.result != UnityWebRequest.Result.Success) { Fail("Download failed (" + req.error + ")."); yield break; }
            }
            // Fail safe against a bad download or a tampered server: check it on disk before running it.
            if (string.IsNullOrEmpty(latest.sha256))
            { try { File.Delete(dest); } catch { } Fail("The download could not be checked. Try again."); yield break; }
            {
                status = "Checking download..."; progress = -1f;
                // Hashing runs on a worker thread so a large file does not stall frames. The
                // digest becomes lowercase hex without dashes, matching the manifest value after
                // trimming and lowering.
                Task<string> hash = Task.Run(() => { using (SHA256 s = SHA256.Create()) using (FileStream f = File.OpenRead(dest)) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); });
                while (!hash.IsCompleted) yield return null;
                // A faulted task, for example when the file cannot be opened, is handled like a
                // mismatch.
                if (hash.IsFaulted || hash.Result != latest.sha256.Trim().ToLowerInvariant())
                { try { File.Delete(dest); } catch { } Fail("The download was damaged. Try again."); yield break; }
            }
            status = "Installing - the game will restart by itself..."; progress = -1f;
            // The pause gives OnGUI time to draw the installing message before the process starts.
            yield return new WaitForSecondsRealtime(0.5f);
            try
            {
                // Silent, deliberately - the player already asked for this update.
                ProcessStartInfo psi = new ProcessStartInfo(dest, "/SILENT /CLOSEAPPLICATIONS /NORESTART /SUPPRESSMSGBOXES");
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception e) { Fail("Could not start the installer (" + e.Message + ")."); yield break; }
            // A second pause, then Application.Quit, which ends the process that holds the game's
            // files.
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        void Fail(string message)
        {
            // Clearing installing re-enables the buttons, and failed relabels the first one as Try
            // again.
            installing = false; failed = true; status = message; progress = -1f;
        }

        void OnGUI()
        {
            if (!showing) return;
            // Styles are built on the first OnGUI call because GUI.skin is only usable inside
            // OnGUI.
            if (title == null)
            {
                title = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                title.normal.textColor = new Color(0.95f, 0.80f, 0.45f);
                body = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true, alignment = TextAnchor.UpperCenter };
                body.normal.textColor = new Color(0.92f, 0.90f, 0.85f);
                button = new GUIStyle(GUI.skin.button) { fontSize = 22 };
                panel = Tex(new Color(0.06f, 0.05f, 0.08f, 0.96f));
                back = Tex(new Color(0f, 0f, 0f, 0.60f));
                fill = Tex(new Color(0.82f, 0.70f, 0.30f));
            }
            // Same 1280x720 stage the game draws on, fitted so the dialog keeps its shape at any window size.
            float s = Screen.height / 720f;
            // Scale comes from height alone and the stage is centred horizontally. For example, a
            // 2560x1080 window gives s=1.5, a stage width of 1920 and an x offset of 320.
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 1280f * s) * 0.5f, 0f, 0f), Quaternion.identity, new Vector3(s, s, 1f));
            GUI.depth = -100;       // in front of the loading curtain
            // The backdrop is far wider than the stage, so it still covers wide windows in stage
            // coordinates.
            GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), back);
            Rect r = new Rect(340, 190, 600, 340);
            GUI.DrawTexture(r, panel);
            GUI.Label(new Rect(r.x, r.y + 14, r.width, 50), "A newer version is out", title);
            string notes = string.IsNullOrEmpty(latest.notes) ? "" : "\n\n" + latest.notes;
            GUI.Label(new Rect(r.x + 30, r.y + 76, r.width - 60, 110), "You have v" + Application.version + "\nLatest is v" + latest.version + notes, body);
            GUI.Label(new Rect(r.x + 30, r.y + 192, r.width - 60, 30), status, body);
            // The bar appears only while downloading, because hashing, installing and failure all
            // set progress to -1.
            if (installing && progress >= 0f)
            {
                Rect bar = new Rect(r.x + 40, r.y + 222, r.width - 80, 14);
                GUI.DrawTexture(bar, back);
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * progress, bar.height), fill);
            }
            // GUI.enabled is global state, so it is restored after the buttons are drawn.
            GUI.enabled = !installing;
            if (GUI.Button(new Rect(r.x + 60, r.y + 262, 230, 54), failed ? "Try again" : "Update now", button)) BeginInstall();
            // Later hides the dialog only for this run; the next launch checks again.
            if (GUI.Button(new Rect(r.x + 310, r.y + 262, 230, 54), "Later", button)) showing = false;
            GUI.enabled = true;
        }

        /// <summary>
        /// A 1x1 texture stretched by DrawTexture gives a flat-coloured rectangle.
        /// </summary>
        static Texture2D Tex(Color c) { Texture2D t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t; }
    }
}
