/*
 * Scrolls a single line of text sideways inside a masked rect when the text is wider than the
 * mask. It uses two copies of the text placed one cycle apart, so one copy follows the other.
 * Setting text marks it dirty, and ResetContainer measures the width, lays out the copies and
 * decides whether to scroll. Update then shifts the container left and moves any copy that has
 * left the view ahead of the other.
 */
using UnityEngine;
using UnityEngine.UI;

public class AutoScrollText : MonoBehaviour
{
    #region private member
    private RectTransform _container;
    private RectTransform _mask;
    private Text[] _texts = new Text[2];

    private float _distance;
    private float _overall;
    private float _overall2;
    private bool _inited = false;

    private float _leftBound;
    private float _startTime;

    private float _interSection = 50;
    private bool _dirty = true;
    #endregion

    #region public member

    public string _txt;
    public float _speed = 0.8f;
    public bool _scroll = false;
    public string text
    {
        set
        {
            _txt = value;
            _dirty = true;
            // Before OnEnable has run, this only stores the text; OnEnable applies it.
            SetText();
        }
    }

    void Awake()
    {
        _mask = GetComponent<RectTransform>();
        _container = transform.GetChild(0).GetComponent<RectTransform>();
        // This is the gap kept between the end of one copy and the start of the next; a 300-wide
        // mask gives 250. It is measured once here, so later mask resizes do not change it.
        _distance = _mask.rect.width - _interSection;

        _texts[0] = _container.GetChild(0).GetComponent<Text>();
        _texts[1] = _container.GetChild(1).GetComponent<Text>();
    }

    void OnEnable()
    {
        _dirty = true;

        _container.pivot = new Vector2(0.0F, 0.5F);
        _texts[0].rectTransform.pivot = new Vector2(0.0F, 0.5F);
        _texts[1].rectTransform.pivot = new Vector2(0.0F, 0.5F);

        GetOrAddComponent<ContentSizeFitter>(_texts[0].gameObject).horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        GetOrAddComponent<ContentSizeFitter>(_texts[1].gameObject).horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        _inited = true;

        SetText();
    }

    void Update()
    {
        if (!_scroll)
        {
            // While not scrolling, this resets every frame. That re-measures the text and can
            // switch scrolling back on.
            ResetContainer();
            return;
        }
        if (Time.time > _startTime)
        {
            // Puts the container back at its start if it has drifted very far left.
            if (_container.localPosition.x < -10000000.0F)
            {
                ResetContainer();
            }
            // Moves by _speed units per frame, so the scroll rate follows the frame rate.
            _container.localPosition += Vector3.left * _speed;

            for (int i = 0; i < _texts.Length; i++)
            {
                if (_texts[i].rectTransform.localPosition.x + _container.localPosition.x < _leftBound)
                {
                    SetToNextViewPos(i);
                }
            }
        }
    }

    #endregion

    #region private function

    private void SetText()
    {
        if (!_inited || !_dirty)
        {
            return;
        }

        _texts[0].text = _txt;
        _texts[1].text = _txt;

        ResetContainer();
        _dirty = false;
    }

    private void ResetContainer()
    {
        // Scrolling waits half a second after each reset.
        _startTime = Time.time + 0.5F;
        _container.localPosition = new Vector2(_mask.rect.xMin + 5.0F, _container.localPosition.y);
        _texts[0].rectTransform.localPosition = new Vector2(0.0F, _texts[0].rectTransform.localPosition.y);

        LayoutRebuilder.ForceRebuildLayoutImmediate(_texts[0].rectTransform);

        if (_texts[0].rectTransform.rect.width > _mask.rect.width)
        {
            var overhead = _texts[0].rectTransform.rect.width;
            _leftBound = _mask.rect.min.x - overhead;
            // One cycle: with a 400-wide text and _distance 250, _overall is 650, copy 1 sits at
            // 650 and _overall2 is 1300.
            _overall = _distance + _texts[0].rectTransform.rect.width;
            _overall2 = _overall + _overall;

            _texts[1].rectTransform.localPosition = _texts[0].rectTransform.localPosition + Vector3.right * _overall;
            _scroll = true;
            _texts[1].gameObject.SetActive(true);
        }
        else
        {
            _texts[1].gameObject.SetActive(false);
            _scroll = false;
        }
    }

    private void SetToNextViewPos(int index)
    {
        // Example with _overall 650: copy 1 (at 650) leaves the view once the container passes
        // -1200. Then -x is 1201, innerIndex is 0 and 1201 % 1300 > 650, so offset is 650 + 1300 =
        // 1950. That is 250 past the end of copy 0, which by then sits at 1300.
        var innerIndex = Mathf.FloorToInt(-_container.localPosition.x / _overall2);
        var inSecondHalf = -_container.localPosition.x % _overall2 > _overall;
        var offset = _overall * index + _overall2 * (innerIndex + (inSecondHalf ? 1 : 0));

        _texts[index].rectTransform.localPosition = new Vector2(offset, _texts[index].rectTransform.localPosition.y);
    }

    private static T GetOrAddComponent<T>(GameObject go) where T : Component
    {
        var component = go.GetComponent<T>();

        if (component != null)
        {
            return component;
        }
        return go.AddComponent<T>();
    }

    #endregion
}
