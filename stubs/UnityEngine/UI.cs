// Stand-in for Unity's UI controls and BepInEx's two plug-in types: only what src/, stubs/Game and tests/ call.
namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text;
    }

    public class Slider : MonoBehaviour
    {
        public float value;
    }

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick;
    }

    public class InputField : MonoBehaviour
    {
        public string text;
        public bool interactable = true;
        public UnityEvent onEndEdit;
    }

    public class Dropdown : MonoBehaviour
    {
        int current;
        public UnityEvent onValueChanged;

        public int value
        {
            get => current;
            // Any int is kept, whereas Unity's Dropdown clamps the value to its range of options.
            set
            {
                if (current == value) return;
                current = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetValueWithoutNotify(int input) => current = input;
    }
}

namespace BepInEx
{
    public class BepInPlugin : System.Attribute
    {
        public BepInPlugin(string guid, string name, string version) { }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
}
