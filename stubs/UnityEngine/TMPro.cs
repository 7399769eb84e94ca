// Stand-in of TextMesh Pro's UI text and input field.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        public virtual string text { get => this.m_text; set => this.m_text = value ?? ""; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>
    /// Unlike TextMesh Pro's input field, this one has no caret, selection, submit or end-edit
    /// events.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        [SerializeField] private string m_Text = "";
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();

        /// <summary>Setting a different text raises onValueChanged, as typing does.</summary>
        public string text
        {
            get => this.m_Text;
            set
            {
                value ??= "";
                if (value == this.m_Text) return;
                this.m_Text = value;
                this.onValueChanged.Invoke(value);
            }
        }
    }
}
