/*
 * Play direction, with Reverse and Forward as opposite signs around Toggle at zero.
 */
namespace AnimationOrTween
{
	public enum Direction
	{
		Reverse = -1,
		Toggle = 0,
		Forward = 1
	}
}
