using System;
using System.Threading;

namespace ObtaRen.Core.Optimal;

/// <summary>
/// Options for optimal-design generation.
/// </summary>
#pragma warning disable format
public sealed record OptimalDesignOptions
{
	/// <summary>Child-design exchange strategy.</summary>
	public ExchangeStrategy Strategy { get; init; }

	/// <summary>Candidate limit for two-level, mixed-level and Taguchi child designs.</summary>
	public int MaxCandidatePoints { get; init; }
		= 8_000;

	/// <summary>Number of independent DETMAX/BFGS starts per child arm.</summary>
	public int RandomStarts { get; init; }
		= 20;

	/// <summary>Base random seed.</summary>
	public int Seed { get; init; }

	/// <summary>Pass limit for the split-plot DETMAX loop.</summary>
	public int MaxPasses { get; init; }
		= 50;

	/// <summary>Grid levels for split-plot D-optimal design generation.</summary>
	public int GridLevels { get; init; }
		= 11;

	/// <summary>Monte Carlo sample size for I-optimal moment tables.</summary>
	public int MomentSamples { get; init; }
		= 4_000;

	/// <summary>Internal centroid refinement per simplex face for restricted I-optimal mixture candidates.</summary>
	public int MixtureFaceCentroids { get; init; }
		= 2;

	/// <summary>Whole-plot replicate child points inserted before central-composite augmentation.</summary>
	public int ReplicatePoints { get; init; }

	/// <summary>Split-plot central centre child points added around the composite block.</summary>
	public int CenterPoints { get; init; }

	/// <summary>Dedicated whole-plot child lack-of-fit points added after the composite block.</summary>
	public int LackOfFitPoints { get; init; }

	/// <summary>Use O(np^2) incremental X'X updates during split-plot local search.</summary>
	public bool UseIncrementalUpdates { get; init; }
		= true;

	/// <summary>Optional cancellation token.</summary>
	public CancellationToken CancellationToken { get; init; }

	/// <summary>Optional progress callback: start index and total starts.</summary>
	public Action<int, int>? StartProgress { get; init; }
}
#pragma warning restore format
