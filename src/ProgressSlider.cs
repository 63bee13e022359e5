/*
 * Shows a download fraction on a slider with a percentage label, and hides itself at 0 or at
 * completion.
 */
using UnityEngine;
using UnityEngine.UI;

public class ProgressSlider : MonoBehaviour
{
    public Slider SlUpdateProgress;
    public Text TextUpdateProgress;

    public void SetUpdateProgress(float value)
    {
        if (value == 0 || value >= 1)
        {
            SetActive(false);
            return;
        }
        SetActive(true);
        SlUpdateProgress.value = value;
        // Keeps two decimal places: 0.4567 becomes 4567 after rounding, then 45.67%.
        TextUpdateProgress.text = $"{Mathf.Round(value * 10000) / 100f}%";
    }

    public void SetActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
