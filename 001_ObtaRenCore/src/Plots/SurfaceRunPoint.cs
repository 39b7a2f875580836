/*
 * One numbered run at (X, Y), with its observed and fitted responses plus off-slice and selection
 * flags.
 */
namespace ObtaRen.Core.Plots;

public sealed record SurfaceRunPoint(
    int RunNumber,
    double X,
    double Y,
    double Observed,
    double Fitted,
    bool OffSlice,
    bool IsSelected);
