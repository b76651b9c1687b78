/*
 * Moves a UILabel up by one m_ScrollAmount step on each press, and undoes the step if the label's
 * world y would pass its starting height plus (relativeSize.y - m_LineBuffer) steps.
 */
using UnityEngine;

public class ScrollTextDown : MonoBehaviour 
{
    public float m_ScrollAmount = 0.0575f;
    public UILabel m_ScrollText;

    private float m_LineBuffer = 6f;
    private float m_Cap;
	
	// Use this for initialization
	void Start () 
	{
        if (m_ScrollText)
        {
            m_Cap = m_ScrollText.transform.position.y;
        }
	}
	
	// Update is called once per frame
	void Update () 
	{
	}

    void OnPress(bool isDown)
    {
        if (m_ScrollText)
        {
            // Releases do nothing, and holding does not repeat the step.
            if (isDown)
            {
                m_ScrollText.transform.Translate( 0f, m_ScrollAmount, 0f, m_ScrollText.transform );

                if (m_ScrollText.transform.position.y > m_Cap + ((m_ScrollText.relativeSize.y - m_LineBuffer) * (m_ScrollAmount)))
                {
                    m_ScrollText.transform.Translate(0f, -m_ScrollAmount, 0f, m_ScrollText.transform);
                }
            }
        }
    }
}
