// Stand-in for TextMeshPro's UI text: only the members the plug-in calls.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Vector4 margin { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
    }
}
