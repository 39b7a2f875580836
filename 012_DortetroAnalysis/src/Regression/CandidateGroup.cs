using System.Collections.Generic;

namespace Dortetro.Analysis.Regression {
    /// <summary>Один кандидат на сомножитель: имя, покомпонентные выборки.</summary>
    public sealed record CandidateGroup(string Name, IReadOnlyList<double[]> Columns);
}
