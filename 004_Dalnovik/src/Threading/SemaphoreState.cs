/*
 * Invalid is zero, so an unset SemaphoreState reads as Invalid.
 */
using Dalnovik.Diagnostics;


namespace Dalnovik.Threading
{
	public enum SemaphoreState
	{
		Invalid,
		Unowned,
		Owned,
	}
}
