/*
 * Runs the update flow from an embedded asset bundle. On start it checks the KF3TL branch and then
 * the translation repository, each time comparing a commit date string from a branch API with the
 * one stored in PlayerPrefs. A mismatch shows an UpdateAvailable prompt, and the check waits until
 * that prompt is destroyed, so prompts appear one at a time. Downloads report progress to the
 * slider. KF3TL is saved as a zip for manual install, while the translation pack is extracted into
 * the working directory. Popups and prompts are spawned as children, and the handler destroys
 * itself once no child is active.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

public class UpdateHandler : MonoBehaviour
{
    [Header("Message")]
    public PopupMessage PanelMessage;

    [Header("UpdateChecker")]
    public UpdateChecker UpdateChecker;

    [Header("UpdateProgress")]
    public ProgressSlider UpdateProgress;

    [Header("UpdateAvailable")]
    public UpdateAvailable UpdatePanel;

    [Header("Settings")]
    public SettingsPanel PanelSettings;

    /// <summary>
    /// Filled in by the plugin's Awake before Create, and shown in the settings panel.
    /// </summary>
    public static string PluginVersion = "1.0.0";

    public const string REPO_DEFAULT = "https://git.translation-host.example/api/v1/repos/Calrovia/CalroviaTranslationPack";
    /// <summary>
    /// PlayerPrefs keys. The version keys hold a remote commit date string, or undefined when none
    /// is stored.
    /// </summary>
    public const string TRANSLATION_VER = "translationVersion";
    public const string TRANSLATOR_VER = "KF3TLVersion";
    public const string REPO_CUSTOM_URL = "customRepositoryUrl";
    public const string REPO_CUSTOM_NAME = "customRepository";

    public static void Create()
    {
        // The bundle holds the handler prefab. Unloading with false frees the bundle but keeps the
        // instantiated copy alive.
        var asset = AssetBundle.LoadFromMemory(LoadResource("UpdateHandler.asset"));
        Instantiate(asset.LoadAsset("UpdateHandler"));
        asset.Unload(false);
    }

    public static byte[] LoadResource(string fileName)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        // Embedded resources are looked up with the assembly name as a prefix, and a missing one
        // yields null.
        fileName = assembly.GetName().Name + "." + fileName;
        byte[] result;
        using (Stream stream = assembly.GetManifestResourceStream(fileName))
        {
            if (stream == null)
                return null;
            result = new byte[stream.Length];
            stream.Read(result, 0, result.Length);
        }
        Console.WriteLine(result.Length);
        return result;
    }

    public IEnumerator Start()
    {
        // Runs as a coroutine. The checks run strictly in sequence: the translation check starts
        // only after the KF3TL check and any prompt it raised have finished, and the indicator
        // stays up five seconds longer.
        yield return 0;
        transform.SetAsLastSibling();
        UpdateChecker.SetActive(true);
        yield return CheckKF3TLUpdate();
        yield return CheckTranslationUpdate();
        yield return new WaitForSeconds(5f);
        UpdateChecker.SetActive(false);
    }

    /// <summary>
    /// Counts consecutive frames in which no child is active.
    /// </summary>
    private int _idleFrames = 0;

    private void Update()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            if (transform.GetChild(i).gameObject.activeSelf)
            {
                _idleFrames = 0;
                return;
            }
        }
        // Any active child resets the counter. With all children hidden, counts 0 to 4 increment
        // and 5 destroys, so the handler goes on the sixth idle frame.
        if (_idleFrames >= 5)
        {
            Destroy(gameObject);
        }
        else
        {
            _idleFrames++;
        }
    }

    public IEnumerator CheckKF3TLUpdate()
    {
        string currentVersion = PlayerPrefs.GetString(TRANSLATOR_VER, "undefined");
        // A stored undefined marks a first run, which gets an explanatory message and the
        // persistent ignore option.
        bool firstRun = currentVersion == "undefined";

        BranchCheckResult result = null;

        yield return GetRepoVersion("https://api.github.com/repos/Calrovia/KF3TL/branches/main", (data) => result = data);

        if (result == null || !result.Success)
        {
            if (result == null)
            {
                yield return SetAwaitableMessage("Failed to get response from server", 5);
            }
            else
            {
                yield return SetAwaitableMessage("Failed to check for update!\nError: " + result.Error, 5);
            }
            yield break;
        }

        if (firstRun)
        {
            yield return SetAwaitableMessage("First run detected. Press Ignore on next prompt if you have the newest version of KF3TL", 150);
        }

        // Versions are compared only for inequality, so any differing date string, older or newer,
        // counts as an update.
        if (result.Version != currentVersion)
        {
            UpdateAvailable panel = Instantiate(UpdatePanel, transform);
            panel.Init("KF3TL Plugin Update", currentVersion, result.Version);
            panel.OnDownloadAction = () =>
            {
                StartCoroutine(UpdateKF3TL(result.Version, () =>
                {
                    Destroy(panel.gameObject);
                }));
                // The prompt is hidden rather than destroyed, so the wait below keeps blocking
                // until the download's onComplete destroys it.
                panel.gameObject.SetActive(false);
            };
            panel.OnIgnoreAction = () => Destroy(panel.gameObject);
            // Persistent ignore is offered only on a first run; otherwise its button is hidden. A
            // destroyed prompt compares equal to null, which ends the wait loop.
            if (firstRun) panel.OnIgnorePersistentAction = () =>
            {
                // Recording the remote version marks the current install as up to date without
                // downloading.
                PlayerPrefs.SetString(TRANSLATOR_VER, result.Version);
                PlayerPrefs.Save();
                Destroy(panel.gameObject);
            };
            else panel.IgnorePersistentButton.gameObject.SetActive(false);
            while (panel != null) yield return 0;
        }
    }

    public IEnumerator UpdateKF3TL(string version, Action onComplete)
    {
        byte[] bytes = null;
        yield return DownloadBytes("https://api.github.com/repos/Calrovia/KF3TL/zipball/main", (newBytes) => bytes = newBytes, UpdateProgress.SetUpdateProgress);
        // Reporting 1 hides the slider once the download ends.
        UpdateProgress.SetUpdateProgress(1);

        if (bytes == null || bytes.Length == 0)
        {
            yield return SetAwaitableMessage("Failed to download the update!\nDownload new version from https://github.com/Calrovia/KF3TL", 15);
            onComplete?.Invoke();
            yield break;
        }
        // The zip goes into the folder above the data folder. The stored version is updated as
        // soon as the zip is written, before the user installs it.
        string path = Application.dataPath + "/../KF3TL.zip";
        File.WriteAllBytes(path, bytes);
        PlayerPrefs.SetString(TRANSLATOR_VER, version);
        PlayerPrefs.Save();

        UpdateProgress.SetActive(false);
        Instantiate(PanelMessage, transform).Init("New version downloaded as KF3TL.zip. Please close the game and install it.", 150).OnFinishedAction = () =>
        {
            // After the message closes, Explorer opens with the zip selected, which needs
            // backslash separators; onComplete then destroys the prompt.
            System.Diagnostics.Process.Start("explorer.exe", "/select," + path.Replace("/", "\\"));
            onComplete?.Invoke();
        };
    }

    public IEnumerator CheckTranslationUpdate()
    {
        // Repository choice 0 uses the default URL; any other value uses the saved custom URL.
        string repoUrl = PlayerPrefs.GetInt(REPO_CUSTOM_NAME, 0) == 0 ? REPO_DEFAULT : PlayerPrefs.GetString(REPO_CUSTOM_URL, REPO_DEFAULT);

        string currentVersion = PlayerPrefs.GetString(TRANSLATION_VER, "undefined");
        BranchCheckResult result = null;
        yield return GetRepoVersion(repoUrl + "/branches/master", (data) => result = data);

        if (result == null || !result.Success)
        {
            // On failure the indicator is hidden at once, rather than after the five-second delay
            // in Start.
            UpdateChecker.SetActive(false);
            if (result == null)
            {
                yield return SetAwaitableMessage("Failed to get response from server", 5);
            }
            else
            {
                yield return SetAwaitableMessage("Failed to check for update!\nError: " + result.Error, 5);
            }
            yield break;
        }

        if (result.Version != currentVersion)
        {
            UpdateAvailable panel = Instantiate(UpdatePanel, transform);
            panel.Init("Translation pack", currentVersion, result.Version);
            panel.OnDownloadAction = () =>
            {
                StartCoroutine(UpdateTranslation(result.Version, () =>
                {
                    Destroy(panel.gameObject);
                }));
                panel.gameObject.SetActive(false);
            };
            panel.OnIgnoreAction = () => Destroy(panel.gameObject);
            // Unlike KF3TL, the translation pack always offers persistent ignore.
            panel.OnIgnorePersistentAction = () =>
            {
                PlayerPrefs.SetString(TRANSLATION_VER, result.Version);
                PlayerPrefs.Save();
                Destroy(panel.gameObject);
            };
            do
            {
                yield return 0;
            }
            while (panel != null);
        }
    }

    public IEnumerator UpdateTranslation(string version, Action onComplete)
    {
        byte[] bytes = null;
        string repoUrl = PlayerPrefs.GetInt(REPO_CUSTOM_NAME, 0) == 0 ? REPO_DEFAULT : PlayerPrefs.GetString(REPO_CUSTOM_URL, REPO_DEFAULT);
        // The download URL is rebuilt from the current settings rather than taken from the check.
        yield return DownloadBytes(repoUrl + "/archive/master.zip", (newBytes) => bytes = newBytes, UpdateProgress.SetUpdateProgress);
        UpdateProgress.SetUpdateProgress(1);

        if (bytes == null || bytes.Length == 0)
        {
            yield return SetAwaitableMessage("Failed to download the update!\nCheck your settings.", 5);
            onComplete?.Invoke();
            yield break;
        }
        // No yield appears in this try, since C# forbids yield return inside a try that has a
        // catch; the error popup is therefore not awaited.
        try
        {
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    // A trailing separator makes the prefix test exact: a base of C:\Game\ does
                    // not match C:\GameOld\x.
                    string baseDirectory = Path.GetFullPath(Directory.GetCurrentDirectory());
                    if (!baseDirectory.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        baseDirectory += Path.DirectorySeparatorChar;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.Name == "") continue; // skip folder entries
                        // Strips the archive's top folder, so Pack/BepInEx/a.txt becomes
                        // BepInEx/a.txt relative to the working directory.
                        string trimmedFileName = entry.FullName.Split(new char[] { '/' }, 2)[1];
                        string targetPath = Path.GetFullPath(Path.Combine(baseDirectory, trimmedFileName));
                        // Entries that resolve outside the working directory, such as through ..,
                        // are skipped.
                        if (!targetPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase)) continue;
                        string directory = Path.GetDirectoryName(targetPath);
                        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                        // Existing files are overwritten.
                        entry.ExtractToFile(targetPath, true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Instantiate(PanelMessage, transform).Init("Failed to install the update!\nError:" + ex.Message, 5).OnFinishedAction = onComplete;
            yield break;
        }
        // The version is stored only after every entry has been extracted without an exception.
        PlayerPrefs.SetString(TRANSLATION_VER, version);
        PlayerPrefs.Save();

        UpdateProgress.SetActive(false);
        Instantiate(PanelMessage, transform).Init("Update completed! Please restart the game to apply it.", 5).OnFinishedAction = onComplete;
    }

    /// <summary>
    /// DownloadText always calls back, so this always produces a result. A failed request arrives
    /// as null and becomes an error result naming the URL.
    /// </summary>
    private IEnumerator GetRepoVersion(string url, Action<BranchCheckResult> callback)
    {
        BranchCheckResult result = null;
        yield return DownloadText(url, (json) =>
        {
            try
            {
                if (string.IsNullOrEmpty(json))
                {
                    throw new Exception("No response from " + url);
                }
                result = new BranchCheckResult();
                BranchInfo info = JObject.Parse(json).ToObject<BranchInfo>();
                // Prefers a top-level commit timestamp and falls back to
                // commit.commit.author.date, as in GitHub's branch response. A missing commit
                // object throws and is reported as an error.
                result.Version = info.commit.timestamp ?? info.commit.commit.author.date;

                result.Success = true;
            }
            catch (Exception ex)
            {
                // The result may already exist if parsing failed after it was created.
                if (result == null) result = new BranchCheckResult();
                result.Error = ex.Message;
                result.Success = false;
            }
        }
        );
        callback.Invoke(result);
    }

    /// <summary>
    /// Blocks the calling coroutine until the popup is destroyed by its timer or by a click.
    /// </summary>
    private IEnumerator SetAwaitableMessage(string message, float time)
    {
        var msg = Instantiate(PanelMessage, transform).Init(message, time);
        do
        {
            yield return 0;
        }
        while (msg != null);
    }

    public void OpenSettingsDetached()
    {
        // Ignores repeat clicks while the panel is open.
        if (PanelSettings.gameObject.activeSelf) return;
        StartCoroutine(OpenSettings());
    }

    /// <summary>
    /// Keeps a coroutine alive while the panel is visible; it ends when the panel is hidden or the
    /// handler is destroyed.
    /// </summary>
    private IEnumerator OpenSettings()
    {
        PanelSettings.Init(PluginVersion);
        do
        {
            yield return 0;
        }
        while (PanelSettings.gameObject.activeSelf);
    }

#pragma warning disable CA2000
    public static IEnumerator DownloadBytes(string url, Action<byte[]> callback, Action<float> onProgressChanged = null)
    {
        UnityWebRequest www = UnityWebRequest.Get(url);
        var request = www.SendWebRequest();
        // Polls instead of yielding the operation, so progress is reported every frame. The early
        // zero values keep the slider hidden until bytes arrive.
        while (!request.isDone)
        {
            onProgressChanged?.Invoke(request.progress);
            yield return 0;
        }

        // Any non-success result, HTTP errors included, reports null, which callers treat like an
        // empty download.
        if (www.result != UnityWebRequest.Result.Success)
        {
            callback.Invoke(null);
        }
        else
        {
            callback.Invoke(www.downloadHandler.data);
        }
        // Disposed only after the callback has taken the data.
        www.Dispose();
    }
#pragma warning restore CA2000

    /// <summary>
    /// Works like DownloadBytes but without progress, yielding the request's own operation.
    /// </summary>
    public static IEnumerator DownloadText(string url, Action<string> callback)
    {
        UnityWebRequest www = UnityWebRequest.Get(url);
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            callback.Invoke(null);
        }
        else
        {
            callback.Invoke(www.downloadHandler.text);
        }
        www.Dispose();
    }

    /// <summary>
    /// Mirrors the branch JSON, and fields absent from a response stay null. GetRepoVersion reads
    /// only commit.timestamp and commit.commit.author.date.
    /// </summary>
    [Serializable]
    public class BranchInfo
    {
        public CommitInfo commit;

        [Serializable]
        public class CommitInfo
        {
            public string id;
            public string sha;
            public string timestamp;
            public CommitInfo2 commit;

            [Serializable]
            public class CommitInfo2
            {
                public AuthorInfo author;

                [Serializable]
                public class AuthorInfo
                {
                    public string date;
                }
            }
        }
    }

    /// <summary>
    /// Version is set on success and Error on failure, with Success telling which one applies.
    /// </summary>
    public class BranchCheckResult
    {
        public bool Success;
        public string Version;
        public string Error;
    }
}
