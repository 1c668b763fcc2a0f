// Stand-in for TextMesh Pro (TMPro): an input field holds the text that the user typed.
using UnityEngine;

namespace TMPro;

public class TMP_InputField : MonoBehaviour
{
    private string m_Text = "";
    public string text { get => m_Text; set => m_Text = value ?? ""; }
}
