/*
 * Counts progress as Current out of Total. Every change is made under a lock, and each Increase
 * returns a snapshot copy, so callers can print a stable value while other threads keep counting.
 */
using System;

namespace GalmeZo.Common
{
	public class Progress
    {
        public ProgressType Type { get; }

        public int Current { get; private set; }

        public int Total { get; private set; }

        /// <summary>
        /// With Total 0 the percentage is 0; otherwise 1 of 3 gives 33.
        /// </summary>
        public double Percent => Total == 0 ? 0 : Math.Round((double)Current / Total * 100, MidpointRounding.AwayFromZero);

        public string Summary => $"{Current}/{Total}";

		private readonly object objLock = new object();

		public Progress()
		{
			Type = ProgressType.Step;
		}
		public Progress(ProgressType progressType)
		{
			Type = progressType;
		}
		internal Progress(ProgressType type, int nCurrent, int nTotal)
		{
			Type = type;
			Current = nCurrent;
			Total = nTotal;
		}

		public void Initialize(int nTotal)
		{
			if (nTotal < 0) throw new ArgumentOutOfRangeException(nameof(nTotal));

			lock (objLock)
			{
				Current = 0;
				Total = nTotal;
			}
		}
		public Progress Increase()
		{
			lock (objLock)
			{
				// A count of Total is still increased once, so Current can reach Total + 1 before
				// it stops growing.
				if (Current > Total) return Clone();

				Current++;
				return Clone();
			}
		}
		public Progress Increase(int nSteps)
		{
			lock (objLock)
			{
				// A step count below 1 leaves Current unchanged; larger steps may overshoot Total.
				if (nSteps < 1) return Clone();
				if (Current > Total) return Clone();

				Current += nSteps;
				return Clone();
			}
		}
		public void SetToTotal()
		{
			lock (objLock)
			{
				Current = Total;
			}
		}

		public override string ToString()
		{
			var strTypePrefix = Type != ProgressType.Step ? Type.ToString().ToUpper() + " " : string.Empty;

			// Pads Current to Total's width, so 7 of 120 prints "[  7/120]"; types other than Step
			// add an upper-case prefix.
			return $"[{strTypePrefix}{Current.ToString().PadLeft(Total.ToString().Length)}/{Total}]";
		}

		public Progress Clone()
		{
			lock (objLock)
			{
				return new Progress(Type, Current, Total);
			}
		}
    }
}
