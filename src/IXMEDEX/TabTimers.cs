using System.Runtime.InteropServices;

namespace IXMEDEX;

/// <summary>
/// Preset idle thresholds for sleeping and discarding tabs, sized from the machine's
/// RAM: a sleeping tab keeps its process, so it is RAM the user is paying for.
/// </summary>
public static class TabTimers
{
	public static int RamGb { get; } = ReadRamGb();

	// 0 is never
	public static readonly int[] SleepChoices = [2, 5, 10, 15, 30, 60, 0];
	public static readonly int[] DiscardChoices = [10, 20, 30, 60, 120, 240, 0];

	// Up to 8 GB a tab sleeps after 5 minutes and is discarded after 20; roomier
	// machines wait longer for both.
	public static int RecommendedSleep => RamGb > 8 ? 10 : 5;
	/// <summary>
	/// 8 GB or less gives 20 minutes, 9 to 16 GB gives 30, and more than 16 GB gives 60.
	/// </summary>
	public static int RecommendedDiscard => RamGb <= 8 ? 20 : RamGb > 16 ? 60 : 30;
	public static TimeSpan Sleep => Minutes(Storage.Settings.SleepMinutes, RecommendedSleep);
	public static TimeSpan Discard => Minutes(Storage.Settings.DiscardMinutes, RecommendedDiscard);

	private static TimeSpan Minutes(int? chosen, int recommended)
	{
		var minutes = chosen ?? recommended;
		// Zero, or any value below it, means never: MaxValue stands in for an idle time no tab
		// will reach.
		return minutes > 0 ? TimeSpan.FromMinutes(minutes) : TimeSpan.MaxValue;
	}

	// PhysicallyInstalledSystemMemory is what the hardware has: Environment.WorkingSet and
	// GC.GetGCMemoryInfo().TotalAvailableMemoryBytes both report what the process may use.
	[DllImport("kernel32.dll")]
	private static extern bool GetPhysicallyInstalledSystemMemory(out long totalKb);

	private static int ReadRamGb()
	{
		try
		{
			if (GetPhysicallyInstalledSystemMemory(out var kb) && kb > 0)
				return (int)Math.Round(kb / 1048576.0);
		}
		catch { }
		// A failed call or a zero count falls back to 16, which gives the middle presets: sleep
		// after 10 minutes, discard after 30.
		return 16; // Unknown reads as roomy
	}
}
