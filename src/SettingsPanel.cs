/*
 * Settings dialog for choosing the translation repository and clearing the stored versions. Every
 * change is written to PlayerPrefs at once and sets a change flag. Closing a flagged panel
 * rebuilds the whole update handler, so the checks run again with the new settings.
 */
using UnityEngine;
using UnityEngine.UI;

public class SettingsPanel : MonoBehaviour
{
    public UpdateHandler Handler;

    public Dropdown DdRepository;
    public InputField InRepositoryUrl;

    public Text TextUpdaterVersion;
    public Text TextTranslatorVersion;
    public Text TextTranslationVersion;

    /// <summary>
    /// Set by every edit handler and read only on close.
    /// </summary>
    private bool _settingsChanged;

    public SettingsPanel Init(string updaterVersion)
    {
        _settingsChanged = false;
        TextUpdaterVersion.text = "Updater Version: " + updaterVersion;
        TextTranslatorVersion.text = "KF3TL Version:\n" + PlayerPrefs.GetString(UpdateHandler.TRANSLATOR_VER, "undefined");
        TextTranslationVersion.text = "Translation Version:\n" + PlayerPrefs.GetString(UpdateHandler.TRANSLATION_VER, "undefined");

        int customRepo = PlayerPrefs.GetInt(UpdateHandler.REPO_CUSTOM_NAME, 0);
        // Applying the stored choice writes prefs and sets the change flag, so the flag is reset
        // again below. SetValueWithoutNotify keeps the dropdown from calling OnSourceDropdown a
        // second time.
        OnSourceDropdown(customRepo);
        DdRepository.SetValueWithoutNotify(customRepo);
        _settingsChanged = false;
        gameObject.SetActive(true);
        transform.SetAsLastSibling();
        return this;
    }

    public void OnSourceDropdown(int choice)
    {
        switch (choice)
        {
            case 0:
                PlayerPrefs.SetInt(UpdateHandler.REPO_CUSTOM_NAME, 0);
                InRepositoryUrl.text = UpdateHandler.REPO_DEFAULT;
                InRepositoryUrl.interactable = false;
                break;
            case 1:
                PlayerPrefs.SetInt(UpdateHandler.REPO_CUSTOM_NAME, 1);
                // The custom choice shows the last saved custom URL, or the default one if none
                // was saved yet.
                InRepositoryUrl.text = PlayerPrefs.GetString(UpdateHandler.REPO_CUSTOM_URL, UpdateHandler.REPO_DEFAULT);
                InRepositoryUrl.interactable = true;
                break;
        }
        PlayerPrefs.Save();
        _settingsChanged = true;
    }

    public void OnSourceEditFinished(string text)
    {
        PlayerPrefs.SetString(UpdateHandler.REPO_CUSTOM_URL, text);
        PlayerPrefs.Save();
        _settingsChanged = true;
    }

    public void OnClearTranslatorButton()
    {
        // Storing undefined makes the next KF3TL check treat the install as a first run and offer
        // the update.
        PlayerPrefs.SetString(UpdateHandler.TRANSLATOR_VER, "undefined");
        PlayerPrefs.Save();
        TextTranslatorVersion.text = "KF3TL Version:\n" + PlayerPrefs.GetString(UpdateHandler.TRANSLATOR_VER, "undefined");
        _settingsChanged = true;
    }

    public void OnClearTranslationButton()
    {
        PlayerPrefs.SetString(UpdateHandler.TRANSLATION_VER, "undefined");
        PlayerPrefs.Save();
        TextTranslationVersion.text = "Translation Version:\n" + PlayerPrefs.GetString(UpdateHandler.TRANSLATION_VER, "undefined");
        _settingsChanged = true;
    }

    public void OnSettingsClose()
    {
        if (_settingsChanged)
        {
            // Destroying the handler and instantiating a fresh one from the asset bundle restarts
            // the startup checks with the saved repository.
            Handler.StopAllCoroutines();
            Destroy(Handler.gameObject);
            UpdateHandler.Create();
            return;
        }
        gameObject.SetActive(false);
    }
}
