using System.Timers;

namespace Dalnovik.Scheduling
{
	public interface ISchedulable
	{
		/// <summary>
		/// Callers rely on this schedule to decide when the action runs.
		/// </summary>
		WeeklyRecurrence Schedule { get; }
		string Name { get; }

		/// <summary>
		/// This method performs the actual action of the scheduled action.
		/// </summary>
		void PerformScheduledAction();

		/// <summary>
		/// This method reloads any dynamic action data, for instance new computers in a scheduled inventory action, and is called before PerformScheduledAction is called.
		/// </summary>
		void ReloadActionData();
	}
}
