/*
 * Keeps one shared Progress per ProgressType, created on first access.
 */
using System.Collections.Generic;

namespace GalmeZo.Common
{
	public class ProgressHolder
	{
		private readonly Dictionary<ProgressType, Progress> progesses = new Dictionary<ProgressType, Progress>();

		/// <summary>
		/// The first read for a type creates and stores its Progress, and later reads return that
		/// same instance.
		/// </summary>
		public Progress this[ProgressType type]
		{
			get
			{
				if (!progesses.ContainsKey(type))
				{
					var progress = new Progress(type);
					progesses.Add(type, progress);
					return progress;
				}

				return progesses[type];
			}
		}
	}
}
