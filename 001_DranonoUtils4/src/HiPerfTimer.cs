using System.Diagnostics;

namespace Dranono.Utils4
{
	public class HiPerfTimer : Stopwatch
	{
		public HiPerfTimer()
		{
			// Throws on machines without a high-resolution counter, so creation can fail.
			if (!IsHighResolution) throw new System.Exception("high-performance counter not supported");
		}

		public long Duration { get { return this.ElapsedMilliseconds; } }

		/// <summary>
		/// Tick count in milliseconds
		/// </summary>
		public static long ActValueInMs
		{
			get
			{
				// Whole seconds and the rest are scaled apart, so a GHz counter can't overflow after
				// weeks of uptime; for example 5e9 ticks at 1e7 Hz gives 500000 ms.
				long ticks = Stopwatch.GetTimestamp();
				return ticks / Stopwatch.Frequency * 1000 + ticks % Stopwatch.Frequency * 1000 / Stopwatch.Frequency;
			}
		}

	}
}
