/*
 * Shows a text popup that closes itself after a countdown or on a click, running OnFinishedAction
 * once either way and then destroying its game object.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class PopupMessage : MonoBehaviour
{
    public Text Content;

    public float MessageTime;

    public Action OnFinishedAction;

    public PopupMessage Init(string message, float time = 2f)
    {
        Content.text = message;
        MessageTime = time;
        gameObject.SetActive(true);
        return this;
    }

    private void Update()
    {
        if (MessageTime > 0)
        {
            MessageTime -= Time.deltaTime;
            if (MessageTime <= 0)
            {
                OnFinishedAction?.Invoke();
                Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, so the callback below still runs after this
    /// call.
    /// </summary>
    public void OnClick()
    {
        Destroy(gameObject);
        OnFinishedAction?.Invoke();
    }
}
