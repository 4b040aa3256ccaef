/*
 * Maps a 0..1 scroll fraction to the content's anchored position and back. The hidden size
 * (content minus viewport) is the travel range; x moves the content left as it grows, and y is
 * flipped so that 1 means the top.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Custom_UI
{
    /// <summary>
    /// ScrollRect proprio do jogo: o conteudo rola dentro da viewport; a posicao normalizada vai de
    /// (0,0) (esquerda, baixo) a (1,1) (direita, topo).
    /// </summary>
    public class Custom_ScrollRect : UIBehaviour
    {
        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;

        public RectTransform content { get { return m_Content; } set { m_Content = value; } }
        public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }

        /// <summary>
        /// Falls back to this object's own RectTransform when no viewport is set.
        /// </summary>
        RectTransform viewRect { get { return m_Viewport != null ? m_Viewport : (RectTransform)transform; } }

        Vector2 hiddenSize
        {
            get { return m_Content.rect.size - viewRect.rect.size; }
        }

        public Vector2 normalizedPosition
        {
            get
            {
                Vector2 hidden = hiddenSize, pos = m_Content.anchoredPosition;
                // An axis where the content fits (hidden size 0 or less) reads 0. Example: hidden
                // height 200 and anchored y 50 give 1 - 50/200 = 0.75.
                return new Vector2(hidden.x > 0f ? -pos.x / hidden.x : 0f, hidden.y > 0f ? 1f - pos.y / hidden.y : 0f);
            }
            set
            {
                Vector2 hidden = hiddenSize;
                // A negative hidden size is clamped to 0, so content that fits stays at the origin
                // whatever value is set.
                m_Content.anchoredPosition = new Vector2(-value.x * Mathf.Max(0f, hidden.x), (1f - value.y) * Mathf.Max(0f, hidden.y));
            }
        }
    }
}
