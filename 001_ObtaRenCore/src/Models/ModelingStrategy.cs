namespace ObtaRen.Core.Models;

/// <summary>How the model is chosen; decides the model kinds offered (<see cref="ModelStrategies"/>).</summary>
public enum ModelingStrategy
{
    Screening,
    Design,
    Statistical,
}
