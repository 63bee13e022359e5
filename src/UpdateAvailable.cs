/*
 * Prompt that shows a current and a new version and forwards its three button clicks to callbacks
 * assigned by UpdateHandler. A button whose callback is unset does nothing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class UpdateAvailable : MonoBehaviour
{
    public Text Header;
    public Text CurrentVersion;
    public Text NewVersion;

    public Action OnDownloadAction;
    public Action OnIgnoreAction;
    public Action OnIgnorePersistentAction;

    /// <summary>
    /// Hidden by the caller when persistent ignore is not offered.
    /// </summary>
    public Button IgnorePersistentButton;

    public UpdateAvailable Init(string title, string currentVersion, string newVersion)
    {
        Header.text = title;
        CurrentVersion.text = "Current: " + currentVersion;
        NewVersion.text = "Update: " + newVersion;
        gameObject.SetActive(true);
        return this;
    }

    public void OnDownload()
    {
        OnDownloadAction?.Invoke();
    }

    public void OnIgnore()
    {
        OnIgnoreAction?.Invoke();
    }

    public void OnIgnorePersistent()
    {
        OnIgnorePersistentAction?.Invoke();
    }
}
