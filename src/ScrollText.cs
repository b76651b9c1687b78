/*
 * Scrolls a UILabel vertically while the button is held. A press moves it one step at once, and
 * after m_ScrollDelayTime Update repeats the step every m_ScrollRepeatTime until release, with
 * DoScroll bounding the movement against the label's starting height.
 */
using UnityEngine;

public class ScrollText : MonoBehaviour
{
    public float m_ScrollAmount = 0.0575f;
    public float m_ScrollDelayTime = 0.3f;
    public float m_ScrollRepeatTime = 0.08f;
    public UILabel m_ScrollText;

    /// <summary>
    /// m_Cap is the label's starting world y; positive steps are limited to cap + (relativeSize.y -
    /// m_LineBuffer) * step, e.g. relativeSize.y 20 and step 0.0575 give cap + 0.805.
    /// </summary>
    private float m_LineBuffer = 6f;
    private float m_Cap;
    private bool m_Held;
    private float m_NextScrollTime;

    // Use this for initialization
    void Start()
    {
        if (m_ScrollText)
        {
            m_Cap = m_ScrollText.transform.position.y;
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (m_Held)
        {
            if (Time.time > m_NextScrollTime)
            {
                m_NextScrollTime = Time.time + m_ScrollRepeatTime;
                DoScroll(m_ScrollAmount);
            }
        }
    }

    void OnPress(bool isDown)
    {
        if (m_ScrollText)
        {
            if (isDown)
            {
                m_Held = true;
                // The longer first delay keeps a short tap to a single step.
                m_NextScrollTime = Time.time + m_ScrollDelayTime;
                DoScroll(m_ScrollAmount);
            }
            else
            {
                m_Held = false;
            }
        }
    }

    void DoScroll(float amount)
    {
        if (m_ScrollText)
        {
            // A step that crosses a limit is undone rather than clamped, so the label stops one
            // step short of the limit instead of landing on it.
            if (amount < 0f)
            {
                m_ScrollText.transform.Translate(0f, amount, 0f, m_ScrollText.transform);

                if (m_ScrollText.transform.position.y < m_Cap)
                {
                    m_ScrollText.transform.Translate(0f, -amount, 0f, m_ScrollText.transform);
                }
            }
            else if (amount > 0f)
            {
                m_ScrollText.transform.Translate(0f, amount, 0f, m_ScrollText.transform);

                if (m_ScrollText.transform.position.y > m_Cap + ((m_ScrollText.relativeSize.y - m_LineBuffer) * (amount)))
                {
                    m_ScrollText.transform.Translate(0f, -amount, 0f, m_ScrollText.transform);
                }
            }
        }
    }
}
