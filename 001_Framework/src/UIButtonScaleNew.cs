/*
 * Tweens a target's scale with DOTween, to pressed on pointer down and back on pointer up, each
 * over duration seconds. The target defaults to this transform at Start.
 */
using UnityEngine; 
using UnityEngine.EventSystems;
using DG.Tweening;

public class UIButtonScaleNew : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler
{
    /// <summary>
    /// Always Vector3.one, so release returns to unit scale rather than to the target's starting
    /// scale.
    /// </summary>
    private Vector3 mScale;

    public Transform tweenTarget;

    public Vector3 pressed = new Vector3(0.95f, 0.95f, 0.95f);

    public float duration = 0.2f;

    public UIButtonScaleNew()
    {
        this.mScale = Vector3.one;
    }

    private void Start()
    {
        if (this.tweenTarget == null)
        {
            this.tweenTarget = this.transform;
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (!base.enabled)
        {
            return;
        }
        tweenTarget.DOScale(this.pressed, this.duration);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
         
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (!base.enabled)
        {
            return;
        }
        tweenTarget.DOScale(this.mScale, this.duration);
    }
}
