/*
 * Runs the TranslationUpdater plug-in inside the stub engine and drives its checker, panels,
 * messages and settings as a player would, finding UI objects by path and invoking their buttons,
 * dropdowns and fields. The constructor resets the state the tests share: the scene roots, a fresh
 * current folder (which holds the stub's PlayerPrefs.json and Game_Data), the served repositories
 * and the URL redirect. Serve publishes a file into GitHost's folder with a chosen modification
 * time, which GitHost reports as the branch date. Until advances frames of 0.1 s game time until a
 * condition holds or 10 s of real time pass, and Wait, Text and Click build on it. Tests run one
 * at a time because all of this state is static or process-wide.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the plug-in as the host does, in a new game folder, with GitHost on 127.0.0.1 as both servers.
public class JobTests
{
    /// <summary>
    /// Panel ends with a slash so child names can be appended, and Shown trims that slash so Panel
    /// alone finds the panel itself; Message is both the clickable popup and Content's parent.
    /// </summary>
    const string Panel = "UpdatePanel(Clone)/", Message = "Message(Clone)", Content = "Message(Clone)/Content";
    /// <summary>
    /// Paths below Served in GitHost's owner/repo/branch/file layout: the plug-in is read from
    /// KF3TL's main branch and the translation pack from master.
    /// </summary>
    const string Translator = "Calrovia/KF3TL/main/KF3TL.dll", Pack = "Calrovia/CalroviaTranslationPack/master/Text/menu.txt";
    /// <summary>
    /// Shared by every test and emptied of its owner folders by the constructor; GitHost serves
    /// from it for the life of the process.
    /// </summary>
    static readonly string Served = Directory.CreateTempSubdirectory().FullName;
    static readonly string Prefix = StartGitHost();

    static string StartGitHost()
    {
        // Binding port 0 lets the system pick a free port, which is released and then handed to
        // HttpListener, since a prefix needs a fixed port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var listener = GitHost.Listen($"http://127.0.0.1:{port}/");
        // Background, so the serving loop, which never returns, does not keep the test process
        // alive.
        new Thread(() => GitHost.Serve(listener, Served)) { IsBackground = true }.Start();
        return $"http://127.0.0.1:{port}";
    }

    public JobTests()
    {
        // Objects left from an earlier test would otherwise be found by path and counted by the
        // Roots.Count check.
        Engine.Roots.Clear();
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        foreach (var owner in Directory.GetDirectories(Served)) Directory.Delete(owner, true);
        // Set again for each test because the first test points both hosts elsewhere.
        Environment.SetEnvironmentVariable("WEB_REDIRECT", $"https://api.github.com={Prefix} https://git.translation-host.example={Prefix}");
    }

    static void Serve(string path, string text, int minute)
    {
        path = Path.Combine(Served, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        // GitHost dates a branch by its newest file, so a larger minute gives a newer version, as
        // when the pack moves from minute 2 to 3.
        File.SetLastWriteTimeUtc(path, new DateTime(2026, 1, 1).AddMinutes(minute));
    }

    static UpdateHandler Start()
    {
        var host = new GameObject("BepInEx");
        Engine.Roots.Add(host.transform);
        // AddComponent runs the plug-in's Awake, after which the newest root is expected to hold
        // the UpdateHandler; otherwise this returns null and lookups under UpdateHandler(Clone)
        // fail.
        host.AddComponent(typeof(UpdateHandler).Assembly.GetType("TranslationUpdater.TranslationUpdater"));
        return Engine.Roots[^1].gameObject.GetComponent<UpdateHandler>();
    }

    // Its checks stopped before they ask anything.
    static UpdateHandler Idle()
    {
        var handler = Start();
        // Frame(0) runs Start without advancing time, and stopping the coroutines right after
        // leaves a handler that makes no web requests, for the UI-only tests.
        Engine.Frame(0);
        handler.StopAllCoroutines();
        return handler;
    }

    static bool Until(Func<bool> done)
    {
        // Each pass moves game time by 0.1 s and sleeps 1 ms so the web tasks on other threads can
        // progress; the 10 s limit is real time.
        for (var clock = Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < 10000; Thread.Sleep(1)) Engine.Frame(0.1f);
        return done();
    }

    static GameObject Shown(string path) => GameObject.Find("UpdateHandler(Clone)/" + path.TrimEnd('/'));
    /// <summary>
    /// Null on timeout, so Text and Click then throw and the test fails at the step that never
    /// appeared.
    /// </summary>
    static GameObject Wait(string path) => Until(() => Shown(path) != null) ? Shown(path) : null;
    static string Text(string path) => Wait(path).GetComponent<Text>().text;
    static void Click(string path) => Wait(path).GetComponent<Button>().onClick.Invoke();
    /// <summary>
    /// The default matches the label shown for an unset version, as in "Current: undefined".
    /// </summary>
    static string Stored(string key) => PlayerPrefs.GetString(key, "undefined");

    [Fact]
    public void StartShowsTheCheckerThenEachFailedCheckAndEnds()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // Port 1 is expected to refuse the GitHub request at once, while the listener, which is
        // never answered, keeps the Gitea request waiting; so after the first error the checker is
        // still shown ten frames later, and stopping the listener releases the second request.
        Environment.SetEnvironmentVariable("WEB_REDIRECT", $"https://api.github.com=http://127.0.0.1:1 https://git.translation-host.example=http://{silent.LocalEndpoint}");
        var handler = Start();
        Assert.NotNull(Wait("Checker/Settings"));
        Assert.Equal("Failed to check for update!\nError: No response from https://api.github.com/repos/Calrovia/KF3TL/branches/main", Text(Content));
        Click(Message);
        for (var i = 0; i < 10; i++) Engine.Frame(0.1f);
        Assert.NotNull(Shown("Checker"));
        silent.Stop();
        Assert.EndsWith(UpdateHandler.REPO_DEFAULT + "/branches/master", Text(Content));
        Click(Message);
        // The handler compares equal to null once destroyed, through the stub's == on destroyed
        // objects.
        Assert.True(Until(() => handler == null));
    }

    [Fact]
    public void FirstRunOffersBothAndIgnoringPersistentlyStoresWhatWasOffered()
    {
        Serve(Translator, "plugin", 1);
        Serve(Pack, "menu", 2);
        var handler = Start();
        Assert.StartsWith("First run detected.", Text(Content));
        Click(Message);
        Assert.Equal(("KF3TL Plugin Update", "Current: undefined"), (Text(Panel + "Header"), Text(Panel + "Current")));
        var translator = Text(Panel + "New");
        // Persistent ignoring stores each offered version, so the second start finds nothing new
        // and ends without a panel.
        Click(Panel + "IgnorePersistent");
        Assert.Equal("Translation pack", Text(Panel + "Header"));
        var translation = Text(Panel + "New");
        Click(Panel + "IgnorePersistent");
        Assert.Equal((translator, translation), ("Update: " + Stored(UpdateHandler.TRANSLATOR_VER), "Update: " + Stored(UpdateHandler.TRANSLATION_VER)));
        Assert.True(Until(() => handler == null));

        handler = Start();
        // Waiting for either outcome lets a wrongly shown panel fail at once instead of after the
        // timeout.
        Assert.True(Until(() => handler == null || Shown(Panel) != null));
        Assert.True(handler == null);
    }

    [Fact]
    public void TranslatorDownloadSavesTheZipAndShowsItInExplorer()
    {
        // A shell script named explorer.exe, put first on PATH, records the argument the plug-in
        // launches Explorer with.
        File.WriteAllText("explorer.exe", "#!/bin/sh\nprintf %s \"$1\" > explorer.txt\n");
        File.SetUnixFileMode("explorer.exe", UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", Directory.GetCurrentDirectory() + ":" + Environment.GetEnvironmentVariable("PATH"));
        Serve(Translator, "plugin", 1);
        PlayerPrefs.SetString(UpdateHandler.TRANSLATOR_VER, "old");
        Start();
        Assert.Equal("Current: old", Text(Panel + "Current"));
        // With a version already stored, the panel offers no IgnorePersistent button.
        Assert.Null(Shown(Panel + "IgnorePersistent"));
        var offered = Text(Panel + "New");
        Click(Panel + "Download");
        Assert.StartsWith("New version downloaded as KF3TL.zip.", Text(Content));
        // GitHost zips the branch under a top folder named after the repository, hence the entry
        // KF3TL/KF3TL.dll.
        using (var zip = ZipFile.OpenRead("KF3TL.zip"))
            Assert.Equal("plugin", new StreamReader(zip.GetEntry("KF3TL/KF3TL.dll").Open()).ReadToEnd());
        Assert.Equal(offered, "Update: " + Stored(UpdateHandler.TRANSLATOR_VER));
        Click(Message);
        Assert.Null(Shown(Panel));
        Assert.True(Until(() => File.Exists("explorer.txt")));
        // Game_Data/.. comes from the stub's Application.dataPath; the expected path uses Windows
        // separators after /select,.
        Assert.Equal("/select," + (Directory.GetCurrentDirectory() + "/Game_Data/../KF3TL.zip").Replace('/', '\\'), File.ReadAllText("explorer.txt"));
    }

    [Fact]
    public void TranslationDownloadInstallsIntoTheGameFolderAndAFailedOneIsReported()
    {
        Serve(Translator, "plugin", 1);
        Serve(Pack, "menu", 2);
        PlayerPrefs.SetString(UpdateHandler.TRANSLATOR_VER, "old");
        var handler = Start();
        // Ignore skips the plug-in for this run only, so the pack panel follows and the plug-in is
        // offered again on the next start.
        Click(Panel + "Ignore");
        var offered = Text(Panel + "New");
        Click(Panel + "Download");
        Assert.StartsWith("Update completed!", Text(Content));
        // The pack installs relative to the current folder, the parent of Game_Data.
        Assert.Equal("menu", File.ReadAllText("Text/menu.txt"));
        Assert.Equal(offered, "Update: " + Stored(UpdateHandler.TRANSLATION_VER));
        Click(Message);
        Assert.True(Until(() => handler == null));

        Serve(Pack, "menu 2", 3);
        handler = Start();
        Wait(Panel);
        // Removing the plug-in's repository after its panel is shown makes its download fail.
        Directory.Delete(Served + "/Calrovia/KF3TL", true);
        Click(Panel + "Download");
        Assert.StartsWith("Failed to download the update!\nDownload", Text(Content));
        Click(Message);
        // The pack panel follows the failed download and shows as current the version installed in
        // the first part.
        Assert.Equal(offered.Replace("Update", "Current"), Text(Panel + "Current"));
        Directory.Delete(Served + "/Calrovia/CalroviaTranslationPack", true);
        Click(Panel + "Download");
        // With the pack repository gone too, its download fails with the settings hint.
        Assert.Equal("Failed to download the update!\nCheck your settings.", Text(Content));
        Assert.True(Until(() => handler == null));
    }

    [Fact]
    public void SettingsChooseTheRepositoryClearVersionsAndRestartOnlyWhenChanged()
    {
        Serve("Other/Pack/master/other.txt", "other", 3);
        PlayerPrefs.SetString(UpdateHandler.TRANSLATOR_VER, "v1");
        PlayerPrefs.SetString(UpdateHandler.TRANSLATION_VER, "v2");
        var first = Start();
        Click("Checker/Settings");
        // Closing without a change only hides Settings.
        Click("Settings/Close");
        Assert.Null(Shown("Settings"));
        Click("Checker/Settings");
        Assert.Equal(("Updater Version: 1.2.0", "KF3TL Version:\nv1"), (Text("Settings/UpdaterVersion"), Text("Settings/TranslatorVersion")));
        var url = Wait("Settings/Url").GetComponent<InputField>();
        Assert.Equal((UpdateHandler.REPO_DEFAULT, false), (url.text, url.interactable));
        // Choosing repository 1 unlocks the URL field, which then takes a Gitea-form address on
        // GitHost.
        Wait("Settings/Repository").GetComponent<Dropdown>().value = 1;
        Assert.True(url.interactable);
        url.onEndEdit.Invoke(Prefix + "/api/v1/repos/Other/Pack");
        Click("Settings/ClearTranslator");
        Click("Settings/ClearTranslation");
        Assert.Equal("Translation Version:\nundefined", Text("Settings/TranslationVersion"));
        Assert.True(first != null);
        Click("Settings/Close");
        // Closing after changes destroys the handler and starts it again.
        Assert.True(first == null);

        // The restarted check of the plug-in fails because KF3TL is not served in this test.
        Assert.StartsWith("Failed to check for update!", Text(Content));
        Click(Message);
        Assert.Equal("Current: undefined", Text(Panel + "Current"));
        // A folder named like the pack's file blocks writing it, so the install fails and the
        // stored version stays cleared.
        Directory.CreateDirectory("other.txt");
        Click(Panel + "Download");
        Assert.StartsWith("Failed to install the update!", Text(Content));
        Assert.Equal("undefined", Stored(UpdateHandler.TRANSLATION_VER));
        // Only the test's BepInEx host is left once the restarted handler ends.
        Assert.True(Until(() => Engine.Roots.Count == 1));
    }

    [Fact]
    public void PopupMessageClosesAfterItsTimeOrOnAClickThenFinishes()
    {
        var handler = Idle();
        var finished = 0;
        // Parented under the handler so the Message path finds it.
        var message = UnityEngine.Object.Instantiate(handler.PanelMessage, handler.transform).Init("Timed", 1);
        message.OnFinishedAction = () => finished++;
        // Three frames of 0.3 s reach 0.9 s, short of the 1 s given to Init; the fourth reaches
        // 1.2 s, closes it and calls OnFinishedAction once.
        for (var i = 0; i < 3; i++) Engine.Frame(0.3f);
        Assert.True(message != null && finished == 0);
        Engine.Frame(0.3f);
        Assert.True(message == null && finished == 1);

        message = UnityEngine.Object.Instantiate(handler.PanelMessage, handler.transform).Init("Clicked", 100);
        message.OnFinishedAction = () => finished++;
        // A click closes it long before its 100 s.
        Click(Message);
        Assert.True(message == null && finished == 2);
    }

    [Fact]
    public void ProgressBarShowsItsPercentageOnlyBetweenZeroAndOne()
    {
        var progress = Idle().UpdateProgress;
        progress.SetUpdateProgress(0.1234f);
        // 0.1234 is shown as a percentage with two decimals.
        Assert.Equal(("12.34%", 0.1234f), (Text("Progress/Text"), Wait("Progress").GetComponent<Slider>().value));
        progress.SetUpdateProgress(1);
        Assert.Null(Shown("Progress"));
        progress.SetUpdateProgress(0.5f);
        // Zero hides the bar as 1 does, even after a value in between.
        progress.SetUpdateProgress(0);
        Assert.Null(Shown("Progress"));
    }

    [Fact]
    public void HandlerEndsFiveFramesAfterNoChildIsActive()
    {
        var handler = Idle();
        handler.UpdateChecker.SetActive(true);
        // Ten frames with a child active keep the handler alive.
        for (var i = 0; i < 10; i++) Engine.Frame(0.1f);
        handler.UpdateChecker.SetActive(false);
        // Five frames after the child is hidden the handler still exists; the sixth destroys it.
        for (var i = 0; i < 5; i++) Engine.Frame(0.1f);
        Assert.True(handler != null);
        Engine.Frame(0.1f);
        Assert.True(handler == null);
    }
}
