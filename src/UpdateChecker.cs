/*
 * Status indicator whose settings button opens the owning handler's settings panel; the handler
 * shows and hides it.
 */
using UnityEngine;

public class UpdateChecker : MonoBehaviour
{
    public UpdateHandler Handler;

    public void OpenSettings()
    {
        Handler.OpenSettingsDetached();
    }

    public void SetActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
