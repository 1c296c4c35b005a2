// Stand-in for TextMeshPro: the text component, holding its text. Nothing is drawn.
namespace TMPro
{
    // Stand-in for TextMeshPro's text component.
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text;
    }
}
